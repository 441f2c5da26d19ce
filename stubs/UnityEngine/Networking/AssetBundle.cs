// Stand-in for UnityEngine.AssetBundle (Unity engine, not available here).
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Keeps the bundle's bytes; assets come back as blank instances named after their file.
    public class AssetBundle : Object
    {
        internal readonly byte[] bytes;

        internal AssetBundle(byte[] bytes, string name)
        {
            this.bytes = bytes;
            this.name = name;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            T asset;
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
                asset = (T)typeof(ScriptableObject).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .First(m => m.Name == "CreateInstance" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                    .MakeGenericMethod(typeof(T)).Invoke(null, null);
            else
                asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(name);
            return asset;
        }

        // Nothing is held beyond the bytes, so unloading frees nothing.
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
