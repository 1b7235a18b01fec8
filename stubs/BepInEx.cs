// Plain stand-in for BepInEx, the loader: its plug-in attributes and BaseUnityPlugin with its Logger.
using System.Reflection;
namespace BepInEx;
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute {
    public string Name { get; } = name;
}
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInDependency(string guid, string version) : Attribute;
public class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    /// <summary>
    /// Builds a new log source on every read; BepInEx creates one per plug-in.
    /// </summary>
    protected ManualLogSource Logger => new(GetType().GetCustomAttribute<BepInPlugin>()!.Name);
}
public sealed class ManualLogSource(string source) {
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
}
