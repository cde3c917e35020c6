// Replaces the room client library's state schema (Colyseus.Schema): plain classes filled from the JSON state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Colyseus.Schema
{
    // Marks a state field; the JSON state carries it under the field's name.
    [AttributeUsage(AttributeTargets.Field)]
    public class TypeAttribute : Attribute
    {
        public TypeAttribute(int index, string type, Type childType = null, string childPrimitive = null) { }
    }

    // Anything filled from the wire: schemas, maps, arrays.
    internal interface IWire
    {
        void Apply(JToken token);
    }

    internal static class Wire
    {
        // New value of a slot of this type, given its current value and the token sent (null: not sent).
        internal static object Read(Type type, object current, JToken token)
        {
            bool none = token == null || token.Type == JTokenType.Null;
            if (!typeof(IWire).IsAssignableFrom(type))
                return none ? (type.IsValueType ? Activator.CreateInstance(type) : null) : token.ToObject(type);
            if (none && typeof(Schema).IsAssignableFrom(type)) return null;
            // Containers and schemas are updated in place, so held references stay live.
            var node = (IWire)(current ?? Activator.CreateInstance(type));
            node.Apply(none ? null : token);
            return node;
        }
    }

    // Base of the state classes: fields marked [Type] are set from the JSON object of the same names.
    public class Schema : IWire
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        void IWire.Apply(JToken token)
        {
            if (token is not JObject obj) return;
            var list = fields.GetOrAdd(GetType(), t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => f.IsDefined(typeof(TypeAttribute), true)).ToArray());
            foreach (var f in list)
            {
                // Fields the frame leaves out keep their value.
                if (obj.TryGetValue(f.Name, out var t)) f.SetValue(this, Wire.Read(f.FieldType, f.GetValue(this), t));
            }
        }
    }

    // String-keyed map of primitives or schemas, in insertion order.
    public class MapSchema<T> : IWire
    {
        readonly OrderedDictionary<string, T> items = new OrderedDictionary<string, T>();

        public void Add(string key, T value) => items.Add(key, value);

        public bool TryGetValue(string key, out T value) => items.TryGetValue(key, out value);

        public void ForEach(Action<string, T> action)
        {
            foreach (var kv in items.ToList()) action(kv.Key, kv.Value);
        }

        void IWire.Apply(JToken token)
        {
            var obj = token as JObject ?? new JObject();
            foreach (var key in items.Keys.Where(k => !obj.ContainsKey(k)).ToList()) items.Remove(key);
            foreach (var p in obj.Properties())
            {
                items.TryGetValue(p.Name, out var cur);
                items[p.Name] = (T)Wire.Read(typeof(T), cur, p.Value);
            }
        }
    }

    // Ordered list of primitives or schemas.
    public class ArraySchema<T> : IWire
    {
        readonly List<T> items = new List<T>();

        public int Count => items.Count;

        public T this[int index] => items[index];

        public void ForEach(Action<int, T> action)
        {
            var copy = items.ToList();
            for (int i = 0; i < copy.Count; i++) action(i, copy[i]);
        }

        void IWire.Apply(JToken token)
        {
            var arr = token as JArray ?? new JArray();
            if (items.Count > arr.Count) items.RemoveRange(arr.Count, items.Count - arr.Count);
            for (int i = 0; i < arr.Count; i++)
            {
                var v = (T)Wire.Read(typeof(T), i < items.Count ? items[i] : default, arr[i]);
                if (i < items.Count) items[i] = v;
                else items.Add(v);
            }
        }
    }
}
