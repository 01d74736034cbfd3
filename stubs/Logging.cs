// Stand-in for the shared debug log library (AutoMate.Logging): appends dated lines to the file
// registered last; writes nothing while no file is registered.
using System;
using System.IO;

namespace AutoMate.Logging
{
    public enum EntrySeverity
    {
        Info,
        Error
    }

    public static class ApplicationDebugLog
    {
        private static readonly object writeLock = new object();
        private static string debugLogFile;

        public static void RegisterDebugLog(string file)
        {
            debugLogFile = file;
        }

        public static void Write(string message, EntrySeverity severity = EntrySeverity.Info)
        {
            lock (writeLock)
            {
                if (!string.IsNullOrEmpty(debugLogFile))
                    File.AppendAllText(debugLogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, severity, message, Environment.NewLine));
            }
        }
    }
}
