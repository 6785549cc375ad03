/*
 * Writes caller-tagged log lines to trace listeners and, after StartLogger has run, appends them
 * to a per-session text file. StartLogger sets the static save flag and file path that Logger
 * reads, so it must run first for file output. Appends are serialized by one static lock.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;

namespace MiviTia.SCommon
{
    internal class VELVEROPenLogger
    {
        static object locker = new object();
        private static string _initTime;
        private static int IsSaveLog;
        private static string _logFilePath;

        public static void Logger(string logMessage)
        {
            // Frame 1 is Logger's caller, so the tag shows the call site; file name and line need
            // debug symbols to be filled in.
            StackFrame stackFrame = new StackFrame(1, true);
            string logText = String.Format("[MiviTia1.0] [{0} :: {1}-({2}-{3})] {4}", Path.GetFileName(stackFrame.GetFileName()),
                stackFrame.GetMethod().Name, stackFrame.GetFileLineNumber(),
                DateTime.Now.ToLongTimeString(), logMessage);

            Trace.WriteLine(logText);

            if (IsSaveLog == 1)
            {
                lock (locker)
                {
                    try
                    {
                        using (StreamWriter file = File.AppendText(_logFilePath))
                        {
                            file.WriteLine(logText);
                            file.Flush();
                            file.Close();
                        }             
                    }
                    catch (IOException e)
                    {
                        MessageBox.Show("Failed to write log! \n\t" + e.Message);
                    }
                }
            }
        }

        public static void StartLogger()
        {
            try
            {
                string logDir;

                IsSaveLog = 1;
                // Removing colons and slashes from the current date-time text yields a folder name
                // for each start.
                _initTime = DateTime.Now.ToString().Replace(":", string.Empty).Replace("/", string.Empty);
                
                logDir = string.Format("{0}\\BTClog\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _initTime);
                Directory.CreateDirectory(logDir);
                
                _logFilePath = Path.Combine(logDir, "log_btcpen.txt");

                // Appending empty text creates the file if missing without altering existing
                // content.
                File.AppendAllText(_logFilePath, string.Empty);
            }
            catch (Exception)
            {
            }
        }        
    }
}
