using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlreNor.Tools.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Returns a new array with the item appended; the array itself is left as it was.
        /// </summary>
        public static T[] Add<T>(this T[] array, T item)
        {
            T[] result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }

        public static T Last<T>(this T[] array)
        {
            return array[array.Length - 1];
        }

        public static T First<T>(this List<T> list)
        {
            return list[0];
        }

        /// <summary>
        /// True once the engine has destroyed the object (it then compares equal to null).
        /// </summary>
        public static bool IsDestroyed(this GameObject gameObject)
        {
            return gameObject == null && !ReferenceEquals(gameObject, null);
        }
    }
}
