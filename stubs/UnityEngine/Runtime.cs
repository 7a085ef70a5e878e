// Stand-in for the engine's Time, Application, Debug and ScriptableObject: simulated clock, log events.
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
        /// <summary>
        /// Follows the simulated unscaled clock in this stub, unlike Unity, where it is real time
        /// since startup.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Setting this changes nothing in this stub, unlike Unity, where it makes game time
        /// advance by a fixed amount each frame.
        /// </summary>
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

        public static void Quit()
        {
            Quit(0);
        }

        /// <summary>
        /// Unlike Unity, the process keeps running here: once no wantsToQuit handler returns false,
        /// this only sends OnApplicationQuit to enabled behaviours and raises quitting, all at
        /// once.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f()))
            {
                return;
            }
            foreach (MonoBehaviour mb in Engine.s_Behaviours.ToArray())
            {
                if (mb.m_OnEnableState)
                {
                    Messages.Send(mb, "OnApplicationQuit");
                }
            }
            quitting?.Invoke();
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

    public static class Debug
    {
        // When true, log lines are also written to the standard error stream.
        public static bool StandInEcho { get; set; } = true;

        public static void Log(object message) => Emit(message, LogType.Log);

        public static void LogWarning(object message) => Emit(message, LogType.Warning);

        public static void LogError(object message) => Emit(message, LogType.Error);

        public static void LogException(Exception exception, Object context)
        {
            string msg = exception.GetType().FullName + ": " + exception.Message;
            if (StandInEcho)
            {
                Console.Error.WriteLine("[Exception] " + exception);
            }
            Application.Log(msg, exception.StackTrace ?? "", LogType.Exception);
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
    }
}
