// Stand-in for the mod loader (BepInEx): the plug-in attribute and base class, and the loader's part of the start.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class BaseUnityPlugin : MonoBehaviour { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads the plug-in assembly and makes each [BepInPlugin] class a component of a kept object, which runs its Awake.
        public static void LoadPlugins(string assemblyPath)
        {
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
            {
                var host = new GameObject(type.FullName);
                UnityEngine.Object.DontDestroyOnLoad(host);
                var add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
                add.Invoke(host, null);
            }
        }
    }
}
