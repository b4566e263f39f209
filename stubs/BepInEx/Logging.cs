// Stand-in for BepInEx's logging (BepInEx.Logging): named log sources whose messages go to every
// registered listener.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx, this enum has no Flags attribute and no All member, so a combined level such
    /// as Error | Warning prints as the number 6.
    /// </summary>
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

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>The line as BepInEx's console shows it.</summary>
        public override string ToString()
        {
            return string.Format("[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data);
        }
    }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners.ToArray())
            {
                listener.LogEvent(this, args);
            }
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }
}
