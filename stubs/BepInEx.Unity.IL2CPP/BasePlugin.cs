// Stand-in for BepInEx.Unity.IL2CPP: the base class of IL2CPP plug-ins. Its constructor builds
// the plug-in's log source and config file from the BepInPlugin attribute, as the loader does.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute");
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>Adds the component on a new hidden GameObject that survives scene changes.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var host = new GameObject(typeof(T).Name) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent<T>();
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // Helpers of the real loader (coroutine extensions); the plug-in imports the namespace only.
    public static class MonoBehaviourExtensions
    {
    }
}
