/*
 * Loads two database settings from a text file into static fields, logs a marker and the loaded
 * URL to a trace file, then hands control to the service host with a single scheduler service. The
 * scheduler reads those static fields on every database call, so ReadSettings must run before
 * ServiceBase.Run.
 */
using System;
using System.ServiceProcess;

namespace SendMessages_012.Services
{
    static class Program
    {
        /// <summary>
        /// Filled from the first line of the settings file; it stays null if the file is empty or
        /// reading fails.
        /// </summary>
        public static string dbUrL = null;
        public static string dbPassword = null;

        static void Main()
        {
            ReadSettings();
            TraceService("****");
            TraceService(dbUrL);
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new SMSSchedulerService() 
			};
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Appends one line. The stream opens for writing without truncating and seeks to its end,
        /// so earlier entries are kept.
        /// </summary>
        private static void TraceService(string content)
        {
            System.IO.FileStream fs = new System.IO.FileStream(@"d:\ScheduledService.txt", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
            System.IO.StreamWriter m_streamWriter = new System.IO.StreamWriter(fs);
            m_streamWriter.BaseStream.Seek(0, System.IO.SeekOrigin.End);
            m_streamWriter.WriteLine(content);
            m_streamWriter.Flush();
            m_streamWriter.Close();
        }

        private static void ReadSettings()
        {
            try
            {
                System.IO.FileStream fsRead = new System.IO.FileStream(@"C:\ScheduledService.txt", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read);
                System.IO.StreamReader m_streamReader = new System.IO.StreamReader(fsRead);

                //Read the first two lines from the existing configuration file, which are saved in TXT(C:\ScheduledService.txt)
                dbUrL = m_streamReader.ReadLine();
                // The second line becomes the password; a file with only one line leaves it null.
                dbPassword = m_streamReader.ReadLine();
                fsRead.Flush();
                fsRead.Close();
            }
            catch (Exception ex)
            {
                // A read failure is logged and startup continues with the settings still null.
                TraceService(ex.Message);
            }
        }
    }
}
