// Stand-in for UnityEngine's Debug, Application and Screen (Unity engine), written from the game's callers.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    // Prints "[Level] message" to stdout and raises Application.logMessageReceived.
    public static class Debug
    {
        static readonly object gate = new();
        static void Write(LogType type, object message, string stack)
        {
            string text = message?.ToString() ?? "Null";
            lock (gate) Console.Out.WriteLine(type == LogType.Exception ? $"[Exception] {text}\n{stack}" : $"[{type}] {text}");
            Application.Raise(text, stack, type);
        }
        static string Stack() => new System.Diagnostics.StackTrace(2, true).ToString();
        public static void Log(object message) => Write(LogType.Log, message, Stack());
        public static void Log(object message, Object context) => Write(LogType.Log, message, Stack());
        public static void LogWarning(object message) => Write(LogType.Warning, message, Stack());
        public static void LogError(object message) => Write(LogType.Error, message, Stack());
        public static void LogError(object message, Object context) => Write(LogType.Error, message, Stack());
        public static void LogException(Exception e) => Write(LogType.Exception, $"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "");
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        // Handlers run on the main thread only, as in the engine; one failing handler does not stop the others.
        internal static void Raise(string m, string s, LogType t)
        {
            var h = logMessageReceived;
            if (h == null || Engine.MainThread != 0 && Environment.CurrentManagedThreadId != Engine.MainThread) return;
            foreach (LogCallback cb in h.GetInvocationList()) { try { cb(m, s, t); } catch (Exception e) { Console.Out.WriteLine("[Exception] in a log handler: " + e.Message); } }
        }
        /// <summary>
        /// Unity returns the version set in the project's player settings; this stub always gives
        /// 1.0.
        /// </summary>
        public static string version => "1.0";
        public static bool isPlaying => !Engine.IsQuitting;
        /// <summary>
        /// Only logs the URL; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
        public static void Quit() => Engine.Quit();
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed portrait size, where Unity reports the current screen resolution.
        /// </summary>
        public static int width => 1080;
        public static int height => 1920;
    }
}
