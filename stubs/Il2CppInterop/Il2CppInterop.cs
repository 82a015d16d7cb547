// Stand-in for Il2CppInterop's runtime: the base of every game and Unity object (its own native
// pointer, TryCast) and Il2CppStructArray. Only the members that the mod and its host call.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer; // each new object takes the next pointer

        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref lastPointer));

        // The object as T, or null when it is not one.
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] items;

        public Il2CppStructArray(T[] items)
        {
            this.items = items;
        }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public static implicit operator Il2CppStructArray<T>(T[] items)
        {
            return new Il2CppStructArray<T>(items);
        }
    }
}
