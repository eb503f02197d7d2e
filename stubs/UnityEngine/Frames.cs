// Stand-in for the Unity engine (UnityEngine): the object world, lifecycle, cloning, frames, time, input, coroutines, scenes. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    internal sealed class SceneData { public string name; public bool loaded = true; public readonly List<GameObject> roots = new List<GameObject>(); }
    internal sealed class RefEq : IEqualityComparer<object> { public new bool Equals(object a, object b) => ReferenceEquals(a, b); public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o); }

    internal static class Engine
    {
        internal static SceneData activeScene = new SceneData { name = "" }, dontDestroy = new SceneData { name = "DontDestroyOnLoad" };
        internal static readonly List<SceneData> scenes = new List<SceneData> { activeScene, dontDestroy };
        internal static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), nextDown = new HashSet<KeyCode>(), nextUp = new HashSet<KeyCode>();
        internal static double time, fixedTime, unscaledTime; internal static float dt, unscaledDt; internal static bool inFixed; internal static int frame;
        internal static int version; // bumped on every change to which objects, components and parents exist

        // ---- messages found by reflection, cached per type ----
        static readonly Dictionary<(Type, string), Action<object>> messages = new Dictionary<(Type, string), Action<object>>();
        internal static Action<object> Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var a)) return a;
            MethodInfo m = null;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
            if (m != null) { var p = Expression.Parameter(typeof(object)); a = Expression.Lambda<Action<object>>(Expression.Call(Expression.Convert(p, m.DeclaringType), m), p).Compile(); }
            return messages[(type, name)] = a;
        }
        internal static void Call(Object target, string name)
        {
            var m = Message(target.GetType(), name);
            if (m == null) return;
            try { m(target); } catch (Exception e) { Report(e); }
        }
        internal static void Report(Exception e) => Debug.LogException(e);
        internal static object Create(Type t) { try { return Activator.CreateInstance(t, true); } catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(t); } }
        internal static Vector3 SafeDivide(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        // ---- lifecycle ----
        internal static void Wake(Component c)
        {
            if (!c) return;
            if (!c.awoken) { c.awoken = true; if (c is MonoBehaviour) Call(c, "Awake"); }
            if (c is Behaviour b && c && b.enabledF && !b.enabledCalled && c.go.live) CallEnable(b);
            if (c is ParticleSystem ps) ps.Observe();
        }
        internal static void CallEnable(Behaviour b) { b.enabledCalled = true; if (b is MonoBehaviour) Call(b, "OnEnable"); }
        internal static void CallDisable(Behaviour b) { if (!b.enabledCalled) return; b.enabledCalled = false; if (b is MonoBehaviour) Call(b, "OnDisable"); }
        internal static void ActivationChanged(GameObject go, bool was)
        {
            version++;
            bool now = go.live;
            if (was == now) return;
            if (now) Activate(go); else Deactivate(go);
        }
        static void Activate(GameObject go)
        {
            if (!go.live) return;
            foreach (var c in go.comps.ToArray()) if (go.live) Wake(c);
            foreach (var ch in go.transform.children.ToArray()) Activate(ch.gameObject);
        }
        static void Deactivate(GameObject go)
        {
            foreach (var c in go.comps.ToArray()) if (c is Behaviour b) { CallDisable(b); if (b is MonoBehaviour mb) StopRoutines(mb); } else if (c is ParticleSystem ps) ps.Observe();
            foreach (var ch in go.transform.children.ToArray()) if (ch.gameObject.activeSelfF) Deactivate(ch.gameObject);
        }
        static void StopRoutines(MonoBehaviour mb) { foreach (var co in coroutines) if (co.owner == mb) co.done = true; }
        internal static void MoveRoot(GameObject root, SceneData to)
        {
            bool was = root.live;
            root.sceneData?.roots.Remove(root);
            root.sceneData = to; to?.roots.Add(root);
            ActivationChanged(root, was);
        }

        // ---- destroying ----
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            version++;
            if (o is GameObject g) DestroyObject(g);
            else if (o is Transform t) Debug.LogError("Can't destroy Transform component of '" + t.name + "'.");
            else if (o is Component c)
            {
                if (c is Behaviour b) CallDisable(b);
                if (c is MonoBehaviour mb) StopRoutines(mb);
                if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                c.go.comps.Remove(c); c.destroyed = true;
            }
            else { if (o is ScriptableObject) { Call(o, "OnDisable"); Call(o, "OnDestroy"); } o.destroyed = true; }
        }
        static void DestroyObject(GameObject g)
        {
            if (g.live) Deactivate(g);
            var all = new List<GameObject>(); Walk(g, all);
            foreach (var x in all) foreach (var c in x.comps.ToArray()) if (c.awoken && c is MonoBehaviour) Call(c, "OnDestroy");
            var tr = g.transform;
            if (tr.parentT != null) tr.parentT.children.Remove(tr); else g.sceneData?.roots.Remove(g);
            tr.parentT = null; g.sceneData = null;
            foreach (var x in all) { x.destroyed = true; foreach (var c in x.comps) c.destroyed = true; }
        }
        internal static void Walk(GameObject g, List<GameObject> into) { into.Add(g); foreach (var c in g.transform.children) Walk(c.gameObject, into); }
        static int allVer = -1; static List<GameObject> all;
        internal static List<GameObject> AllLoaded()
        {
            if (allVer == version) return all;
            var l = new List<GameObject>();
            foreach (var s in scenes) if (s.loaded) foreach (var r in s.roots) Walk(r, l);
            allVer = version; return all = l;
        }
        internal static void Collect<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g.comps) if (c is T t && c) into.Add(t);
            foreach (var ch in g.transform.children) Collect(ch.gameObject, includeInactive, into);
        }

        // ---- cloning ----
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose, bool asset = false)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) { var c = original.CloneObject(); c.name = original.name + "(Clone)"; return c; }
            var map = new Dictionary<object, object>(new RefEq()); version++;
            var dst = CloneTree(src, map);
            dst.name = src.name + "(Clone)";
            var st = src.transform; var dt = dst.transform;
            if (parent != null)
            {
                dt.parentT = parent; parent.children.Add(dt);
                if (worldStays) { dt.rotation = st.rotation; dt.position = st.position; dt.localScale = SafeDivide(st.lossyScale, parent.lossyScale); }
            }
            else
            {
                if (!asset) { dst.sceneData = activeScene; activeScene.roots.Add(dst); }
                if (st.parentT != null) { dt.rotation = st.rotation; dt.position = st.position; dt.localScale = st.lossyScale; }
            }
            if (pose.HasValue) { dt.rotation = pose.Value.r; dt.position = pose.Value.p; }
            foreach (var pair in map.ToArray()) if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            Activate(dst);
            return (Object)map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var st = src.transform;
            var tr = (Transform)Create(st.GetType());
            var dst = new GameObject(src.name, tr, null) { layer = src.layer };
            dst.activeSelfF = src.activeSelfF;
            tr.localPosition = st.localPosition; tr.localRotation = st.localRotation; tr.localScale = st.localScale;
            map[src] = dst; map[st] = tr;
            foreach (var c in src.comps) if (!(c is Transform)) { var n = (Component)Create(c.GetType()); n.go = dst; dst.comps.Add(n); map[c] = n; }
            foreach (var ch in st.children) { var cc = CloneTree(ch.gameObject, map); cc.transform.parentT = tr; tr.children.Add(cc.transform); }
            return dst;
        }
        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !engineBases.Contains(t) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabledF = sb.enabledF;
            // Unity's clone keeps only the fields its serializer handles: public fields or ones
            // marked SerializeField, of types it can serialize. Every other field keeps the value
            // from its initializer. This stub instead copies every instance field not marked
            // NonSerialized, including private fields, dictionaries and sets.
            foreach (var f in Fields(src.GetType())) if (!f.IsNotSerialized) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }
        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (Plain(t) || v is Delegate || v is Type) return v;
            if (t.IsValueType) { if (Fields(t).All(f => Plain(f.FieldType))) return v; CopyFields(v, v, map); return v; }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone(); map[v] = c;
                if (a.Rank == 1 && !Plain(t.GetElementType())) for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (v is IList && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t); map[v] = l;
                foreach (var x in (IList)v) l.Add(CopyValue(x, map));
                return l;
            }
            // Dictionaries and sets are not shared between copies: each copy gets its own with the entries repointed.
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var c = (IDictionary)Activator.CreateInstance(t); map[v] = c;
                foreach (DictionaryEntry x in d) c[CopyValue(x.Key, map)] = CopyValue(x.Value, map);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                var c = Activator.CreateInstance(t); map[v] = c; var add = t.GetMethod("Add");
                foreach (var x in (IEnumerable)v) add.Invoke(c, new[] { CopyValue(x, map) });
                return c;
            }
            if (t.IsSerializable && t.Assembly != typeof(object).Assembly)
            {
                var c = FormatterServices.GetUninitializedObject(t); map[v] = c;
                CopyFields(v, c, map);
                return c;
            }
            return v;
        }
        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            // A unit quad in the XY plane facing -Z, with its renderer and a flat box as its collider.
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = "Quad", vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) } };
            mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            mesh.normals = new[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
            mesh.SetUVs(0, new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Unity gives a primitive quad a MeshCollider; this stub gives it a BoxCollider with
            // zero depth instead.
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
            return go;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.go.live) { Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!"); return null; }
            var co = new Coroutine { owner = owner }; co.stack.Push(routine);
            Advance(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var e = co.stack.Peek(); bool more;
                try { more = e.MoveNext(); } catch (Exception ex) { Report(ex); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator inner) { co.stack.Push(inner); continue; }
                co.wait = y; co.waitFrame = frame; co.until = y is WaitForSeconds w ? time + w.seconds : 0;
                return;
            }
        }
        static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.go.live) { co.done = true; continue; }
                bool ready = co.wait is Coroutine other ? other.done : co.wait is WaitForSeconds ? time >= co.until - 1e-6 : frame > co.waitFrame;
                if (ready) Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---- frames ----
        static int scriptsVer = -1; static List<MonoBehaviour> scripts;
        static List<MonoBehaviour> Scripts()
        {
            if (scriptsVer == version) return scripts;
            var l = new List<MonoBehaviour>();
            foreach (var s in scenes) if (s.loaded) foreach (var r in s.roots) Collect(r, false, l);
            scriptsVer = version;
            return scripts = l.Select((b, i) => (b, i)).OrderBy(x => Order(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
        }
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Type t) { if (!orders.TryGetValue(t, out var o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; return o; }
        static bool Live(MonoBehaviour b) => b && b.enabledF && b.awoken && b.go.live;
        static void RunStarts() { foreach (var b in Scripts()) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); } }
        static void RunPhase(string msg) { foreach (var b in Scripts()) if (Live(b) && b.started && Message(b.GetType(), msg) != null) Call(b, msg); }
        internal static void RunFrame(float seconds)
        {
            frame++;
            down.Clear(); up.Clear(); down.UnionWith(nextDown); up.UnionWith(nextUp); nextDown.Clear(); nextUp.Clear();
            unscaledDt = seconds; unscaledTime += seconds;
            dt = seconds * Time.timeScale; time += dt;
            RunStarts();
            // This stub has no cap on catch-up steps, unlike Unity, which limits a frame's fixed
            // steps through Time.maximumDeltaTime. A long frame here runs as many FixedUpdate
            // steps as fit into the elapsed time.
            while (Time.timeScale > 0f && fixedTime + Time.fixedDeltaTime <= time + 1e-6)
            {
                fixedTime += Time.fixedDeltaTime; inFixed = true;
                try { RunStarts(); RunPhase("FixedUpdate"); } finally { inFixed = false; }
            }
            RunStarts();
            RunPhase("Update");
            RunCoroutines();
            Animator.PoseAll();
            RunPhase("LateUpdate");
            foreach (var e in new[] { EventType.Layout, EventType.Repaint }) { Event.current = new Event { type = e }; RunPhase("OnGUI"); }
            foreach (var p in pendingDestroy.ToArray()) if (p.time <= time + 1e-6) { pendingDestroy.Remove(p); DestroyNow(p.obj); }
            pendingDestroy.RemoveAll(p => !p.obj);
        }
        internal static Scene LoadScene(string name)
        {
            version++;
            foreach (var s in scenes.ToArray()) if (s != dontDestroy) { foreach (var r in s.roots.ToArray()) DestroyNow(r); s.loaded = false; scenes.Remove(s); }
            var sd = new SceneData { name = name }; scenes.Add(sd);
            activeScene = sd;
            var scene = new Scene(sd);
            StandIn.BuildScene(scene);
            SceneManager.RaiseLoaded(scene, LoadSceneMode.Single);
            return scene;
        }
    }

    public static class Time
    {
        public static float time => (float)(Engine.inFixed ? Engine.fixedTime : Engine.time);
        public static float deltaTime => Engine.inFixed ? fixedDeltaTime : Engine.dt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)Engine.unscaledTime;
        public static float unscaledDeltaTime => Engine.unscaledDt;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Engine.up.Contains(key);
    }

    public enum KeyCode
    {
        Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304, LeftControl = 306, Mouse0 = 323, Mouse1
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait; internal int waitFrame; internal double until; internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }
    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData d) { data = d; }
        internal SceneData Data => data;
        public string name => data?.name ?? "";
        public bool Equals(Scene o) => data == o.data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void RaiseLoaded(Scene s, LoadSceneMode m) { foreach (Action<Scene, LoadSceneMode> h in sceneLoaded?.GetInvocationList() ?? new Delegate[0]) try { h(s, m); } catch (Exception e) { Engine.Report(e); } }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // Unity accepts only root objects here; this stub moves whatever object it is given,
            // without that check.
            Engine.MoveRoot(go, scene.Data);
        }
    }
}
