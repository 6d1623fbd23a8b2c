// Stand-in for Il2CppInterop and the Il2CppSystem types that src/ uses. In the game these wrap
// native IL2CPP objects; here every object is a plain managed one with its own Pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;

        // The native pointer: unique per object, never copied by Instantiate.
        [NonSerialized] private readonly nint _pointer = (nint)Interlocked.Increment(ref _nextPointer);

        public nint Pointer => _pointer;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) => _items = items ?? Array.Empty<T>();

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new Il2CppSystem.Type(type);
    }

    public static class DelegateSupport
    {
        // Wraps a managed delegate in the delegate type the game's callbacks take.
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate, @delegate.GetType().GetMethod("Invoke")!);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<System.Type> _registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));

        // A component type from outside the host must be registered before it is added.
        internal static bool IsKnown(System.Type type)
            => type.Assembly == typeof(ClassInjector).Assembly || _registered.Contains(type);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class Type : Object
    {
        public Type(System.Type managed) => Managed = managed;

        public System.Type Managed { get; }
    }

    public delegate void Action<T>(T obj);
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }

    public class HashSet<T> : System.Collections.Generic.HashSet<T> { }
}
