// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms. Not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum PrimitiveType { Quad = 5 }
    public class Object
    {
        static int lastId;
        internal int id = ++lastId;
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public override string ToString() => this ? $"{name} ({GetType().FullName})" : "null";
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !this;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        // A plain (non-hierarchy) object is copied field by field; types may refine the copy.
        protected internal virtual Object CloneObject() { var c = (Object)MemberwiseClone(); c.id = ++lastId; c.destroyed = false; return c; }
        /// <summary>
        /// A null original fails here with a NullReferenceException, unlike Unity, which throws an
        /// ArgumentException saying the object to instantiate is null.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Instantiate(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Instantiate(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Instantiate(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Instantiate(original, parent, false, (position, rotation));
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Engine.pendingDestroy.Add((obj, Time.time + Mathf.Max(0f, t))); }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Given a child object, this stub moves its whole root out of the scene, unlike Unity,
            // which applies DontDestroyOnLoad only to root objects and components on them and
            // warns otherwise.
            if (go) { var root = go.transform.root.gameObject; if (root.sceneData != null) Engine.MoveRoot(root, Engine.dontDestroy); }
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var go in Engine.AllLoaded())
            {
                if (!go.live) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (var c in go.comps) if (type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal SceneData sceneData; // set on roots that live in a scene; null for prefabs (dormant assets)
        internal bool activeSelfF = true;
        public int layer;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null, Engine.activeScene) { }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, Transform tr, SceneData scene)
        {
            this.name = name; tr = tr ?? new Transform(); tr.gameObject = this; comps.Add(tr);
            if (scene != null) { sceneData = scene; scene.roots.Add(this); }
            Engine.version++;
        }
        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfF;
        public bool activeInHierarchy { get { for (var t = transform; t != null; t = t.parentT) if (!t.go.activeSelfF) return false; return true; } }
        // Live: active and in a loaded scene. Only live objects get lifecycle messages, frames, physics and searches; a prefab is never live.
        internal bool live { get { var scene = transform.root.go.sceneData; return activeInHierarchy && scene != null && scene.loaded; } }
        public Scene scene => new Scene(transform.root.gameObject.sceneData);
        public void SetActive(bool value)
        {
            if (value == activeSelfF) return;
            bool was = live; activeSelfF = value;
            Engine.ActivationChanged(this, was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Engine.version++;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (transform.GetType() == type) return transform;
                var nt = (Transform)Engine.Create(type); transform.MoveStateTo(nt); comps[0] = nt; nt.gameObject = this; return nt;
            }
            var c = (Component)Engine.Create(type); c.gameObject = this; comps.Add(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(r.m_Type0)) AddComponent(r.m_Type0);
            if (live) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c) && c) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in comps) if (c && c.GetType().Name == type) return c; return null; }
        public T[] GetComponents<T>() => comps.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Engine.Collect(this, includeInactive, l); return l.ToArray(); }
        public static GameObject CreatePrimitive(PrimitiveType type) => Engine.CreatePrimitive(type);
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enabledCalled, started;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go ? go.transform : null;
        public override string name { get => go ? go.name : ""; set { if (go) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledF = true;
        public bool enabled
        {
            get => enabledF;
            set { if (enabledF == value) return; enabledF = value; if (go && go.live && awoken) { if (value) Engine.CallEnable(this); else Engine.CallDisable(this); } }
        }
        public bool isActiveAndEnabled => enabledF && go && go.live;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var so = (ScriptableObject)Engine.Create(type); so.name = ""; Engine.Call(so, "Awake"); Engine.Call(so, "OnEnable"); return so; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
        internal void MoveStateTo(Transform t)
        {
            t.lp = lp; t.lr = lr; t.ls = ls; t.parentT = parentT; t.children.AddRange(children);
            foreach (var c in children) c.parentT = t;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = t;
        }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(lp) : lp;
            set => lp = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => lr = (parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, ls) : ls;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 TransformPoint(Vector3 p) { var v = lp + lr * Vector3.Scale(ls, p); return parentT != null ? parentT.TransformPoint(v) : v; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Engine.SafeDivide(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : (go.sceneData?.roots.IndexOf(go) ?? 0);
        public void SetSiblingIndex(int i)
        {
            // On a root object this stub does nothing, unlike Unity, which reorders the object
            // among the scene's root objects.
            if (parentT == null) return;
            Engine.version++; var l = parentT.children; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            if (p != null && p.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = go.live;
            SceneData scene = root.go.sceneData;
            if (parentT != null) parentT.children.Remove(this); else go.sceneData?.roots.Remove(go);
            go.sceneData = null;
            parentT = p;
            if (p != null) p.children.Add(this); else if (scene != null) { go.sceneData = scene; scene.roots.Add(go); }
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = p != null ? p.lossyScale : Vector3.one;
                ls = Engine.SafeDivide(ws, ps);
            }
            Engine.ActivationChanged(go, was);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
}
