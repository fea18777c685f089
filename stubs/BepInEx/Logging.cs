// Plain stand-in for the BepInEx mod loader's logging (BepInEx.Logging), written from the plug-in's
// callers: each call writes one "[Level: Source] message" line to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
