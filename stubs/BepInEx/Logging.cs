// Stand-in for BepInEx.Logging: a named log source that writes "[Level:Source] message" lines to the console.
using System;
namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);
    void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
}
