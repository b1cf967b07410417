// Stand-in for Il2CppInterop's array wrappers (native IL2CPP arrays seen from managed code).
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        /// <summary>
        /// Here the elements live in a managed array; in Il2CppInterop they live in the native
        /// IL2CPP array the wrapper points to.
        /// </summary>
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items)
        {
            _items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array == null ? null : (T[])array._items.Clone();
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }

        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }

        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
    }
}
