// Stand-in for the Unity engine (UnityEngine): the host's part - stepping frames, pressing keys, loading scenes, prefabs. Not the real product.
using System;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public static class StandIn
    {
        public static float frameTime = 1f / 60f;
        public static int screenWidth = 1920, screenHeight = 1080;
        public static void Step(int frames = 1) { for (int i = 0; i < frames; i++) Engine.RunFrame(frameTime); }
        public static void StepSeconds(float seconds) => Step(Math.Max(1, (int)Math.Ceiling(seconds / frameTime - 1e-3)));
        public static void Press(KeyCode key) { if (Engine.held.Add(key)) Engine.nextDown.Add(key); }
        public static void Release(KeyCode key) { if (Engine.held.Remove(key)) Engine.nextUp.Add(key); }
        // Loads a scene at once; SceneBuilding lets a stand-in fill it before sceneLoaded is raised.
        public static Scene LoadScene(string name) => Engine.LoadScene(name);
        public static event Action<Scene> SceneBuilding;
        internal static void BuildScene(Scene s) { foreach (Action<Scene> h in SceneBuilding?.GetInvocationList() ?? new Delegate[0]) try { h(s); } catch (Exception e) { Engine.Report(e); } }
        // Prefabs are dormant: outside every scene, nothing on them runs until a copy is instantiated.
        public static GameObject NewPrefab(string name) => new GameObject(name, (Transform)null, (SceneData)null);
        public static GameObject ClonePrefab(GameObject original) => (GameObject)Engine.Instantiate(original, null, false, null, true);
    }
}
