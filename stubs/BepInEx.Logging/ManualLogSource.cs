// Stand-in for BepInEx's ManualLogSource: each message becomes the line "[Level: Source] message",
// which is printed to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        private string SourceName { get; }

        public void LogError(object data) => Write("Error", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogInfo(object data) => Write("Info", data);

        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level}: {SourceName}] {data}");
        }
    }
}
