/*
 * Overloads that copy a string-keyed dictionary into a JSON object with the same keys. They differ
 * only in how each value becomes JSON: strings and JSON nodes are added as they are,
 * JSONBasedClass values go through ToJSON, and lists go through ConvertIntoJSONArray. The compiler
 * picks the overload from the value type, so a Dictionary<string, ShopCategory> uses the
 * JSONBasedClass version.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;

namespace AlreNor.Tools.Extensions
{
    public static class DictionnaryExtensions
    {
        public static JSONObject ConvertToJSON(this Dictionary<string, string> dictionary)
        {
            JSONObject json = new JSONObject();
            foreach (KeyValuePair<string, string> pair in dictionary)
            {
                json.Add(pair.Key, pair.Value);
            }
            return json;
        }

        public static JSONObject ConvertToJSON(this Dictionary<string, JSONObject> dictionary)
        {
            JSONObject json = new JSONObject();
            foreach (KeyValuePair<string, JSONObject> pair in dictionary)
            {
                json.Add(pair.Key, pair.Value);
            }
            return json;
        }

        public static JSONObject ConvertToJSON<T>(this Dictionary<string, T> dictionary) where T : JSONBasedClass
        {
            JSONObject json = new JSONObject();
            foreach (KeyValuePair<string, T> pair in dictionary)
            {
                // A null value throws here, since ToJSON is called on it.
                json.Add(pair.Key, pair.Value.ToJSON());
            }
            return json;
        }

        public static JSONObject ConvertToJSON<T>(this Dictionary<string, List<T>> dictionary) where T : JSONBasedClass
        {
            JSONObject json = new JSONObject();
            foreach (KeyValuePair<string, List<T>> pair in dictionary)
            {
                json.Add(pair.Key, pair.Value.ConvertIntoJSONArray());
            }
            return json;
        }
    }
}
