using System;
using System.Collections.Generic;
using System.Threading;
using AlreNor.Libs.JSON;
using AlreNor.Services.GamingCloud;
using AlreNor.Tools.Extensions;
using AlreNor.Tools.Unity;

namespace AlreNor.Services.DevTools.Cache
{
    public static class DataCache
    {
        #region Constants

        private static readonly Thread MainThread = Thread.CurrentThread;
        
        /// <summary>
        /// If the app is opened for the first time,
        /// This date is the default date for caches.
        /// (starting time of milliseconds timestamp)
        /// </summary>
        private static readonly DateTime JAN1_ST1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        
        /// <summary>
        /// The key to link to keys of all cached objects.
        /// </summary>
        private const string KEY_FOR_KEYS = "key_for_keys";
        #endregion

        #region Variables
        
        public static bool IsInitiliazed = false;
        
        /// <summary>
        /// List of key to clean on logout.
        /// </summary>
        private static JSONArray _keysToRemove;

        /// <summary>
        /// Dictionary of all cached objects.
        /// </summary>
        private static Dictionary<string, CachedData> _cacheData = new Dictionary<string, CachedData>();
        
        #endregion

        #region Private Methods

        private static void Initialize()
        {
            
            if (_keysToRemove != null) return;
            _keysToRemove = new JSONArray();

            var storedKeys = GetData(KEY_FOR_KEYS);
            if (!string.IsNullOrEmpty(storedKeys))
            {
                var json = JSON.Parse(storedKeys);
                if (json != null)
                {
                    _keysToRemove = json.AsArray;
                }
            }
            IsInitiliazed = true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Cache a JSON Node.
        /// </summary>
        /// <param name="key">Key to access the JSON Node.</param>
        /// <param name="value">JSON Node to store.</param>
        /// <param name="time">Time of cached object.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheValue(string key, JSONNode value, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            var json = new JSONObject {{"value", value}};
            CacheJSONObject(key, json, time, timeUnit, keepOnLogout, environment);
        }

        /// <summary>
        /// Retrieve a JSONNode stored.
        /// </summary>
        /// <param name="key">Key to access the JSON Node.</param>
        /// <param name="defaultValue">Value to return if the value is undefined.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        /// <returns>JSONNode stored.</returns>
        public static JSONNode GetValue(string key, JSONNode defaultValue = null, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            var json = GetJSONObject(key, forceReset, environment);
            return json != null ? json["value"] : defaultValue;
        }

        /// <summary>
        /// Cache a Dictionary.
        /// </summary>
        /// <param name="key">Key to access the Dictionary.</param>
        /// <param name="dictionary">Dictionary to store.</param>
        /// <param name="time">Time of cached object.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheDictionary<T>(string key, Dictionary<string, T> dictionary, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass
        {
            CacheJSONObject(key, DictionnaryExtensions.ConvertToJSON(dictionary), time, timeUnit, keepOnLogout, environment);
        }

        /// <summary>
        /// Retrieve a Dictionary stored.
        /// </summary>
        /// <param name="key">Key to access the Dictionary.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        /// <returns>Dictionary stored.</returns>
        public static Dictionary<string, T> GetDictionary<T>(string key, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            var json = GetJSONObject(key, forceReset, environment);
            return json == null ? null : json.ConvertIntoDictionary<T>();
        }

        /// <summary>
        /// Cache a Listed Dictionary.
        /// </summary>
        /// <param name="key">Key to access the Dictionary.</param>
        /// <param name="dictionary">Listed Dictionary to store.</param>
        /// <param name="time">Time of cached object.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheListedDictionary<T>(string key, Dictionary<string, List<T>> dictionary, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass
        {
            CacheJSONObject(key, DictionnaryExtensions.ConvertToJSON(dictionary), time, timeUnit, keepOnLogout, environment);
        }

