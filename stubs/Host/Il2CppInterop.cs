// Stand-in for Il2CppInterop, which can't be had here: the object wrapper, struct arrays and the
// native method info that a detour reads. A table keyed by pointer stands in for IL2CPP memory,
// so every wrapper of one pointer reads and writes the same fields.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, (Type Type, Dictionary<string, object?> Fields)> Memory = [];
        private static long lastPointer = 0x10000;

        /// <summary>
        /// Wraps the object at <paramref name="pointer"/>, or with none allocates a new object of
        /// this class at a fresh pointer.
        /// </summary>
        protected Il2CppObjectBase(IntPtr pointer = default)
        {
            if (pointer == IntPtr.Zero)
            {
                lastPointer += 16;
                pointer = (IntPtr)lastPointer;
                Memory[pointer] = (GetType(), []);
            }
            Pointer = pointer;
        }

        public IntPtr Pointer { get; }

        public T? TryCast<T>() where T : Il2CppObjectBase =>
            typeof(T).IsAssignableFrom(Memory[Pointer].Type) ? (T)Activator.CreateInstance(typeof(T), Pointer)! : null;

        protected T Get<T>([CallerMemberName] string field = "") =>
            Memory[Pointer].Fields.TryGetValue(field, out object? value) ? (T)value! : default!;

        protected void Set<T>(T value, [CallerMemberName] string field = "") => Memory[Pointer].Fields[field] = value;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T>(T[] items) where T : unmanaged
    {
        public int Length => items.Length;

        public T this[int index] => items[index];

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>
    /// The fields of a native method's info that the version wrapper reads.
    /// </summary>
    public struct Il2CppMethodInfo
    {
        public IntPtr methodPointer;
        public byte parameters_count;
    }

    public static unsafe class UnityVersionHandler
    {
        public static INativeMethodInfoStruct Wrap(Il2CppMethodInfo* info) => new MethodInfoStruct(info);

        private sealed class MethodInfoStruct(Il2CppMethodInfo* info) : INativeMethodInfoStruct
        {
            public byte ParametersCount => info->parameters_count;

            public IntPtr MethodPointer => info->methodPointer;
        }
    }
}

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo
{
    public interface INativeMethodInfoStruct
    {
        byte ParametersCount { get; }

        IntPtr MethodPointer { get; }
    }
}
