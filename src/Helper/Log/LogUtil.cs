/*
 * Configures NLog in code and exposes static wrappers for each log level. All messages go to one
 * file per day under the application base directory.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;

namespace GCUServicePlugin.Helper.Log
{
    internal class LogUtil
    {
        private static ILogger _Logger;
        static LogUtil()
        {
            // The static constructor replaces LogManager.Configuration for the whole process, so
            // any NLog settings loaded before the first LogUtil call are discarded.
            LoggingConfiguration config = new LoggingConfiguration();
            // Each line holds the timestamp, the level in upper case, the logger name and the
            // message, followed by the exception's full ToString when one is passed. ${shortdate}
            // starts a new file each day.
            FileTarget fileTarget = new FileTarget("file")
            {
                FileName = "${basedir}/logs/${shortdate}.log",//按照日期生成log文件,按天分割
                Layout = "${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=tostring}"
            };
            config.AddTarget(fileTarget);
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget, "*");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, "*");
            LogManager.Configuration = config;
            // GetCurrentClassLogger names the logger after LogUtil itself, so the logger column
            // always shows this class rather than the calling one.
            _Logger = LogManager.GetCurrentClassLogger();

        }
        /// <summary>
        /// Info日志
        /// </summary>
        /// <param name="message"></param>
        public static void LogInfo(string message)
        {
            _Logger.Info(message);
        }
        /// <summary>
        /// ERROR日志
        /// </summary>
        /// <param name="Message"></param>
        public static void LogError(string Message)
        {
            _Logger.Error(Message);
        }
        /// <summary>
        /// ERROR日志
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="Message"></param>
        public static void LogError(Exception exception, string Message)
        {
            _Logger.Error(exception, Message);
        }
        /// <summary>
        /// Warn日志
        /// </summary>
        /// <param name="message"></param>
        public static void LogWarning(string message)
        {
            _Logger.Warn(message);
        }
        /// <summary>
        /// Debug日志
        /// </summary>
        /// <param name="message"></param>
        public static void LogDebug(string message)
        {
            _Logger.Debug(message);
        }
    }
}
