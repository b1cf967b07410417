// Stand-in for BepInEx.Core's plug-in metadata, paths, logging and chainloader registry.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>The loader's folders; the loader (here the example) sets the root.</summary>
    public static class Paths
    {
        private static string s_ConfigPath;

        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");

        /// <summary>BepInEx/config under the root unless set.</summary>
        public static string ConfigPath
        {
            get => s_ConfigPath ?? Path.Combine(BepInExRootPath, "config");
            set => s_ConfigPath = value;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Nothing here adds to PluginInfos; BepInEx's chainloader fills it with each plug-in it loads.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    /// <summary>Writes each message as one flushed stdout line: <c>[Level  :Source] message</c>.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Here messages go straight to stdout; BepInEx raises a log event that registered
        /// listeners, such as console and disk logs, write out.
        /// </summary>
        private void Write(string level, object data)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
                Console.Out.Flush();
            }
        }
    }
}