        /// <summary>
        /// Retrieve a Listed Dictionary stored.
        /// </summary>
        /// <param name="key">Key to access the Listed Dictionary.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        /// <returns>Listed Dictionary stored.</returns>
        public static Dictionary<string, List<T>> GetListedDictionary<T>(string key, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            var json = GetJSONObject(key, forceReset, environment);
            return json == null ? null : json.ConvertIntoListedDictionary<T>();
        }

        /// <summary>
        /// Cache an object.
        /// </summary>
        /// <param name="key">Key to access the object.</param>
        /// <param name="obj">Object to store.</param>
        /// <param name="time">Time of cached object.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheOne<T>(string key, T obj, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            var list = new List<T> {obj};
            CacheList(key, list, time, timeUnit, keepOnLogout, environment);
        }
        
        /// <summary>
        /// Retrieve an object stored.
        /// </summary>
        /// <param name="key">Key to access the object.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        public static T GetOne<T>(string key, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            return GetOne<T>(key, out _, forceReset, environment);
        }
        
        /// <summary>
        /// Retrieve cached data when in cache.
        /// </summary>
        /// <param name="key">Key to check.</param>
        /// <param name="cachedData">Cached data if exist, it is always set.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        /// <returns>null if nothing is stored.</returns>
        public static T GetOne<T>(string key, out CachedData cachedData, 
            bool forceReset = false,
            WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            GetList<T>(key, out cachedData, forceReset, environment);
            return (cachedData != null && cachedData.IsValid()) ? cachedData.Extract<T>() : null;
        }

        /// <summary>
        /// Cache a list.
        /// </summary>
        /// <param name="key">Key to access the list.</param>
        /// <param name="list">List to store.</param>
        /// <param name="time">Time of cached list.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheList<T>(string key, List<T> list, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass
        {
            CheckIfInitialized();

            var jsonArray = JSONExtensions.SetIntoJSONArray(list);
            if (jsonArray == null)
            {
                RemoveOne(key, environment);
                return;
            }
            
            CacheJSONArray(key, jsonArray, time, timeUnit, keepOnLogout, environment);
        }
        
        /// <summary>
        /// Retrieve a list stored.
        /// </summary>
        /// <param name="key">Key to access the list.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        /// <returns>List stored.</returns>
        public static List<T> GetList<T>(string key, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            return GetList<T>(key, out _, forceReset, environment);
        }

        /// <summary>
        /// Retrieve cached data when in cache.
        /// </summary>
        /// <param name="key">Key to get.</param>
        /// <param name="cachedData">Cached data if exist, it is always set.</param>
        /// <param name="forceReset">reset the cache value.</param>
        /// <returns>Cached Data if it is in the cache, null otherwise.</returns>
        public static List<T> GetList<T>(string key, out CachedData cachedData, 
            bool forceReset = false,
            WorkspaceSettings.ENVIRONMENT? environment = null) where T : JSONBasedClass, new()
        {
            GetJSONArray(key, out cachedData, forceReset, environment);
            return (cachedData != null && cachedData.IsValid()) ? cachedData.ConvertToList<T>() : null;
        }

        /// <summary>
        /// Cache a JSON Object.
        /// </summary>
        /// <param name="key">Key to access the JSON Object.</param>
        /// <param name="jsonObj">JSON Object to store.</param>
        /// <param name="time">Time of cached JSON Object.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheJSONObject(string key, JSONObject jsonObj, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            var jsonArray = new JSONArray {jsonObj};
            CacheJSONArray(key, jsonArray, time, timeUnit, keepOnLogout, environment);
        }
        
        /// <summary>
        /// Retrieve a JSON Object stored.
        /// </summary>
        ///  <param name="key">Key to access the JSON Object.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        /// <returns>JSON Object stored.</returns>
        public static JSONObject GetJSONObject(string key, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            return GetJSONObject(key, out _, forceReset, environment);
        }

        /// <summary>
        /// Retrieve cached data when in cache.
        /// </summary>
        /// <param name="key">Key to get.</param>
        /// <param name="cachedData">Cached data if exist, it is always set.</param>
        /// <param name="forceReset">reset the cache value.</param>
        /// <returns>Cached Data if it is in the cache, null otherwise.</returns>
        public static JSONObject GetJSONObject(string key, out CachedData cachedData, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            GetJSONArray(key, out cachedData, forceReset, environment);
            return (cachedData != null && cachedData.IsValid() && cachedData.Data.Count > 0) ? cachedData.Data[0].AsObject : null;
        }
        

        /// <summary>
        /// Cache a JSON Array.
        /// </summary>
        /// <param name="key">Key to access the JSON Array.</param>
        /// <param name="array">JSON Array to store.</param>
        /// <param name="time">Time of cached JSON Array.</param>
        /// <param name="timeUnit">Time unit (milliseconds, seconds, minutes, hours, days, weeks, month, year).</param>
        /// <param name="keepOnLogout">Clean on logout or not.</param>
        public static void CacheJSONArray(string key, JSONArray array, long time = -1, TIME_UNIT timeUnit = TIME_UNIT.Milliseconds, bool keepOnLogout = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            CheckIfInitialized();
            var memoryKey = GetCacheKey(key, environment);

            _cacheData[memoryKey] = new CachedData(array, time * (long)timeUnit, GetTimeStamp());

            ExecuteOnMainThread(() =>
            {
                StoreData(key, _cacheData[memoryKey].ToString(), environment);

                if (keepOnLogout || _keysToRemove.Contains(key)) return;
                _keysToRemove.Add(key);
                StoreData(KEY_FOR_KEYS, _keysToRemove.ToString());
            });
        }

        /// <summary>
        /// Retrieve a JSON Array stored.
        /// </summary>
        /// <param name="key">Key to access the JSON Array.</param>
        /// <param name="forceReset">Reset the value if expired.</param>
        public static JSONArray GetJSONArray(string key, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            return GetJSONArray(key, out _, forceReset, environment);
        }
        
        /// <summary>
        /// Retrieve cached data when in cache.
        /// </summary>
        /// <param name="key">Key to get.</param>
        /// <param name="cachedData">Cached data if exist, it is always set.</param>
        /// <param name="forceReset">reset the cache value.</param>
        /// <returns>Cached Data if it is in the cache, null otherwise.</returns>
        public static JSONArray GetJSONArray(string key, out CachedData cachedData, bool forceReset = false, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            CheckIfInitialized();
            cachedData = null;
            var memoryKey = GetCacheKey(key, environment);
            if (_cacheData.ContainsKey(memoryKey))
            {
                cachedData = _cacheData[memoryKey];
                if (cachedData == null)
                {
                    RemoveOne(key, environment);
                    return null;
                }
                return !cachedData.IsValid(out var data) ? null : JSON.Parse(data.ToString()).AsArray;
            }

            if (!HasDataKey(key, environment))
            {
                return null;
            }

            var value = GetData(key, environment);
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            try
            {
                var json = JSON.Parse(value).AsObject;
                cachedData = new CachedData(json);
                _cacheData[memoryKey] = cachedData;
                return !_cacheData[memoryKey].IsValid(out var data) ? null : data.AsArray;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Error : "+e.Message);
            }
            
            RemoveOne(key, environment);
            return null;
        }

        /// <summary>
        /// Remove all cached data.
        /// </summary>
        public static void ClearLists()
        {
            CheckIfInitialized();
            _cacheData.Clear();
        }

        /// <summary>
        /// Clean all keys that are not kept on logout.
        /// </summary>
        public static void RemoveAll(WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            CheckIfInitialized();

            if (_keysToRemove == null || _keysToRemove.Count == 0) return;

            for (var i = _keysToRemove.Count - 1; i >= 0; i--)
            {
                try
                {
                    RemoveOne(_keysToRemove[i].AsString, environment);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e.GetBaseException());
                }
            }
        }

        /// <summary>
        /// Remove cache only for this key.
        /// </summary>
        /// <param name="key">Key to remove.</param>
        public static void RemoveOne(string key, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            CheckIfInitialized();
            if (!HasDataKey(key, environment)) return;
            for (var i = _keysToRemove.Count - 1; i >= 0; i--)
            {
                try {
                    if (!_keysToRemove[i].AsString.Equals(key)) continue;
                    _keysToRemove.Remove(i);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e.GetBaseException());
                    continue;
                }
                break;
            }

            var memoryKey = GetCacheKey(key, environment);
            if (_cacheData.ContainsKey(memoryKey))
                _cacheData.Remove(memoryKey);

            ExecuteOnMainThread(() =>
            {
                DeleteKey(key, environment);
                StoreData(KEY_FOR_KEYS, _keysToRemove.ToString());
            });
        }
        
        
        /// <summary>
        /// Get time stamp in milliseconds.
        /// </summary>
        /// <returns>timestamp in milliseconds.</returns>
        public static double GetTimeStamp()
        {
            return Math.Truncate((DateTime.UtcNow - JAN1_ST1970).TotalMilliseconds);
        }
        #endregion
        
        #region DataCache Access

        /// <summary>
        /// Get Cached data from PlayerPref.
        /// </summary>
        /// <param name="key">key to retrieve.</param>
        /// <returns>PlayerPref's Value</returns>
        private static string GetData(string key, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            key = GetCacheKey(key, environment);
            var value = UnityEngine.PlayerPrefs.GetString(key, null);
            UnityEngine.Debug.Log("Retrieved Key : "+key+" - Value : "+value);
            return value;
        }

        /// <summary>
        /// Set cached data into PlayerPref.
        /// </summary>
        /// <param name="key">key to set.</param>
        /// <param name="value">value to set.</param>
        private static void StoreData(string key, string value, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            key = GetCacheKey(key, environment);
            UnityEngine.Debug.Log("Store Key : "+key+" - Value : "+value);
            UnityEngine.PlayerPrefs.SetString(key, value);
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>
        /// Remove PlayerPref's key.
        /// </summary>
        /// <param name="key">Key to remove (with its value).</param>
        private static void DeleteKey(string key, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            key = GetCacheKey(key, environment);
            UnityEngine.Debug.Log("Delete Key : "+key);
            UnityEngine.PlayerPrefs.DeleteKey(key);
            UnityEngine.PlayerPrefs.Save();
        }
        
        /// <summary>
        /// Check if PlayerPref has Key.
        /// </summary>
        /// <param name="key">Key to check.</param>
        /// <returns>True if PlayerPref has the key.</returns>
        public static bool HasDataKey(string key, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            key = GetCacheKey(key, environment);
            return UnityEngine.PlayerPrefs.HasKey(key);
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Get key according to save environment.
        /// </summary>
        /// <param name="key">Key to make into "Environment_Key" format.</param>
        /// <returns>"Environment_Key" format.</returns>
        private static string GetCacheKey(string key, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            environment = environment ?? WorkspaceSettings.GetEnvironment();
            if((environment == WorkspaceSettings.ENVIRONMENT.PRODUCTION && environment != null) || "WORKSPACE_SETTINGS".Equals(key))
                return UnityEngine.Application.productName.Replace(" ", "_")+ '_' + key;
            return UnityEngine.Application.productName.Replace(" ", "_")+ '_' + environment +"_"+ key;
        }

        /// <summary>
        /// Initialize the cache if it is not yet.
        /// </summary>
        private static void CheckIfInitialized()
        {
            if (!IsInitiliazed)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Execute the action on the main thread.
        /// </summary>
        /// <param name="action">Action to execute</param>
        private static void ExecuteOnMainThread(Action action)
        {
            if (MainThread.Equals(Thread.CurrentThread))
            {
                action.Invoke();
            }
            else
            {
                MainThreadExecutor.ExecuteInUpdate(action);
            }
        }
        #endregion
    }
}
