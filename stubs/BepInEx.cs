// Stand-in for the BepInEx loader: the plugin attributes, BaseUnityPlugin and its console logger.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

/// <summary>
/// Imitates the BepInEx plugin attributes and logger, and prints log lines straight to Console
/// rather than through BepInEx's log listeners.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute
{
    public string GUID { get; } = guid;
    public string Name { get; } = name;
    public string Version { get; } = version;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess(string processName) : Attribute
{
    public string ProcessName { get; } = processName;
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    private ManualLogSource logger;
    protected ManualLogSource Logger => logger ??= new(GetType().GetCustomAttribute<BepInPlugin>().Name);
}

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
}
