// Stand-in for the engine's Time, Application, Debug, ScriptableObject and Resources: simulated clock, log events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 1f / 60f;
        internal static bool s_InFixed;
        private static float s_DeltaTime;

        public static float deltaTime
        {
            get => s_InFixed ? fixedDeltaTime : s_DeltaTime;
            internal set => s_DeltaTime = value;
        }

        public static float fixedDeltaTime { get; set; } = Step;
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedUnscaledTime { get; internal set; }
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time - StandIn.s_LevelLoadTime;
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static int captureFramerate { get; set; }
        public static bool inFixedTimeStep => s_InFixed;

    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action onBeforeRender;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        // Settable so a host or test can run "headless"; false by default so the visual paths run too.
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Risk of Rain 2";
        public static string companyName => "Hopoo Games";
        public static string version => "1.0";
        public static string unityVersion => "2021.3.33f1";
        public static string identifier => "com.hopoogames.ror2";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => System.IO.Path.Combine(StandIn.RootFolder, "Risk of Rain 2_Data");
        public static string persistentDataPath => System.IO.Path.Combine(StandIn.RootFolder, "persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();

        // The host's loop ends when this is set; the driver doesn't stop on its own.
        public static bool StandInQuitRequested { get; internal set; }

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f()))
            {
                return;
            }
            StandInQuitRequested = true;
            StandIn.ExitCode = exitCode;
            foreach (MonoBehaviour mb in Engine.s_Behaviours.ToArray())
            {
                if (mb.m_OnEnableState)
                {
                    Messages.Send(mb, "OnApplicationQuit");
                }
            }
            quitting?.Invoke();
        }

        public static void OpenURL(string url)
        {
        }

        internal static bool HasLogHandlers => logMessageReceived != null || logMessageReceivedThreaded != null;

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        internal static void BeforeRender()
        {
            onBeforeRender?.Invoke();
        }
    }

    public enum SystemLanguage
    {
        English = 10
    }

    public static class Debug
    {
        // When true, log lines are also written to the standard error stream.
        public static bool StandInEcho { get; set; } = true;

        public static bool isDebugBuild => false;

        public static void Log(object message) => Emit(message, LogType.Log);

        public static void Log(object message, Object context) => Emit(message, LogType.Log);

        public static void LogFormat(string format, params object[] args) => Emit(string.Format(format, args), LogType.Log);

        public static void LogWarning(object message) => Emit(message, LogType.Warning);

        public static void LogWarning(object message, Object context) => Emit(message, LogType.Warning);

        public static void LogWarningFormat(string format, params object[] args) => Emit(string.Format(format, args), LogType.Warning);

        public static void LogError(object message) => Emit(message, LogType.Error);

        public static void LogError(object message, Object context) => Emit(message, LogType.Error);

        public static void LogErrorFormat(string format, params object[] args) => Emit(string.Format(format, args), LogType.Error);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            string msg = exception.GetType().FullName + ": " + exception.Message;
            if (StandInEcho)
            {
                Console.Error.WriteLine("[Exception] " + exception);
            }
            Application.Log(msg, exception.StackTrace ?? "", LogType.Exception);
        }

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Emit("Assertion failed", LogType.Assert);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Emit(message, LogType.Assert);
            }
        }

        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest)
        {
        }

        public static void Break()
        {
        }

        private static void Emit(object message, LogType type)
        {
            string s = message?.ToString() ?? "Null";
            if (StandInEcho)
            {
                Console.Error.WriteLine($"[{type}] {s}");
            }
            Application.Log(s, Application.HasLogHandlers ? Environment.StackTrace : "", type);
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
            Engine.s_Assets.Add(this);
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Cloner.Create(type);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            Type t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(x => x != null)
                ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes).FirstOrDefault(x => x.Name == className);
            return t == null ? null : CreateInstance(t);
        }

        private static IEnumerable<Type> SafeTypes(System.Reflection.Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }

    // Nothing ships in Resources: loads return null (or empty) and say so with a warning.
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            Debug.LogWarning($"Resources.Load(\"{path}\"): the stand-in has no Resources folder");
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindObjects(typeof(T), true).Cast<T>().Concat(Engine.PrefabObjects<T>()).Distinct().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.FindObjects(type, true).ToArray();

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

        public static void UnloadAsset(Object asset)
        {
        }
    }
}
