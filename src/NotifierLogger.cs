using System;

namespace GALLANIX.MQ.Base
{
    /// <summary>
    /// Log levels, passed where plain int levels are passed too.
    /// </summary>
    public static class MQLogLevel
    {
        public const int LOG_ERROR = 1;
        public const int LOG_WITH_INFO = 3;
    }

    /// <summary>
    /// Writes each entry as one line on standard error.
    /// </summary>
    public class NotifierLogger
    {
        public void DebugLvl(string function, int level, string format, params object[] args)
        {
            Write(function, level, String.Format(format, args));
        }

        public void LogException(string function, Exception e)
        {
            Write(function, MQLogLevel.LOG_ERROR, String.Format("{0}: {1} {2}", e.GetType(), e.Message,
                (e.StackTrace ?? "").Replace(Environment.NewLine, " ")));
        }

        private static void Write(string function, int level, string text)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, function, level, text);
        }
    }
}
