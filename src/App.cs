using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using MiviTia.Helper;
using MiviTia.SCommon;

namespace MiviTia
{
	public class App : Application
	{
		private Mutex _mutex;

		protected override void OnStartup(StartupEventArgs e)
		{
			bool createdNew;
			_mutex = new Mutex(false, "Quavilor.TapPro Pen Manager", out createdNew);
			if (!createdNew)
			{
				Current.Shutdown();
			}
			else
			{
				base.OnStartup(e);
				try
				{
					if (Registry.CurrentUser.OpenSubKey("SOFTWARE\\Quavilor\\SynoRel Pen Manager") == null)
					{
						try
						{
							Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "SaveLog", 0, RegistryValueKind.DWord);
						}
						catch (Exception ex)
						{
							Trace.WriteLine("check registry exception: " + ex.Message);
						}
						try
						{
							Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "TimeMiviTiaRun", "0", RegistryValueKind.String);
						}
						catch (Exception ex)
						{
							Trace.WriteLine("check registry exception: " + ex.Message);
						}
						try
						{
							string language = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "Language", "");
							if (language == null)
							{
								language = string.Empty;
							}
							Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "Language", language, RegistryValueKind.String);
						}
						catch (Exception ex)
						{
							Trace.WriteLine("check registry exception: " + ex.Message);
						}
					}
					if ((int)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "SaveLog", 0) == 1)
					{
						VELVEROPenLogger.StartLogger();
					}
					VELVEROPenService.Instance.StartBTPenServiceWatcher();
				}
				catch (Exception ex)
				{
					Trace.WriteLine("check registry exception: " + ex.Message);
				}
			}
		}

		protected override void OnExit(ExitEventArgs e)
		{
			_mutex.Close();
			VELVEROPenLogger.Logger(" __________________________________   Exit app   -________________________________");
			base.OnExit(e);
		}

		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		public void InitializeComponent()
		{
			base.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
		}

		[STAThread]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[DebuggerNonUserCode]
		public static void Main()
		{
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
