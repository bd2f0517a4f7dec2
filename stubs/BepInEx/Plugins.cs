// Stand-in for the BepInEx loader (BepInEx.dll): plug-in attributes, the base plug-in class, its log
// (printed to standard output), the game folder paths and the chainloader that starts the plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute leaves info null here and fails with a
            // null reference, whereas BepInEx throws an InvalidOperationException that names the
            // missing attribute.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Starts each plug-in class found in the .dll files under the plug-in folder, each after the
        // plug-ins it depends on; one whose hard dependency is missing is not started.
        public static List<BaseUnityPlugin> Start()
        {
            var pending = new Dictionary<string, Type>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception e)
                {
                    Log.LogError("Could not load " + Path.GetFileName(file) + ": " + e.Message);
                    continue;
                }
                foreach (Type type in types)
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    // A later plug-in with the same GUID replaces the earlier one here, whereas
                    // BepInEx keeps only the highest version and skips the others.
                    if (info != null && typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract) pending[info.GUID] = type;
                }
            }
            var known = new HashSet<string>(pending.Keys);
            var started = new List<BaseUnityPlugin>();
            var done = new HashSet<string>();
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (KeyValuePair<string, Type> entry in new List<KeyValuePair<string, Type>>(pending))
                {
                    BepInPlugin info = entry.Value.GetCustomAttribute<BepInPlugin>();
                    string missing = null;
                    bool ready = true;
                    foreach (BepInDependency dependency in entry.Value.GetCustomAttributes<BepInDependency>())
                    {
                        if (!known.Contains(dependency.DependencyGUID))
                        {
                            if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency) missing = dependency.DependencyGUID;
                        }
                        else if (!done.Contains(dependency.DependencyGUID)) ready = false;
                    }
                    if (missing == null && !ready) continue;
                    pending.Remove(entry.Key);
                    progress = true;
                    if (missing != null)
                    {
                        known.Remove(entry.Key);
                        Log.LogError("Could not load [" + info.Name + " " + info.Version + "] because it has missing dependencies: " + missing);
                        continue;
                    }
                    Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                    // Each plug-in gets a GameObject of its own in this stub, whereas BepInEx adds
                    // all plug-in components to one shared manager object.
                    started.Add((BaseUnityPlugin)new GameObject(info.Name).AddComponent(entry.Value));
                    done.Add(entry.Key);
                }
            }
            foreach (Type left in pending.Values) Log.LogError("Could not load " + left.Name + ": its dependencies form a cycle");
            return started;
        }
    }
}
