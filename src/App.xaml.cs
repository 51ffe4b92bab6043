/*
 * Defines event data for reporting progress and completion of some processing object, and appends
 * the message and stack trace of each unhandled dispatcher exception to log.txt.
 */
using System.Windows;
using System;
using System.Windows.Threading;
using System.IO;

namespace MitaTec
{
    public class ProgressEventArgs : EventArgs
    {
        public object ProcessObject { get; set; }
        public decimal Percentage { get; set; }
        public string Speed { get; set; }
        public string ETA { get; set; }
        public string Error { get; set; }
    }

    public class DownloadEventArgs : EventArgs
    {
        public object ProcessObject { get; set; }
    } 

    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // The second argument opens log.txt in append mode, relative to the current working
            // directory, creating the file if absent.
            var sw = new StreamWriter("log.txt", true);
            sw.WriteLine(e.Exception.Message);
            sw.WriteLine(e.Exception.StackTrace);
            sw.Close();
        }
    }
}
