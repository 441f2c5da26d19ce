/*
 * Loads data for a route in layers: a cache entry looked up by key, an optional bundled
 * StreamingAssets file, and a POST to the API. GetList and GetOne both go through GetData.
 * GetJSONArray and GetMap run their own versions of the same pipeline. Each pipeline keeps closure
 * variables shared by the network handler and the final step, so data the network handler has
 * already converted or cached is not converted or cached a second time. Pooled calls first flush a
 * static request pool. A host-resolution failure puts the request back into that pool.
 */
using System;
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Request;
using AlreNor.Tools.Extensions;
using AlreNor.Tools.Unity;
using UnityEngine;
using Cache = AlreNor.Services.DevTools.Cache;
using WorkspaceSettings = AlreNor.Services.GamingCloud.WorkspaceSettings;

namespace AlreNor.Services.DevTools {

  public static class DataLoader {
    /// <summary>
    /// Static, so it is shared by every call in the process. Requests that failed to resolve the
    /// host wait here until the next flush.
    /// </summary>
    private static readonly RequestsPool REQUESTS_POOL = new RequestsPool();

    /// <summary>
    /// Passes isList true, so dataKey must name an array inside the response data.
    /// </summary>
    public static RSG.IPromise<List<T>> GetList<T>(string route, string dataKey, JSONObject parameters = null,
      string cacheKey = null, bool useAppSlug = true, string pathInStreamingAssets = null, bool adminUse = false,
      bool poolRequest = false, bool forceReset = false, bool needSDKInitialized = true, FormFile file = null,
      int nbCacheTime = 3, Cache.TIME_UNIT timeUnit = Cache.TIME_UNIT.Hours,
      WorkspaceSettings.ENVIRONMENT? environment = null)
      where T : JSONBasedClass, new() {
      return GetData<T>(route, dataKey, parameters, cacheKey, useAppSlug, true, pathInStreamingAssets, adminUse,
        poolRequest, forceReset, needSDKInitialized, file, nbCacheTime, timeUnit, environment);
    }

    /// <summary>
    /// Runs the list pipeline with isList false, so the response object is wrapped as a one-element
    /// array and cached that way. The Then picks that element, or null when the array is empty.
    /// </summary>
    public static RSG.IPromise<T> GetOne<T>(string route, string dataKey, JSONObject parameters = null,
      string cacheKey = null, bool useAppSlug = true, string pathInStreamingAssets = null, bool adminUse = false,
      bool poolRequest = false, bool forceReset = false, bool needSDKInitialized = true, FormFile file = null,
      int nbCacheTime = 3,
      Cache.TIME_UNIT timeUnit = Cache.TIME_UNIT.Hours, WorkspaceSettings.ENVIRONMENT? environment = null)
      where T : JSONBasedClass, new() {
      return GetData<T>(route, dataKey, parameters, cacheKey, useAppSlug, false, pathInStreamingAssets, adminUse,
          poolRequest, forceReset, needSDKInitialized, file, nbCacheTime, timeUnit, environment)
        .Then(list => list.Count > 0 ? list[0] : null);
    }

