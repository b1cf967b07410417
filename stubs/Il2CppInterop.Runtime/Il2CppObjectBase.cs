// Stand-in for Il2CppInterop's Il2CppObjectBase: the managed wrapper of a native IL2CPP object.
// Here every wrapper is the object itself; Pointer is a unique fake native address, and a
// registry maps it back to the object (used by the runtime calls in IL2CPP).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Registry = new();
        private static long _nextPointer = 0x10000;
        private static int _purgeAt = 4096;

        protected Il2CppObjectBase()
        {
            Pointer = (IntPtr)Interlocked.Add(ref _nextPointer, 0x20);
            lock (Registry)
            {
                Registry[Pointer] = new WeakReference<Il2CppObjectBase>(this);
                if (Registry.Count < _purgeAt) return;
                // Entries of collected objects are dropped now and then, so the registry stays small.
                foreach (var entry in Registry)
                    if (!entry.Value.TryGetTarget(out _)) Registry.Remove(entry.Key);
                _purgeAt = Registry.Count * 2 + 4096;
            }
        }

        public IntPtr Pointer { get; }

        /// <summary>The live object whose Pointer is <paramref name="pointer" />, or null.</summary>
        public static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (Registry)
            {
                return Registry.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var target)
                    ? target : null;
            }
        }

        public T Cast<T>() where T : Il2CppObjectBase
        {
            return TryCast<T>() ?? throw new InvalidCastException(
                $"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}
