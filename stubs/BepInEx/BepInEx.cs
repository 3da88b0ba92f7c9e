// Stand-in for BepInEx: the plugin base class, [BepInPlugin], the log source and a loader that starts a plugin.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;

        protected ManualLogSource Logger =>
            logger ??= new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // The mod imports this namespace; a namespace only exists in a built library through a type in it.
    internal static class ConfigurationNamespace { }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Starts plugins the way BepInEx does: one GameObject, the plugin component added to it.</summary>
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(string assemblyPath) => LoadPlugin(Assembly.LoadFrom(assemblyPath));

        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
            var info = type.GetCustomAttribute<BepInPlugin>();
            var go = new GameObject(info.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (BaseUnityPlugin)go.AddComponent(type);
        }
    }
}
