// Stand-in for UnityEngine.Debug (Unity 6): each message is one line on standard output; warnings are prefixed
// "[Warning] ", errors and exceptions "[Error] ". Safe from any thread.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_gate = new object();

        static void Write(string prefix, object message)
        {
            lock (s_gate) Console.Out.WriteLine(prefix + (message ?? "Null"));
        }

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogWarning(object message, Object context) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogError(object message, Object context) => Write("[Error] ", message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            // This stub keeps only the first stack-trace line. Unity logs the exception's full
            // stack trace.
            string at = exception.StackTrace?.Split('\n')[0].Trim();
            Write("[Error] ", exception.GetType().FullName + ": " + exception.Message + (string.IsNullOrEmpty(at) ? "" : " (" + at + ")"));
        }
    }
}
