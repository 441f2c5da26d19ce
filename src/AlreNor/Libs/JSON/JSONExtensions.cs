using System.Collections.Generic;

namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// Conversions between JSON nodes and JSONBasedClass objects.
    /// </summary>
    public static class JSONExtensions
    {
        #region JSON -> objects

        /// <summary>
        /// Each element as a T: elements that already are T are kept, others are converted
        /// and replace the plain element in the array (so the array then holds the objects).
        /// </summary>
        public static List<T> ConvertIntoList<T>(this JSONArray array) where T : JSONBasedClass, new()
        {
            var list = new List<T>();
            for (var i = 0; i < array.Count; i++)
            {
                var item = array[i] as T ?? array[i].AsObject.ConvertInto<T>();
                if (!(item is null)) array[i] = item;
                list.Add(item);
            }
            return list;
        }

        /// <summary>The objects the array holds (plain elements are converted as by ConvertIntoList).</summary>
        public static List<T> SetIntoList<T>(this JSONArray array) where T : JSONBasedClass, new()
        {
            return array.ConvertIntoList<T>();
        }

        /// <summary>New T initialised from the object (null for null).</summary>
        public static T ConvertInto<T>(this JSONObject obj) where T : JSONBasedClass, new()
        {
            if (obj is null) return null;
            var item = new T();
            item.Init(obj);
            return item;
        }

        public static Dictionary<string, T> ConvertIntoDictionary<T>(this JSONObject obj) where T : JSONBasedClass, new()
        {
            var dictionary = new Dictionary<string, T>();
            foreach (var pair in obj)
            {
                dictionary[pair.Key] = pair.Value as T ?? pair.Value.AsObject.ConvertInto<T>();
            }
            return dictionary;
        }

        public static Dictionary<string, List<T>> ConvertIntoListedDictionary<T>(this JSONObject obj) where T : JSONBasedClass, new()
        {
            var dictionary = new Dictionary<string, List<T>>();
            foreach (var pair in obj)
            {
                dictionary[pair.Key] = pair.Value.AsArray?.ConvertIntoList<T>();
            }
            return dictionary;
        }
        #endregion

        #region objects -> JSON

        /// <summary>JSONArray of each item's ToJSON().</summary>
        public static JSONArray ConvertIntoJSONArray<T>(this List<T> list) where T : JSONBasedClass
        {
            if (list == null) return null;
            var array = new JSONArray();
            list.ForEach(item => array.Add(item?.ToJSON()));
            return array;
        }

        /// <summary>JSONArray holding the objects themselves (they serialise through ToJSON()); null for a null list.</summary>
        public static JSONArray SetIntoJSONArray<T>(List<T> list) where T : JSONBasedClass
        {
            if (list == null) return null;
            var array = new JSONArray();
            list.ForEach(item => array.Add(item));
            return array;
        }
        #endregion
    }
}