    public static RSG.IPromise<JSONArray> GetJSONArray(string route, string dataKey,
      JSONObject parameters = null, string cacheKey = null, bool useAppSlug = true,
      string pathInStreamingAssets = null,
      bool adminUse = false, bool poolRequest = false, bool forceReset = false, bool needSDKInitialized = true,
      FormFile file = null,
      int nbCacheTime = 3, Cache.TIME_UNIT timeUnit = Cache.TIME_UNIT.Hours,
      WorkspaceSettings.ENVIRONMENT? environment = null) {
      Cache.CachedData cachedData = null;
      // A cached entry that is still valid returns at once and no request is made. forceReset
      // skips this read and the StreamingAssets step below.
      if (cacheKey != null && !forceReset) {
        Cache.DataCache.GetJSONArray(cacheKey, out cachedData, environment: environment);
        if (cachedData != null && cachedData.IsValid()) {
          return RSG.Promise<JSONArray>.Resolved(cachedData.GetJSONArray());
        }
      }
      // Closure state shared with the final step. Once the network handler has run, dataArray
      // holds its result and cachedInternetData tells the final step not to cache it again.
      Boolean cachedInternetData = false;
      JSONArray dataArray = null;
      // The request is set up here, before the stale-cache and StreamingAssets checks, so it is
      // under way whichever source is finally returned.
      RSG.IPromise<JSONArray> internetPromise = GetInternetArray(route, dataKey, parameters, useAppSlug, true,
        adminUse, poolRequest, needSDKInitialized, file).Then(jsonArray => {
          dataArray = jsonArray;
          Debug.Log(dataArray);
          if (cacheKey != null) Cache.DataCache.CacheJSONArray(cacheKey, dataArray, nbCacheTime, timeUnit, environment: environment);
          cachedInternetData = true;
          return jsonArray;
        });
      // The entry exists but has expired. The stale data is returned immediately, while the
      // request set up above still refreshes the cache when it resolves.
      if (cachedData != null && !cachedData.IsValid()) {
        return RSG.Promise<JSONArray>.Resolved(cachedData.GetJSONArray());
      }
      RSG.IPromise<JSONArray> finalPromise;
      // Bundled data is tried first. A null result or a read failure falls back to the same
      // network promise, so no second request is sent.
      if (pathInStreamingAssets != null && !forceReset) {
        finalPromise = StreamingAssets.GetArray(pathInStreamingAssets, environment).Then(jsonArray =>
            jsonArray != null
              ? RSG.Promise<JSONArray>.Resolved(jsonArray)
              : internetPromise)
          .Catch(error => internetPromise);
      }
      else {
        finalPromise = internetPromise;
      }
      return finalPromise.Then(jsonArray => {
        // A non-null dataArray means the network handler already ran and cached. Otherwise
        // jsonArray came from StreamingAssets and is cached here with the same expiry.
        if (dataArray != null) {
          return dataArray;
        }
        dataArray = jsonArray;
        if (cacheKey != null && cachedInternetData == false) {
          Cache.DataCache.CacheJSONArray(cacheKey, dataArray, nbCacheTime, timeUnit, environment: environment);
        }
        return dataArray;
      }).Catch(RSG.Promise<JSONArray>.Rejected);
    }

    /// <summary>
    /// Same layering as GetJSONArray, but it converts the data to List&lt;T&gt; and merges fresh
    /// items into the cached instances.
    /// </summary>
    private static RSG.IPromise<List<T>> GetData<T>(string route, string dataKey, JSONObject parameters = null,
      string cacheKey = null, bool useAppSlug = true, bool isList = true, string pathInStreamingAssets = null,
      bool adminUse = false,
      bool poolRequest = false, bool forceReset = false, bool needSDKInitialized = true, FormFile file = null,
      int nbCacheTime = 3, Cache.TIME_UNIT timeUnit = Cache.TIME_UNIT.Hours,
      WorkspaceSettings.ENVIRONMENT? environment = null)
      where T : JSONBasedClass, new() {
      Cache.CachedData cachedData = null;
      if (cacheKey != null && !forceReset) {
        Cache.DataCache.GetList<T>(cacheKey, out cachedData, environment: environment);
        if (cachedData != null && cachedData.IsValid()) {
          return RSG.Promise<List<T>>.Resolved(cachedData.ConvertToList<T>());
        }
      }
      Boolean cachedInternetData = false;
      List<T> dataList = null;
      RSG.IPromise<JSONArray> internetPromise = GetInternetArray(route, dataKey, parameters, useAppSlug, isList,
        adminUse, poolRequest, needSDKInitialized, file).Then(jsonArray => {
          // Each fresh item that IsSame as a cached one updates that cached instance, which then
          // replaces the fresh item in the list. Example: the cache holds A1 and B1 and the
          // response holds B2 and C2. B1 takes B2's data, and the list stored is B1, C2. The
          // cached entry is read here with no IsValid check.
          dataList = jsonArray.ConvertIntoList<T>();
          if (cacheKey != null) {
            Cache.CachedData existingDataCache = null;
            Cache.DataCache.GetJSONArray(cacheKey, out existingDataCache, environment: environment);
            if (existingDataCache != null) {
              List<T> existingData = existingDataCache.ConvertToList<T>();
              for (int i = 0; i < dataList.Count; i++) {
                T newData = dataList[i];
                if (newData == null) {
                  continue;
                }
                foreach (T cacheData in existingData) {
                  if (cacheData == null) {
                    continue;
                  }
                  if (newData.IsSame(cacheData)) {
                    cacheData.Update(newData);
                    dataList[i] = cacheData;
                    break;
                  }
                }
              }
            }
            Cache.DataCache.CacheList(cacheKey, dataList, nbCacheTime, timeUnit, environment: environment);
          }
          cachedInternetData = true;
          return jsonArray;
        });
      // Stale data is returned at once, as in GetJSONArray, while the request refreshes the cache.
      if (cachedData != null && !cachedData.IsValid()) {
        return RSG.Promise<List<T>>.Resolved(cachedData.ConvertToList<T>());
      }
      RSG.IPromise<JSONArray> finalPromise;
      if (pathInStreamingAssets != null && !forceReset) {
        finalPromise = StreamingAssets.GetArray(pathInStreamingAssets, environment).Then(jsonArray =>
            jsonArray != null
              ? RSG.Promise<JSONArray>.Resolved(jsonArray)
              : internetPromise)
          .Catch(error => internetPromise);
      }
      else {
        finalPromise = internetPromise;
      }
      return finalPromise.Then(jsonArray => {
        // Skips reconversion when the network handler already built dataList, which also keeps the
        // merged cached instances.
        if (dataList != null) {
          return dataList;
        }
        dataList = jsonArray.ConvertIntoList<T>();
        if (cacheKey != null && cachedInternetData == false) {
          Cache.DataCache.CacheList(cacheKey, dataList, nbCacheTime, timeUnit, environment: environment);
        }
        return dataList;
      }).Catch(RSG.Promise<List<T>>.Rejected);
    }

