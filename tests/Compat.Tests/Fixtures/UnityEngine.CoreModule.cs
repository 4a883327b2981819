// One source of a UnityEngine module: built with FULL it is the full reference library, without it the
// game's stripped copy.
using System;

#if FULL
[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(Uri))]
#endif

namespace UnityEngine
{
    public static class Mathf
    {
#if FULL
        public static readonly int Kept = 2;
        public static readonly int Added = 42;

        public static int Twice(int value) => value * 2;
#else
        public static readonly int Kept = 1;
#endif
    }

    public static class Time
    {
#if FULL
        public static readonly float Scale = 1f;
        public static readonly int Frames = 60;
#else
        public static readonly float Scale;

        // Both ways out of the try block branch to the return.
        static Time()
        {
            try { Scale = 1f; }
            catch (Exception) { }
        }
#endif
    }

#if FULL
    public class Component : IDisposable
    {
        public bool Disposed;

        public int Layer { get; set; }

        public event Action Changed;

        public void Raise() => Changed?.Invoke();

        void IDisposable.Dispose() => Disposed = true;

        public override string ToString() => "restored component";
    }

    public class Outer
    {
        public class Inner
        {
            public string Name => "inner";
        }
    }

    public class Pool<T> where T : IDisposable, new()
    {
        public T Make() => new T();
    }
#else
    public class Component
    {
    }
#endif
}
