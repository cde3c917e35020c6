// Stands in for the Unity engine's Unity.Collections (NativeArray) and Unity.Profiling (ProfilerRecorder).
using System;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }

    /// <summary>A managed array behind the native-array surface the callers use.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        public NativeArray(T[] array, Allocator allocator) => items = (T[])array.Clone();

        public ReadOnly AsReadOnly() => new ReadOnly(items);
        public void Dispose() => items = null;

        public readonly struct ReadOnly
        {
            readonly T[] items;
            internal ReadOnly(T[] items) => this.items = items;
            public ReadOnlySpan<T> AsReadOnlySpan() => items;
        }
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        public readonly string Name;
        ProfilerCategory(string name) => Name = name;
        public static ProfilerCategory Render => new("Render");
    }

    /// <summary>
    /// Nothing is drawn here, so a render counter is valid but always reads 0.
    /// </summary>
    public struct ProfilerRecorder : IDisposable
    {
        public bool Valid { get; private set; }
        public long LastValue => 0;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName) =>
            new() { Valid = true };

        public void Dispose() => Valid = false;
    }
}
