// Stands in for the Unity engine: the scene graph (GameObject, Component, Transform).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Cube }

    public class GameObject : Object
    {
        // Every live game object, roots and children alike (for the find calls and the frame loop).
        internal static readonly List<GameObject> All = new();
        readonly List<Component> components = new();
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
            foreach (var t in types) AddComponent(t);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here, while Unity keeps a layer in the range 0 to 31 and reports an
        /// error for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, unlike Unity, which throws for a tag that
        /// is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Refresh();
        }

        // Brings every behaviour in the subtree up to date with its active state (Awake/OnEnable/OnDisable).
        internal void Refresh()
        {
            foreach (var b in GetComponentsInChildren<Behaviour>(true)) b.Refresh();
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b) b.Refresh();
            return c;
        }

        internal int IndexOf(Component c) => components.IndexOf(c);

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.Teardown();
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyTree();
            foreach (var c in components.ToList()) if (c is Behaviour b) b.Teardown();
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null, false);
            All.Remove(this);
        }

        // Clones a tree: member-wise copies of the components, then Awake/OnEnable once the whole tree exists.
        internal static GameObject CloneTree(GameObject src, Transform parent)
        {
            var g = CopyTree(src, parent);
            g.name = src.name + "(Clone)";
            g.Refresh();
            return g;
        }

        static GameObject CopyTree(GameObject src, Transform parent)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, active = src.active };
            var t = g.transform;
            t.SetParent(parent, false);
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                // A member-wise copy keeps every field, including non-serialized ones. It shares
                // arrays, lists and object references with the source, so a reference to another
                // object in the tree still points into the original tree. Unity copies serialized
                // fields only and points references inside the tree at the clones. Cloned is the
                // hook that lets a component unshare what it needs.
                var copy = c.Copy<Component>();
                if (copy is Behaviour b) b.ResetLife();
                copy.Cloned();
                g.Attach(copy);
            }
            foreach (Transform child in src.transform) CopyTree(child.gameObject, t);
            return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // A plain Collider is added and the renderer gets no material, whereas Unity adds a
            // BoxCollider or SphereCollider to match the shape and gives the renderer the default
            // material.
            var g = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer), typeof(Collider));
            g.GetComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>(type + ".fbx");
            return g;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(list, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Called on a member-wise copy made by Instantiate, so it can unshare what must not be shared.
        internal virtual void Cloned() { }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new();
        Transform parentT;

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (ReferenceEquals(p, parentT)) return;
            for (var a = p; a is not null; a = a.parentT)
                if (a == this) throw new InvalidOperationException("A transform can't be parented to its own child.");
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                localRotation = p is null ? rot : Inv(p.rotation) * rot;
                localPosition = p is null ? pos : p.InverseTransformPoint(pos);
                localScale = p is null ? scale : Div(scale, p.lossyScale);
            }
            gameObject.Refresh();
        }

        // Finds a descendant by name path ("a/b/c").
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT is null ? value : Inv(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        public void SetPositionAndRotation(Vector3 p, Quaternion q)
        {
            position = p;
            rotation = q;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion q)
        {
            localPosition = p;
            localRotation = q;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT is null ? m : parentT.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var inv = Inv(localRotation);
                var m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Div(Vector3.one, localScale))
                    * Matrix4x4.TRS(inv * -localPosition, inv, Vector3.one);
                return parentT is null ? m : m * parentT.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            p = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT is null ? p : parentT.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT is not null) p = parentT.InverseTransformPoint(p);
            return Div(Inv(localRotation) * (p - localPosition), localScale);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void LookAt(Vector3 target)
        {
            var d = target - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation *= q;
            else rotation = q * rotation;
        }

        // Inverse of a unit rotation.
        internal static Quaternion Inv(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        // Component-wise division where a zero divisor gives zero (a flattened axis).
        static Vector3 Div(Vector3 a, Vector3 b) =>
            new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
    }
}
