/*
 * Static wrapper that forwards error, info and debug messages to one shared NLog logger, so the
 * rest of the program can log without holding its own logger instance.
 */
using System;
using NLog;

namespace IxviRo
{
    public class Logger
    {
        private static NLog.Logger NLogger = LogManager.GetCurrentClassLogger();

        public static void Error(Exception ex)
        {
            NLogger.Error(ex);
        }

        public static void Error(Exception ex, string stackTrace)
        {
            // The stack trace goes in as a format argument, so NLog places it in the {0} slot of
            // the message.
            NLogger.Error(ex, "StackTrace: {0}", stackTrace);
        }

        public static void Info(string Message)
        {
            NLogger.Info(Message);
        }

        public static void Debug(string Message)
        {
            NLogger.Debug(Message);
        }
        public static void Debug(string Message, object Arg)
        {
            NLogger.Debug(Message, Arg);
        }

        public static void Debug(string Message, object[] Args)
        {
            NLogger.Debug(Message, Args);
        }

    }
}