    /// <summary>
    /// The only cache check made here is that the cached dictionary is non-null. Unlike the list
    /// paths, there is no stale-data return, and no file is passed to the request.
    /// </summary>
    public static RSG.IPromise<Dictionary<string, T>> GetMap<T>(string route, string dataKey, JSONObject parameters = null,
      string cacheKey = null, bool useAppSlug = true, string pathInStreamingAssets = null, bool adminUse = false,
      bool poolRequest = false, bool needSDKInitialized = true, bool forceReset = false, int nbCacheTime = 3,
      Cache.TIME_UNIT timeUnit = Cache.TIME_UNIT.Hours, WorkspaceSettings.ENVIRONMENT? environment = null)
      where T : JSONBasedClass, new() {
      if (cacheKey != null && !forceReset) {
        Dictionary<string, T> dataDictionary = Cache.DataCache.GetDictionary<T>(cacheKey, environment: environment);
        if (dataDictionary != null) {
          return RSG.Promise<Dictionary<string, T>>.Resolved(dataDictionary);
        }
      }
      Boolean cachedInternetData = false;
      RSG.IPromise<JSONObject> internetPromise = GetInternetObject(route, dataKey, parameters, useAppSlug, adminUse,
        poolRequest, needSDKInitialized).Then(jsonObject => {
          // Converts and caches the response, but returns the raw JSON so that StreamingAssets and
          // network results share one type in the final step.
          Dictionary<string, T> newData = jsonObject.ConvertIntoDictionary<T>();
          if (cacheKey != null) {
            Cache.DataCache.CacheDictionary(cacheKey, newData, nbCacheTime, timeUnit, environment: environment);
          }
          cachedInternetData = true;
          return jsonObject;
        });
      RSG.IPromise<JSONObject> finalPromise;
      if (pathInStreamingAssets != null && !forceReset) {
        finalPromise = StreamingAssets.GetObject(pathInStreamingAssets, environment).Then(jsonNode =>
            jsonNode != null && jsonNode.AsObject != null
              ? RSG.Promise<JSONObject>.Resolved(jsonNode.AsObject)
              : internetPromise)
          .Catch(err => internetPromise);
      }
      else {
        finalPromise = internetPromise;
      }
      return finalPromise.Then(jsonObject => {
        Dictionary<string, T> dataDictionary;
        // After the network handler has cached, the dictionary is read back from the cache rather
        // than converted again. Otherwise the object came from StreamingAssets and is converted
        // and cached here.
        if (cacheKey != null && cachedInternetData != false) {
          dataDictionary = Cache.DataCache.GetDictionary<T>(cacheKey, environment: environment);
        }
        else {
          dataDictionary = jsonObject.ConvertIntoDictionary<T>();
        }
        if (cacheKey != null && cachedInternetData == false) {
          Cache.DataCache.CacheDictionary(cacheKey, dataDictionary, nbCacheTime, timeUnit, environment: environment);
        }
        return dataDictionary;
      });
    }

