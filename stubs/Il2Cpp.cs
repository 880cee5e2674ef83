// Stand-in for the Il2Cpp interop layer (UnhollowerBaseLib, UnhollowerRuntimeLib, Il2CppSystem):
// plain .NET behaviour. Cast/TryCast are casts, arrays and lists are .NET collections, Pointer is
// a stable number per object.
using System.Collections;
using System.Collections.Generic;
namespace UnhollowerBaseLib
{
    public class Il2CppObjectBase
    {
        private static long naechster = 0x1000;
        internal static nint NeuerZeiger() => (nint)System.Threading.Interlocked.Add(ref naechster, 16);
        private readonly nint zeiger = NeuerZeiger();
        /// <summary>
        /// Pointer comes from one counter that all objects share. The first object gets 0x1010 and
        /// each later one is 16 higher, so it is not a native address; in Unhollower it is the
        /// address of the wrapped IL2CPP object.
        /// </summary>
        public nint Pointer => zeiger;
        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IReadOnlyList<T>
    {
        protected readonly T[] feld;
        /// <summary>
        /// A null array becomes an empty one here, and the given array is kept without copying, so
        /// the caller's later writes show through. Unhollower's constructors that take a managed
        /// array allocate a new IL2CPP array and copy the elements into it.
        /// </summary>
        protected Il2CppArrayBase(T[] werte) { feld = werte ?? new T[0]; }
        public int Length => feld.Length;
        int IReadOnlyCollection<T>.Count => feld.Length;
        public T this[int i] { get => feld[i]; set => feld[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)feld).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => feld.GetEnumerator();
        /// <summary>
        /// Converting to T[] hands out the wrapper's own array, so writing to the result changes
        /// the wrapper; Unhollower copies the elements into a new managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.feld;
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long laenge) : base(new T[laenge]) { }
        public Il2CppReferenceArray(T[] werte) : base(werte) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] werte) => werte == null ? null : new Il2CppReferenceArray<T>(werte);
    }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long laenge) : base(new T[laenge]) { }
        public Il2CppStructArray(T[] werte) : base(werte) { }
        public static implicit operator Il2CppStructArray<T>(T[] werte) => werte == null ? null : new Il2CppStructArray<T>(werte);
    }
    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long laenge) : base(new string[laenge]) { }
        public Il2CppStringArray(string[] werte) : base(werte) { }
        public static implicit operator Il2CppStringArray(string[] werte) => werte == null ? null : new Il2CppStringArray(werte);
    }
}
namespace UnhollowerRuntimeLib
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}
namespace Il2CppSystem
{
    public class Object : UnhollowerBaseLib.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }
    public class Type : Object
    {
        public readonly System.Type Typ;
        public Type(System.Type typ) { Typ = typ; }
        public string Name => Typ.Name;
    }
}
namespace Il2CppSystem.Collections
{
    public class IEnumerator : Object, System.Collections.IEnumerator
    {
        private readonly System.Collections.IEnumerator quelle;
        public IEnumerator(System.Collections.IEnumerator quelle) { this.quelle = quelle; }
        public bool MoveNext() => quelle.MoveNext();
        public Object Current => quelle.Current as Object;
        object System.Collections.IEnumerator.Current => quelle.Current;
        public void Reset() => quelle.Reset();
    }
    public class IEnumerable : Object
    {
        private readonly System.Collections.IEnumerable quelle;
        public IEnumerable(System.Collections.IEnumerable quelle) { this.quelle = quelle; }
        public IEnumerator GetEnumerator() => new IEnumerator(quelle.GetEnumerator());
    }
    public class ICollection : IEnumerable
    {
        public ICollection(System.Collections.IEnumerable quelle) : base(quelle) { }
    }
    public class Hashtable : Object
    {
        private readonly Dictionary<Object, Object> werte = new Dictionary<Object, Object>();
        public Object this[Object schluessel] { get => werte.TryGetValue(schluessel, out var w) ? w : null; set => werte[schluessel] = value; }
        public ICollection Keys => new ICollection(new List<Object>(werte.Keys));
        public int Count => werte.Count;
    }
}
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        private readonly nint zeiger = UnhollowerBaseLib.Il2CppObjectBase.NeuerZeiger();
        public nint Pointer => zeiger;
    }
    public class Dictionary<K, V> : Object, IDictionary<K, V>, IReadOnlyDictionary<K, V>
    {
        private readonly System.Collections.Generic.Dictionary<K, V> d = new System.Collections.Generic.Dictionary<K, V>();
        public V this[K key] { get => d[key]; set => d[key] = value; }
        public System.Collections.Generic.Dictionary<K, V>.KeyCollection Keys => d.Keys;
        public System.Collections.Generic.Dictionary<K, V>.ValueCollection Values => d.Values;
        ICollection<K> IDictionary<K, V>.Keys => d.Keys;
        ICollection<V> IDictionary<K, V>.Values => d.Values;
        IEnumerable<K> IReadOnlyDictionary<K, V>.Keys => d.Keys;
        IEnumerable<V> IReadOnlyDictionary<K, V>.Values => d.Values;
        public int Count => d.Count;
        public bool IsReadOnly => false;
        public void Add(K key, V value) => d.Add(key, value);
        public void Add(KeyValuePair<K, V> item) => d.Add(item.Key, item.Value);
        public void Clear() => d.Clear();
        public bool Contains(KeyValuePair<K, V> item) => ((ICollection<KeyValuePair<K, V>>)d).Contains(item);
        public bool ContainsKey(K key) => d.ContainsKey(key);
        public void CopyTo(KeyValuePair<K, V>[] array, int index) => ((ICollection<KeyValuePair<K, V>>)d).CopyTo(array, index);
        public System.Collections.Generic.Dictionary<K, V>.Enumerator GetEnumerator() => d.GetEnumerator();
        IEnumerator<KeyValuePair<K, V>> IEnumerable<KeyValuePair<K, V>>.GetEnumerator() => d.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => d.GetEnumerator();
        public bool Remove(K key) => d.Remove(key);
        public bool Remove(KeyValuePair<K, V> item) => ((ICollection<KeyValuePair<K, V>>)d).Remove(item);
        public bool TryGetValue(K key, out V value) => d.TryGetValue(key, out value);
    }
}
namespace Il2CppSystem.IO
{
    public class MemoryStream : System.IO.MemoryStream
    {
        public MemoryStream() { }
        public MemoryStream(byte[] daten) : base(daten) { }
    }
    public class BinaryWriter : System.IO.BinaryWriter
    {
        public BinaryWriter(System.IO.Stream ziel) : base(ziel) { }
    }
    public class BinaryReader : System.IO.BinaryReader
    {
        public BinaryReader(System.IO.Stream quelle) : base(quelle) { }
    }
}
