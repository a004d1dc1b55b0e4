// Stand-in for the IL2CPP interop layer (Il2CppSystem, Il2CppInterop.Runtime): here the game's objects are plain
// managed objects, so a cast is a managed cast and an object's pointer is a number handed out once per object.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppSystem
{
    public class Object
    {
        private static long _lastPointer;

        public IntPtr Pointer { get; internal set; } = NewPointer();

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref _lastPointer);

        public T TryCast<T>() where T : Object => this as T;

        public Type GetIl2CppType() => GetType();
    }

    public sealed class Action<T1, T2>
    {
        private readonly System.Action<T1, T2> _call;

        private Action(System.Action<T1, T2> call) => _call = call;

        public static implicit operator Action<T1, T2>(System.Action<T1, T2> call) => new(call);

        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) => new(a?._call + b?._call);

        public void Invoke(T1 arg1, T2 arg2) => _call?.Invoke(arg1, arg2);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member off the IL2CPP side; there is none here.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        /// <summary>A managed type must be registered before the engine can make it.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
