using System;
using log4net;

namespace VALMEBEX.Server.Logger
{
    /// <summary>
    /// The server's log, written through log4net.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// All output goes to one logger named "VALMEBEX", so log4net config must target that name.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("VALMEBEX");

        /// <summary>
        /// Lets callers skip building costly messages when the level is off.
        /// </summary>
        public static bool IsDebugEnabled { get { return Logger.IsDebugEnabled; } }
        public static bool IsInfoEnabled { get { return Logger.IsInfoEnabled; } }

        public static void Debug(string message) { Logger.Debug(message); }
        public static void Debug(string message, Exception exception) { Logger.Debug(message, exception); }
        public static void Info(string message) { Logger.Info(message); }
        /// <summary>
        /// log4net formats only when the level is enabled, so these cost little when it is off.
        /// </summary>
        public static void InfoFormat(string format, params object[] args) { Logger.InfoFormat(format, args); }
        public static void Warn(string message, Exception exception) { Logger.Warn(message, exception); }
        public static void Error(string message, Exception exception) { Logger.Error(message, exception); }
        public static void ErrorFormat(string format, params object[] args) { Logger.ErrorFormat(format, args); }
        public static void Fatal(string message) { Logger.Fatal(message); }
        public static void Fatal(string message, Exception exception) { Logger.Fatal(message, exception); }
    }
}
