// Plain stand-in for BepInEx: the plug-in attributes, its logger, the list of loaded plug-ins, and
// the loading that BepInEx does.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is ignored and no Version is kept, whereas BepInEx parses it into
        /// the attribute's Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are dropped, and Load never checks dependencies, whereas BepInEx's
        /// chainloader skips a plug-in whose hard dependency is not loaded.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console rather than through BepInEx's log listeners, so the line
        /// format is this stub's own.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + " : " + _name + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Registers each plug-in type under its GUID, creates it and calls its Awake, in the order given.
        public static void Load(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes)
            {
                // BepInEx has no such public call: it finds plug-ins itself, orders them by
                // dependency and adds each as a component, so Unity, not reflection, calls Awake.
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.Invoke(plugin, null);
            }
        }
    }
}
