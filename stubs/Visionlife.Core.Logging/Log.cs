// Stand-in for the maker's logger Visionlife.Core.Logging, which no registry serves:
// each call appends a line with time, level and message to a log file beside the program.
using System;
using System.IO;

namespace Visionlife.Core.Logging
{
    public static class Log
    {
        private static readonly string LogFileName = Path.Combine(AppContext.BaseDirectory, "ControllerInitialization.log");
        private static readonly object LogLock = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            lock (LogLock)
            {
                File.AppendAllText(LogFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
