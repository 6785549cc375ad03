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
							Trace.WriteLine("check registry exception: " + ex.Message.ToString());
						}
						try
						{
							Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "TimeMiviTiaRun", "0", RegistryValueKind.String);
						}
						catch (Exception ex2)
						{
							Trace.WriteLine("check registry exception: " + ex2.Message.ToString());
						}
						try
						{
							string text = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "Language", "");
							if (text == null)
							{
								text = string.Empty;
							}
							Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "Language", text, RegistryValueKind.String);
						}
						catch (Exception ex3)
						{
							Trace.WriteLine("check registry exception: " + ex3.Message.ToString());
						}
					}
					if ((int)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Quavilor\\SynoRel Pen Manager", "SaveLog", 0) == 1)
					{
						VELVEROPenLogger.StartLogger();
					}
					VELVEROPenService.Instance.StartBTPenServiceWatcher();
				}
				catch (Exception ex4)
				{
					Trace.WriteLine("check registry exception: " + ex4.Message.ToString());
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
