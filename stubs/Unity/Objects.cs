// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform. Plain C#: no renderer and no physics. Cloning copies what Unity
// serializes (public and [SerializeField] fields) and points references inside the clone at the
// clone's own parts; destroyed objects read as false/null; the frame loop is StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        internal virtual bool IsGone => destroyed;

        private static bool Gone(Object o) => o is null || o.IsGone;
        public static implicit operator bool(Object o) => !Gone(o);
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, false, (position, rotation));

        private static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3, Quaternion)? place) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only GameObjects and components can be copied here, and other objects throw
            // NotSupportedException; Unity's Instantiate also copies assets such as materials and
            // meshes.
            GameObject src = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException("Instantiate: " + original.GetType().Name);
            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, worldStays);
            if (place.HasValue) copy.transform.SetPositionAndRotation(place.Value.Item1, place.Value.Item2);
            Engine.Wake(copy);
            return (T)map[original];
        }

        public static void Destroy(Object o) => Engine.DestroyLater(o);
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // Here a child marks its whole root as kept; Unity warns that DontDestroyOnLoad only
            // works for root GameObjects or components on them.
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in Engine.Objects())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool prefab, keepOnLoad;
        internal uint netIdValue;
        private bool _active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = (Transform)Attach(rect ? new RectTransform() : new Transform());
            Engine.Track(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsPrefab => transform.root.gameObject.prefab;
        internal bool InScene => !destroyed && !IsPrefab;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Engine.Wake(this);
        }

        private Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // UI parts live on RectTransforms, as in Unity.
            if (typeof(UI.Graphic).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type)
                || typeof(UI.Selectable).IsAssignableFrom(type)) MakeRect();
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            Engine.Wake(this);
            return c;
        }

        internal Component AttachClone(Component c) => Attach(c);
        internal void SetTransform(Transform t) { components.Remove(transform); transform = t; components.Insert(0, t); }

        private void MakeRect()
        {
            if (transform is RectTransform) return;
            var rect = new RectTransform { go = this };
            rect.CopyFrom(transform);
            Transform old = transform;
            Transform parent = old.parent;
            int index = parent ? old.GetSiblingIndex() : 0;
            foreach (Transform child in old.children.ToList()) { child.parentT = rect; rect.children.Add(child); }
            old.children.Clear();
            SetTransform(rect);
            if (parent) { parent.children[index] = rect; rect.parentT = parent; }
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children) Collect(child, includeInactive, list);
        }

        public static GameObject Find(string name) =>
            Engine.Objects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            // The renderer gets no material here; Unity's CreatePrimitive gives it the default
            // material.
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        internal override bool IsGone => destroyed || go is null || go.destroyed;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        /// <summary>
        /// Setting enabled only changes the flag here; in Unity it also calls OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    /// <summary>Unity messages (Awake, Start, Update, FixedUpdate, OnDestroy) are found by name and
    /// called by StandIn.Engine.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal Action update, fixedUpdate, start;

        internal Action Message(string name)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return (Action)Delegate.CreateDelegate(typeof(Action), this, m);
            }
            return null;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal virtual void CopyFrom(Transform t) { lp = t.lp; lr = t.lr; ls = t.ls; }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT is null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        /// <summary>
        /// This property is set-only here; Unity's localEulerAngles can also be read.
        /// </summary>
        public Vector3 localEulerAngles { set => lr = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentT is null ? lp : parentT.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = parentT is null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(lp, lr, ls);
                return parentT is null ? local : parentT.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, scale = lossyScale;
            Quaternion wr = rotation;
            parentT?.children.Remove(this);
            // Nothing here stops p from lying below this transform; Unity refuses such a parent
            // and logs an error.
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            Vector3 ps = p is null ? Vector3.one : p.lossyScale;
            ls = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public int GetSiblingIndex() => parentT is null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentT is null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Max(0, Math.Min(index, parentT.children.Count)), this);
        }
        public bool IsChildOf(Transform p) => this == p || (parentT is object && parentT.IsChildOf(p));

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (!(t is RectTransform r)) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
            anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta;
        }
    }

    /// <summary>Instantiate's copy: the hierarchy, then the serialized fields of every component with
    /// references into the source pointed at their clones.</summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly object Skip = new object();

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject copy = Build(src, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            return copy;
        }

        private static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform) { layer = src.layer, tag = src.tag };
            go.SetActive(src.activeSelf);
            go.transform.CopyFrom(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components)
                if (!(c is Transform) && !c.destroyed)
                    map[c] = go.AttachClone((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in src.transform.children)
                Build(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (Fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        list.Add(f);
            return Fields[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                object v = Copy(f.GetValue(from), map);
                if (v != Skip) f.SetValue(to, v);
            }
        }

        private static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return v;
                case Array a:
                    Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) { object e = Copy(a.GetValue(i), map); if (e != Skip) arr.SetValue(e, i); }
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var l = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) { object c = Copy(e, map); l.Add(c == Skip ? null : c); }
                    return l;
            }
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = type.IsValueType ? v : Activator.CreateInstance(type, true);
                CopyFields(v, copy, map);
                return copy;
            }
            return Skip;
        }
    }
}
