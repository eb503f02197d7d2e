// Stand-in for R2API (content, prefab, language and stat-hook API, one plug-in per module CalvoTix needs). Not the real product.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
namespace R2API
{
    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")] public class ContentManagementPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")] public class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")] public class LanguagePlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.sound", "R2API.Sound", "1.0.0")] public class SoundPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.0.0")] public class RecalculateStatsPlugin : BaseUnityPlugin { }
    // Content goes straight into the game's catalogs, which hand out indices in order.
    public static class ContentAddition
    {
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("R2API.ContentManagement");
        static bool Add(UnityEngine.Object asset, string kind, bool valid)
        {
            if (!asset || !valid) { log.LogError($"Cannot add {(asset ? asset.name : "null")} as {kind}: it is missing or lacks the needed component."); return false; }
            if (StandIn.added.Contains(asset)) return false;
            StandIn.added.Add(asset);
            return true;
        }
        public static bool AddBuffDef(BuffDef buffDef) { if (!Add(buffDef, "buff", true)) return false; BuffCatalog.Register(buffDef); return true; }
        public static bool AddSkillDef(SkillDef skillDef) => Add(skillDef, "skill", true);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(skillFamily, "skill family", true);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) { if (!Add(survivorDef, "survivor", survivorDef && survivorDef.bodyPrefab)) return false; SurvivorCatalog.Register(survivorDef); return true; }
        public static bool AddBody(GameObject bodyPrefab) { if (!Add(bodyPrefab, "body", bodyPrefab && bodyPrefab.GetComponent<CharacterBody>())) return false; BodyCatalog.Register(bodyPrefab); return true; }
        public static bool AddEffect(GameObject effect) { if (!Add(effect, "effect", effect && effect.GetComponent<EffectComponent>())) return false; EffectCatalog.Register(effect); return true; }
        public static bool AddProjectile(GameObject projectile) { if (!Add(projectile, "projectile", projectile && projectile.GetComponent<ProjectileController>())) return false; ProjectileCatalog.Register(projectile); return true; }
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityState).IsAssignableFrom(entityStateType) && EntityStateCatalog.Register(entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }
    }
    public static class PrefabAPI
    {
        // A dormant copy: outside every scene, so nothing on it runs until it is instantiated.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            var clone = UnityEngine.StandIn.ClonePrefab(g);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<UnityEngine.Networking.NetworkIdentity>()) clone.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return clone;
        }
    }
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.SetString(key, value);
    }
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs { public float damageMultAdd, armorAdd, attackSpeedMultAdd, moveSpeedMultAdd, regenMultAdd; }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        static StatHookEventHandler handlers;
        // Joining the game's RecalculateStats on the first subscriber.
        public static event StatHookEventHandler GetStatCoefficients
        {
            add { if (handlers == null) { CharacterBody.onRecalculateStatsGlobal -= Apply; CharacterBody.onRecalculateStatsGlobal += Apply; } handlers += value; }
            remove => handlers -= value;
        }
        internal static void Reset() { handlers = null; CharacterBody.onRecalculateStatsGlobal -= Apply; }
        static void Apply(CharacterBody body)
        {
            if (handlers == null) return;
            var args = new StatHookEventArgs();
            foreach (StatHookEventHandler h in handlers.GetInvocationList())
                try { h(body, args); } catch (Exception e) { BepInEx.Logging.Logger.CreateLogSource("R2API.RecalculateStats").LogError(e); }
            body.damage *= 1f + args.damageMultAdd;
            body.armor += args.armorAdd;
            body.attackSpeed *= 1f + args.attackSpeedMultAdd;
            body.moveSpeed *= Mathf.Max(0f, 1f + args.moveSpeedMultAdd);
            body.regen *= 1f + args.regenMultAdd;
        }
    }
    // The host's part: what has been added through ContentAddition, in order.
    public static class StandIn
    {
        internal static readonly List<UnityEngine.Object> added = new List<UnityEngine.Object>();
        public static IReadOnlyList<UnityEngine.Object> Added => added;
        // Tests that load the plug-ins again start with no content and no stat-hook subscribers.
        public static void Reset() { added.Clear(); RecalculateStatsAPI.Reset(); }
    }
}
