// Stand-in for UnityEngine's platform services: Debug, Application, PlayerPrefs, SystemInfo, Caching (Unity engine, not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Log] " + (message ?? "Null"));
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + (message ?? "Null"));
        public static void LogError(object message) => Console.WriteLine("[Error] " + (message ?? "Null"));
    }

    public static class Application
    {
        public static List<string> OpenedURLs { get; } = new List<string>();
        public static bool isEditor { get; set; }
        public static bool isPlaying => true;
        public static string productName => "Sling";
        public static string version => "1.0.0";
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PersistentData");

        /// <summary>
        /// Only records and logs the URL; Unity's OpenURL opens it with the system.
        /// </summary>
        public static void OpenURL(string url)
        {
            OpenedURLs.Add(url);
            Debug.Log("OpenURL " + url);
        }
    }

    // Values live in memory and in PlayerPrefs.json under Application.persistentDataPath (written on Save).
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null || loadedFrom != Application.persistentDataPath)
                {
                    loadedFrom = Application.persistentDataPath;
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        internal static void Forget() => values = null;

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable and hashed from the machine name here, while Unity's is read-only and comes
        /// from the device.
        /// </summary>
        public static string deviceUniqueIdentifier { get; set; } =
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }

    public static class Caching
    {
        /// <summary>
        /// Always true and clears nothing, unlike Unity, which deletes the bundle's cached
        /// versions.
        /// </summary>
        public static bool ClearAllCachedVersions(string assetBundleName) => true;
    }
}
