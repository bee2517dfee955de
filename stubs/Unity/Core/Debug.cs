// Stand-in for Unity's Debug and Application: the log goes to the console and to Application.logMessageReceived.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Debug
    {
        public static bool isDebugBuild => true;
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Assert ? "Assert: " : "Error: ";
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void Assert(bool condition, object message = null) { if (!condition) Write(LogType.Assert, message ?? "Assertion failed"); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed to handlers is always an empty string, whereas Unity passes the
        /// trace of the log call.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static string productName => "Game";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>
        /// Unlike Unity, where dataPath is the game's own data folder, this puts it inside
        /// persistentDataPath.
        /// </summary>
        public static string dataPath => Path.Combine(persistentDataPath, "Data");
        /// <summary>The setting GAME_DATA_DIR, else a folder in the user's home.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "game");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        /// <summary>Prints the URL, as the player would open it in a browser.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
        public static bool QuitRequested { get; private set; }
        /// <summary>
        /// Only sets the flag and raises quitting, so the process keeps running, unlike Unity's
        /// player, which shuts down; Quit(int) drops its exit code.
        /// </summary>
        public static void Quit() { QuitRequested = true; quitting?.Invoke(); }
        public static void Quit(int exitCode) => Quit();
    }
}
