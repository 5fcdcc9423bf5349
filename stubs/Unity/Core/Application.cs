// Stand-in for UnityEngine's Debug, Application and Screen (Unity engine), written from the game's callers.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, Android = 11, IPhonePlayer = 8, WebGLPlayer = 17 }

    public static class Debug
    {
        static readonly object gate = new();
        public static bool isDebugBuild => true;
        static void Write(LogType type, string message, string stack)
        {
            string label = type switch { LogType.Log => "Log", LogType.Warning => "Warning", LogType.Error => "Error", LogType.Assert => "Assert", _ => "Exception" };
            lock (gate) { Console.Out.WriteLine(type == LogType.Exception ? $"[{label}] {message}\n{stack}" : $"[{label}] {message}"); Console.Out.Flush(); }
            Application.Raise(message, stack, type);
        }
        static string Stack() => new StackTrace(2, true).ToString();
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", Stack());
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", Stack());
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Stack());
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception e) => Write(LogType.Exception, $"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void Assert(bool condition, object message = null) { if (!condition) Write(LogType.Assert, message?.ToString() ?? "Assertion failed", Stack()); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0) { }
        public static void Break() { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void Raise(string m, string s, LogType t)
        {
            logMessageReceivedThreaded?.Invoke(m, s, t);
            var h = logMessageReceived;
            if (h == null || Engine.MainThread != 0 && Environment.CurrentManagedThreadId != Engine.MainThread) return;
            foreach (LogCallback cb in h.GetInvocationList()) { try { cb(m, s, t); } catch (Exception e) { Console.Out.WriteLine("[Exception] in log handler: " + e.Message); } }
        }
        public static string version => "1.0";
        public static string productName => "Game";
        public static string companyName => "";
        public static string identifier => "com.game";
        public static string unityVersion => "6000.0";
        public static bool isPlaying => !Engine.IsQuitting;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isBatchMode => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "Game");
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { quitting?.Invoke(); Engine.Quit(); }
    }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static float dpi => 420;
        public static int sleepTimeout { get; set; }
        public static bool fullScreen { get; set; } = true;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
    }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }
    public static class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }
}
