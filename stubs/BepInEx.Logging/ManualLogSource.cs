// Stand-in for BepInEx's ManualLogSource: each message becomes the line "[Level: Source] message",
// which is printed to the console and handed to LogWritten.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        // Every logged line, from every source, as printed.
        public static event Action<string> LogWritten;

        // Whether lines are also printed to the console.
        public static bool WriteToConsole { get; set; } = true;

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogMessage(object data) => Write("Message", data);

        public void LogInfo(object data) => Write("Info", data);

        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = $"[{level}: {SourceName}] {data}";
            if (WriteToConsole)
            {
                Console.WriteLine(line);
            }

            LogWritten?.Invoke(line);
        }
    }
}
