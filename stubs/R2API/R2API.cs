// Stand-in for R2API (content, prefab, language and stat-hook API, one plug-in per module CalvoTix needs). Not the real product.
using System;
using BepInEx;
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
        public static void AddBuffDef(BuffDef buffDef) => BuffCatalog.Register(buffDef);
        /// <summary>
        /// The body is empty in this stub, so the skill definition reaches no catalog; R2API adds
        /// it to the mod's content pack for the game to register.
        /// </summary>
        public static void AddSkillDef(SkillDef skillDef) { }
        /// <summary>
        /// The body is also empty here, while R2API adds the skill family to the mod's content
        /// pack.
        /// </summary>
        public static void AddSkillFamily(SkillFamily skillFamily) { }
        public static void AddSurvivorDef(SurvivorDef survivorDef) => SurvivorCatalog.Register(survivorDef);
        public static void AddBody(GameObject bodyPrefab) => BodyCatalog.Register(bodyPrefab);
        public static void AddEffect(GameObject effect) => EffectCatalog.Register(effect);
        public static void AddProjectile(GameObject projectile) => ProjectileCatalog.Register(projectile);
        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = EntityStateCatalog.Register(entityStateType);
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
            add { if (handlers == null) CharacterBody.onRecalculateStatsGlobal += Apply; handlers += value; }
            remove => handlers -= value;
        }
        static void Apply(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            handlers(body, args);
            body.damage *= 1f + args.damageMultAdd;
            body.armor += args.armorAdd;
            body.attackSpeed *= 1f + args.attackSpeedMultAdd;
            body.moveSpeed *= Mathf.Max(0f, 1f + args.moveSpeedMultAdd);
            body.regen *= 1f + args.regenMultAdd;
        }
    }
}
