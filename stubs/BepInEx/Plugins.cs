// Stand-in for BepInEx (the plug-in loader): plug-in base class, attributes, paths, Chainloader and the loader. Not the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
    public class PluginInfo
    {
        internal Type type;
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // BepInEx reads a plug-in's metadata from the BepInPlugin attribute on its own type,
            // but this stub takes it from the plug-in that StandIn.LoadPlugins is loading.
            var info = StandIn.pending.Metadata;
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
    // The host's part: loads plug-ins from assemblies as BepInEx does at game start.
    public static class StandIn
    {
        internal static PluginInfo pending;
        internal static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        public static readonly List<string> LogLines = new List<string>();
        public static bool EchoToConsole = true;
        public static string ConfigFolder { get => Paths.ConfigPath; set => Paths.ConfigPath = value; }
        internal static PluginInfo InfoOf(Type t) => new PluginInfo { type = t, Metadata = t.GetCustomAttribute<BepInPlugin>(), Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() };
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            var found = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)).Select(InfoOf).ToDictionary(p => p.Metadata.GUID);
            // Dependencies first (depth first).
            var order = new List<PluginInfo>(); var seen = new HashSet<PluginInfo>();
            void Visit(PluginInfo p)
            {
                if (!seen.Add(p)) return;
                foreach (var d in p.Dependencies) if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(p);
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);
            foreach (var p in order)
            {
                var missing = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0) { log.LogError($"Could not load [{p}] because it has missing dependencies: {string.Join(", ", missing)}"); continue; }
                log.LogInfo($"Loading [{p}]");
                Chainloader.PluginInfos[p.Metadata.GUID] = p; pending = p;
                // Each plug-in gets its own GameObject here, while BepInEx adds every plug-in
                // component to one shared manager object.
                var go = new GameObject(p.Metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(p.type);
                pending = null;
            }
        }
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
