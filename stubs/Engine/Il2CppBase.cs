// Stand-in for Il2CppInterop's object base and Il2CppSystem.Object/Type: managed objects stand for
// native ones, so Cast/TryCast are plain .NET casts and Pointer is a stable per-object handle.
using System;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        private static readonly ConditionalWeakTable<object, object> Handles = new();

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { }

        /// <summary>A stable, unique, non-zero handle for this object, as the native pointer would be.</summary>
        public IntPtr Pointer => (IntPtr)(long)Handles.GetValue(this, _ => System.Threading.Interlocked.Add(ref _next, 16));

        public T Cast<T>() where T : class
            => this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        // A boxed value (number, bool, string) when this object stands for one.
        private readonly object _boxed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        private Object(object boxed) { _boxed = boxed; }

        public Type GetIl2CppType() => new Type(_boxed?.GetType() ?? GetType());
        public override string ToString() => _boxed != null ? System.Convert.ToString(_boxed, System.Globalization.CultureInfo.InvariantCulture) : base.ToString();

        public static implicit operator Object(string v) => v == null ? null : new Object(v);
        public static implicit operator Object(bool v) => new Object(v);
        public static implicit operator Object(int v) => new Object(v);
        public static implicit operator Object(float v) => new Object(v);
    }

    /// <summary>An Il2Cpp type handle: wraps the managed type it stands for.</summary>
    public class Type : Object
    {
        public readonly System.Type SystemType;
        public Type(System.Type t) { SystemType = t; }
        public string Name => SystemType.Name;
        public string FullName => SystemType.FullName;
        public override string ToString() => SystemType.FullName;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        public static Il2CppSystem.Type From(System.Type t) => new Il2CppSystem.Type(t);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Records the managed types registered with the Il2Cpp runtime; nothing else is needed here.</summary>
    public static class ClassInjector
    {
        public static readonly System.Collections.Generic.HashSet<System.Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
