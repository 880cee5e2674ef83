// Stand-in for the Il2Cpp interop layer (UnhollowerBaseLib, UnhollowerRuntimeLib, Il2CppSystem):
// plain .NET behaviour. Cast/TryCast are casts, arrays and lists are .NET collections, Pointer is
// a stable number per object.
using System.Collections.Generic;
namespace UnhollowerBaseLib
{
    public class Il2CppObjectBase
    {
        private static long naechster = 0x1000;
        private readonly nint zeiger = (nint)System.Threading.Interlocked.Add(ref naechster, 16);
        public nint Pointer => zeiger;
        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
    public class Il2CppArrayBase<T> : List<T> { }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> { }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> { }
    public class Il2CppStringArray : Il2CppArrayBase<string> { }
}
namespace UnhollowerRuntimeLib { public static class Il2CppType { } }
namespace Il2CppSystem
{
    public class Object : UnhollowerBaseLib.Il2CppObjectBase { }
}
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
    public class Dictionary<K, V> : System.Collections.Generic.Dictionary<K, V> { }
}
namespace Il2CppSystem.IO
{
    public class MemoryStream { }
    public class BinaryWriter { }
    public class BinaryReader { }
}
