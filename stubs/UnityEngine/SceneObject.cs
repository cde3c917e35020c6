// Stands in for the Unity engine: the base Object (identity, destroy, instantiate, find) and its small attributes/enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int nextId;
        static readonly List<(Object o, float at)> pending = new();
        int id = ++nextId;
        string objName = "";
        internal bool destroyed;

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        // A destroyed object compares equal to null, as the engine does.
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (b is null) return !Alive(a);
            if (a is null) return !Alive(b);
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is null ? destroyed : ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        /// <summary>Queues the object for destruction at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object o, float t = 0f)
        {
            if (Alive(o)) pending.Add((o, Time.time + Mathf.Max(0f, t)));
        }

        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            switch (o)
            {
                case GameObject g: g.DestroyTree(); break;
                case Transform: Debug.LogError("Can't destroy a Transform; destroy its GameObject instead."); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: o.destroyed = true; break;
            }
        }

        // Runs the destroys that are due; called by the frame loop at the end of a frame.
        internal static void FlushDestroy()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].at > Time.time) continue;
                var o = pending[i].o;
                pending.RemoveAt(i--);
                DestroyImmediate(o);
            }
        }

        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Clones an object; a GameObject (or a component's GameObject) is cloned with its whole tree.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            switch (original)
            {
                case GameObject g: return (T)(Object)GameObject.CloneTree(g, parent);
                case Component c: return (T)(Object)GameObject.CloneTree(c.gameObject, parent).GetComponents<Component>()[c.gameObject.IndexOf(c)];
                default:
                    var copy = original.Copy<T>();
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        // A member-wise copy with a fresh identity.
        internal T Copy<T>() where T : Object
        {
            var o = (T)MemberwiseClone();
            o.id = ++nextId;
            o.destroyed = false;
            return o;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = GameObject.All.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.GetComponents<Component>()).OfType<T>();
            return sort == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.id).ToArray() : found.ToArray();
        }
    }
}
