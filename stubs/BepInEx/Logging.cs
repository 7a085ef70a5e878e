// Working replacement for the loader's logging: each line goes to the console and to the engine's log.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            // The engine's log event gets the line too; its own echo is held off so the console shows it once.
            bool echo = UnityEngine.Debug.StandInEcho;
            UnityEngine.Debug.StandInEcho = false;
            try
            {
                if ((level & (LogLevel.Fatal | LogLevel.Error)) != 0)
                {
                    UnityEngine.Debug.LogError(line);
                }
                else if ((level & LogLevel.Warning) != 0)
                {
                    UnityEngine.Debug.LogWarning(line);
                }
                else
                {
                    UnityEngine.Debug.Log(line);
                }
            }
            finally
            {
                UnityEngine.Debug.StandInEcho = echo;
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
