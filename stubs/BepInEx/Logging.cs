// Stand-in for BepInEx.Logging (ManualLogSource, LogLevel, Logger): every line goes to StandIn.PluginHost.Log and the console.
using System;

namespace BepInEx.Logging
{
    /// <summary>The severity of a log line; flags as in BepInEx.</summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    /// <summary>A named log source; each line is written as "[Level:Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            StandIn.PluginHost.Write("[" + level + ":" + SourceName + "] " + Convert.ToString(data));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>Makes log sources, as BepInEx.Logging.Logger does.</summary>
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
