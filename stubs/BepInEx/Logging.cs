// Stand-in for BepInEx logging (BepInEx.Logging): log sources writing "[Level:Source] message" lines. Not the real product.
using System;
namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Private in this stub, while BepInEx makes ManualLogSource.Log public.
        /// </summary>
        void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            StandIn.LogLines.Add(line);
            if (StandIn.EchoToConsole) Console.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
