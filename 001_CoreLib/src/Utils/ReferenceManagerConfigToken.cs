using System;

namespace Utils
{
    /// <summary>Array helpers.</summary>
    public static class ReferenceManagerConfigToken
    {
        /// <summary>A new array: the items of the array and then the item.</summary>
        public static T[] OrderStub<T>(T[] array, T item)
        {
            T[] result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }
    }
}
