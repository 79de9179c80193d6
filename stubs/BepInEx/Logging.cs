// Stands in for BepInEx 5's logging (BepInEx.Logging): a log source writing to the console and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        static readonly object gate = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>Writes "[Level  :    Source] text" to the console and appends it to BepInEx/LogOutput.log.</summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (gate)
            {
                Console.Out.WriteLine(line);
                string root = Paths.BepInExRootPath;
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
