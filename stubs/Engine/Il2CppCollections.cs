// Stand-in for Il2CppInterop's arrays and the Il2CppSystem collections: thin wrappers over .NET
// arrays, lists, dictionaries and sets, with the members the plug-in and the game stand-in use.
using System;
using SC = System.Collections;
using SG = System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, SG.IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public T[] ToArray() => (T[])Items.Clone();
        public SG.IEnumerator<T> GetEnumerator() => ((SG.IEnumerable<T>)Items).GetEnumerator();
        SC.IEnumerator SC.IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>An Il2Cpp array of objects.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    /// <summary>An Il2Cpp array of structs.</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>The Il2Cpp non-generic enumerator; the collections' enumerators implement it.</summary>
    public interface IEnumerator
    {
        bool MoveNext();
        Object Current { get; }
        void Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Enumerator of the collections below: an Il2Cpp object, so it can be TryCast.</summary>
    public class Enumerator<T> : Object, Il2CppSystem.Collections.IEnumerator
    {
        private readonly SG.IEnumerable<T> _src;
        private SG.IEnumerator<T> _it;
        public Enumerator(SG.IEnumerable<T> src) { _src = src; _it = src.GetEnumerator(); }
        public T Current => _it.Current;
        public bool MoveNext() => _it.MoveNext();
        public void Reset() => _it = _src.GetEnumerator();
        /// <summary>
        /// Items that are not an Il2CppSystem.Object, such as numbers, structs or key-value pairs,
        /// come out as null here, where the Il2Cpp runtime hands them out boxed.
        /// </summary>
        Object Il2CppSystem.Collections.IEnumerator.Current => Current as Object;
    }

    public class List<T> : Object, SG.IEnumerable<T>
    {
        private readonly SG.List<T> _l;
        public List() { _l = new SG.List<T>(); }
        public List(SG.IEnumerable<T> items) { _l = new SG.List<T>(items); }
        public int Count => _l.Count;
        public T this[int i] { get => _l[i]; set => _l[i] = value; }
        public void Add(T item) => _l.Add(item);
        public void Insert(int i, T item) => _l.Insert(i, item);
        public bool Remove(T item) => _l.Remove(item);
        public void RemoveAt(int i) => _l.RemoveAt(i);
        public void Clear() => _l.Clear();
        public bool Contains(T item) => _l.Contains(item);
        public int IndexOf(T item) => _l.IndexOf(item);
        public T[] ToArray() => _l.ToArray();
        public Enumerator<T> GetEnumerator() => new Enumerator<T>(_l);
        SG.IEnumerator<T> SG.IEnumerable<T>.GetEnumerator() => _l.GetEnumerator();
        SC.IEnumerator SC.IEnumerable.GetEnumerator() => _l.GetEnumerator();
    }

    public class HashSet<T> : Object, SG.IEnumerable<T>
    {
        private readonly SG.HashSet<T> _s = new();
        public int Count => _s.Count;
        public bool Add(T item) => _s.Add(item);
        public bool Remove(T item) => _s.Remove(item);
        public bool Contains(T item) => _s.Contains(item);
        public void Clear() => _s.Clear();
        public Enumerator<T> GetEnumerator() => new Enumerator<T>(_s);
        SG.IEnumerator<T> SG.IEnumerable<T>.GetEnumerator() => _s.GetEnumerator();
        SC.IEnumerator SC.IEnumerable.GetEnumerator() => _s.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, SG.IEnumerable<SG.KeyValuePair<TKey, TValue>>
    {
        private readonly SG.Dictionary<TKey, TValue> _d = new();
        public int Count => _d.Count;
        public TValue this[TKey key] { get => _d[key]; set => _d[key] = value; }
        /// <summary>
        /// Keys and Values give the .NET collections; the interop dictionary returns its own Il2Cpp
        /// KeyCollection and ValueCollection objects.
        /// </summary>
        public SG.Dictionary<TKey, TValue>.KeyCollection Keys => _d.Keys;
        public SG.Dictionary<TKey, TValue>.ValueCollection Values => _d.Values;
        public void Add(TKey key, TValue value) => _d.Add(key, value);
        public bool Remove(TKey key) => _d.Remove(key);
        public bool ContainsKey(TKey key) => _d.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _d.TryGetValue(key, out value);
        public void Clear() => _d.Clear();
        public Enumerator<SG.KeyValuePair<TKey, TValue>> GetEnumerator() => new(_d);
        SG.IEnumerator<SG.KeyValuePair<TKey, TValue>> SG.IEnumerable<SG.KeyValuePair<TKey, TValue>>.GetEnumerator() => _d.GetEnumerator();
        SC.IEnumerator SC.IEnumerable.GetEnumerator() => _d.GetEnumerator();
    }
}
