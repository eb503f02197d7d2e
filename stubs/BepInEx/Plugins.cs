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
        public BaseUnityPlugin Instance { get; internal set; }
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
            Info = StandIn.pending ?? StandIn.InfoOf(GetType());
            if (Info.Metadata == null) throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
    // The host's part: loads plug-ins from assemblies as BepInEx does at game start.
    public static class StandIn
    {
        internal static PluginInfo pending;
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        public static readonly List<string> LogLines = new List<string>();
        public static bool EchoToConsole = true;
        public static string ConfigFolder { get => Paths.ConfigPath; set => Paths.ConfigPath = value; }
        internal static PluginInfo InfoOf(Type t) => new PluginInfo { type = t, Metadata = t.GetCustomAttribute<BepInPlugin>(), Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() };
        public static void Reset() { Chainloader.PluginInfos.Clear(); LogLines.Clear(); }
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (var t in assemblies.Distinct().SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var info = InfoOf(t);
                if (info.Metadata == null) continue;
                if (Chainloader.PluginInfos.ContainsKey(info.Metadata.GUID) || found.ContainsKey(info.Metadata.GUID))
                    log.LogWarning($"Skipping [{info}] because a plugin with GUID {info.Metadata.GUID} is already loaded");
                else found[info.Metadata.GUID] = info;
            }
            // Dependencies first (depth first); a cycle is broken where it is met.
            var order = new List<PluginInfo>(); var state = new Dictionary<PluginInfo, bool>();
            void Visit(PluginInfo p)
            {
                if (state.TryGetValue(p, out bool done)) { if (!done) log.LogWarning($"[{p}] is part of a dependency cycle"); return; }
                state[p] = false;
                foreach (var d in p.Dependencies) if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                state[p] = true; order.Add(p);
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);
            var loaded = new List<BaseUnityPlugin>();
            foreach (var p in order)
            {
                var missing = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0) { log.LogError($"Could not load [{p}] because it has missing dependencies: {string.Join(", ", missing)}"); continue; }
                log.LogInfo($"Loading [{p}]");
                Chainloader.PluginInfos[p.Metadata.GUID] = p; pending = p;
                try
                {
                    var go = new GameObject(p.Metadata.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(p.type);
                    loaded.Add(p.Instance);
                }
                catch (Exception e) { Chainloader.PluginInfos.Remove(p.Metadata.GUID); log.LogError($"Error loading [{p}]: {e}"); }
                finally { pending = null; }
            }
            return loaded;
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