    /// <summary>
    /// Turns any response into a JSONArray. List mode reads Data[dataKey] as an array. One-object
    /// mode wraps either the whole Data or Data[dataKey] in a one-element array.
    /// </summary>
    private static RSG.IPromise<JSONArray> GetInternetArray(string route, string dataKey, JSONObject parameters = null,
      bool useAppSlug = true, bool isList = true, bool adminUse = false,
      bool poolRequest = false, bool needSDKInitialized = true, FormFile file = null) {
      // With pooling on, queued requests are flushed before this one is sent. The flush's boolean
      // is not checked, but a rejected flush skips the request and goes to the Catch below.
      RSG.IPromise<Boolean> poolRequestStatus = poolRequest ? FlushRequestsPool() : RSG.Promise<Boolean>.Resolved(true);
      return poolRequestStatus.Then(succeeded => {
          // Admin posts pass useAppSlug and the file but not needSDKInitialized. Normal posts pass
          // needSDKInitialized but not useAppSlug.
          return adminUse ? RequestHandler.PostAsAdmin(route, parameters, useAppSlug, false, file, environment: null) : RequestHandler.Post(route, parameters, needSDKInitialized, file);
        })
        .Then(apiResponse => {
          JSONArray resultArray;
          if (isList) {
            // Thrown inside Then, so it reaches the caller as a rejection, not as a synchronous
            // exception.
            if (dataKey == null)
              throw new Exception("dataKey should be defined");
            resultArray = apiResponse.Data[dataKey].AsArray;
          }
          else {
            resultArray = new JSONArray();
            resultArray.Add(dataKey == null ? apiResponse.Data : apiResponse.Data[dataKey].AsObject);
          }
          return resultArray;
        }).Catch(error => {
          // Only this exact message, with pooling on, queues the request. The queued APIRequest
          // keeps route, parameters and useAppSlug, but not the admin flag or the file. The error
          // is still passed on.
          if (poolRequest == true && error != null && error.Message == "Cannot resolve destination host") {
            REQUESTS_POOL.AddRequest(new APIRequest(route, parameters, useAppSlug));
          }
          return RSG.Promise<JSONArray>.Rejected(error);
        });
    }

    /// <summary>
    /// Object version of GetInternetArray. It returns Data itself when dataKey is null, else
    /// Data[dataKey] as an object. Pooling and queuing work the same way.
    /// </summary>
    private static RSG.IPromise<JSONObject> GetInternetObject(string route, string dataKey, JSONObject parameters = null,
      bool useAppSlug = true, bool adminUse = false, bool poolRequest = false, bool needSDKInitialized = true,
      FormFile file = null) {
      RSG.IPromise<Boolean> poolRequestStatus = poolRequest ? FlushRequestsPool() : RSG.Promise<Boolean>.Resolved(true);
      return poolRequestStatus.Then(succeeded => {
          return adminUse ? RequestHandler.PostAsAdmin(route, parameters, useAppSlug, false, file, environment: null) : RequestHandler.Post(route, parameters, needSDKInitialized, file);
        })
        .Then(apiResponse => {
          return dataKey == null ? apiResponse.Data : apiResponse.Data[dataKey].AsObject;
        }).Catch(error => {
          if (poolRequest == true && error != null && error.Message == "Cannot resolve destination host") {
            REQUESTS_POOL.AddRequest(new APIRequest(route, parameters, useAppSlug));
          }
          return RSG.Promise<JSONObject>.Rejected(error);
        });
    }

    /// <summary>
    /// Public so callers can drain the pool themselves; isSDKInit is passed straight to the pool.
    /// </summary>
    public static RSG.IPromise<Boolean> FlushRequestsPool(Boolean isSDKInit = false) {
      return REQUESTS_POOL.Flush(isSDKInit);
    }
  }

}
