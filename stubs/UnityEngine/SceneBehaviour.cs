// Stands in for the Unity engine: Behaviour and MonoBehaviour with the script lifecycle called by reflection.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, live, started;

        public bool enabled
        {
            get => on;
            set { if (on != value) { on = value; Refresh(); } }
        }

        // Awake once the object is first active; OnEnable/OnDisable when the enabled-and-active state flips.
        internal void Refresh()
        {
            if (destroyed) return;
            bool act = gameObject.activeInHierarchy;
            if (act && !awoken)
            {
                awoken = true;
                Send("Awake");
                if (destroyed) return;
                act = gameObject.activeInHierarchy;
            }
            bool want = act && on;
            if (want == live) return;
            live = want;
            Send(want ? "OnEnable" : "OnDisable");
        }

        // The part of destruction that runs script code: OnDisable, then OnDestroy.
        internal void Teardown()
        {
            if (live) { live = false; Send("OnDisable"); }
            if (awoken) { awoken = false; Send("OnDestroy"); }
        }

        internal void ResetLife() => awoken = live = started = false;

        internal virtual void Send(string method, object arg = null) { }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> methods = new();
        static readonly ConcurrentDictionary<Type, int> orders = new();

        // Execution order from [DefaultExecutionOrder], 0 when absent.
        internal int Order => orders.GetOrAdd(GetType(), t => t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0);

        // Finds a message method declared on the script's own classes (any visibility), as the engine does.
        static MethodInfo Find(Type type, string name, int arity) => methods.GetOrAdd((type, name, arity), k =>
        {
            for (var t = k.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arity && !m.IsGenericMethodDefinition);
                if (m != null) return m;
            }
            return null;
        });

        // Calls a message method; an exception is logged so one failing script doesn't stop the loop.
        internal override void Send(string method, object arg = null)
        {
            var m = Find(GetType(), method, arg == null ? 0 : 1);
            if (m == null) return;
            try
            {
                if (m.Invoke(this, arg == null ? null : new[] { arg }) is Task task)
                    task.ContinueWith(t => Debug.LogException(t.Exception.InnerException),
                        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}
