// Stand-in for Risk of Rain 2 (RoR2): survivors, skins, content catalogs, indicators. Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RoR2
{
    /// <summary>
    /// Only Human is defined in this stub, while the game's enum also has Golem and BeetleQueen.
    /// </summary>
    public enum HullClassification { Human }
    public class ItemDisplayRuleSet : ScriptableObject { }
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name; public readonly bool isFolder; public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor; public float desiredSortPosition;
    }
    // The catalogs ContentAddition fills: each entry once, its index its place.
    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IReadOnlyList<SurvivorDef> allSurvivorDefs { get { GameAssets.Init(); return defs; } }
        public static int Register(SurvivorDef def) { if (!defs.Contains(def)) defs.Add(def); return defs.IndexOf(def); }
        public static SurvivorDef FindSurvivorDef(string cachedName) { foreach (var d in allSurvivorDefs) if (d.cachedName == cachedName) return d; return null; }
    }
    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();
        public static int Register(GameObject body) { if (!bodies.Contains(body)) bodies.Add(body); return bodies.IndexOf(body); }
        public static GameObject FindBodyPrefab(string name) { GameAssets.Init(); return bodies.Find(b => b && b.name == name); }
    }
    public static class EntityStateCatalog
    {
        static readonly List<Type> types = new List<Type>();
        public static bool Register(Type stateType) { if (types.Contains(stateType)) return false; types.Add(stateType); return true; }
    }
    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation { }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
        public string nameToken; public Sprite icon; public GameObject rootObject; public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        // Base skins first, then this skin's renderers, found on the model by their path under rootObject.
        public void Apply(GameObject model)
        {
            foreach (var b in baseSkins) if (b) b.Apply(model);
            var characterModel = model.GetComponent<CharacterModel>();
            // Only the renderer materials are carried over in this stub. The
            // gameObjectActivations, meshReplacements, projectileGhostReplacements and
            // minionSkinReplacements arrays are never applied, unlike the game's skins, which also
            // swap meshes and switch objects on and off.
            if (!characterModel || rendererInfos == null || rendererInfos.Length == 0 || !rootObject) return;
            var infos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                if (!infos[i].renderer) continue;
                var path = PathUnder(infos[i].renderer.transform, rootObject.transform);
                var target = path == null ? null : path.Length == 0 ? model.transform : model.transform.Find(path);
                infos[i].renderer = target ? target.GetComponent<Renderer>() : null;
                if (infos[i].renderer && infos[i].defaultMaterial) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
            }
            characterModel.baseRendererInfos = infos;
        }
        static string PathUnder(Transform t, Transform root)
        {
            string path = "";
            for (; t; t = t.parent) { if (t == root) return path; path = path.Length == 0 ? t.name : t.name + "/" + path; }
            return null;
        }
    }
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public bool DelayLoadingAnimatorUntilMaterialsHaveCompleted;
        public int currentSkinIndex = -1;
        // A body's model wears the body's skin from the start.
        void Start()
        {
            var model = GetComponent<CharacterModel>();
            if (model && model.body) ApplySkin((int)model.body.skinIndex);
        }
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
    // Shows a visualizer on a target while active, following it.
    public class Indicator
    {
        public readonly GameObject owner, visualizerPrefab; public GameObject visualizerInstance;
        Transform target; bool isActive;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
        public Transform targetTransform { get => target; set { target = value; Refresh(); } }
        public bool active { get => isActive; set { isActive = value; Refresh(); } }
        void Refresh()
        {
            if (!isActive || !target || !owner || !visualizerPrefab) { if (visualizerInstance) UnityEngine.Object.Destroy(visualizerInstance); visualizerInstance = null; return; }
            if (!visualizerInstance) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
            visualizerInstance.transform.SetParent(target, false);
            visualizerInstance.transform.localPosition = Vector3.zero;
        }
    }
}
namespace RoR2.Networking
{
    // src imports this namespace but calls nothing in it.
    public static class NetworkManagerSystem { }
}
