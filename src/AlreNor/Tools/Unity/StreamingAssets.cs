/*
 * Reads and writes files under Unity's streaming assets folder, with file names adjusted for the
 * workspace environment. Reads run as coroutines on MainThreadExecutor and return promises, while
 * writes and deletes run synchronously. JSON files are stored as an array, and the object helpers
 * wrap and unwrap a single element so that SaveObject and GetObject round-trip. Text file paths
 * pass through GetStreamingAssetPath before they are joined to the folder path.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using AlreNor.Libs.JSON;
using UnityEngine.Networking;
using RSG;
using AlreNor.Services.GamingCloud;
using Application = UnityEngine.Application;

namespace AlreNor.Tools.Unity
{
    public static class StreamingAssets
    {
        #region TEXT
        public static IPromise<string> GetFile(string pathInStreamingAsset, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            var promise = new Promise<string>();
            // The promise is returned before the file is read; the coroutine settles it later.
            MainThreadExecutor.ExecuteCoroutine(CoroutineLoadFile(pathInStreamingAsset, promise, environment));
            return promise;
        }

        private static IEnumerator CoroutineLoadFile(string path, Promise<string> promise, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            path = GetStreamingAssetPath(path, environment);
            string filePath = Application.streamingAssetsPath + "/" + path;

            // A path with a scheme separator cannot be read with the File APIs, so it is fetched
            // with UnityWebRequest. Otherwise the file is read from disk, or the promise is
            // rejected when the file is absent.
            if (filePath.Contains("://"))
            {
                var request = UnityWebRequest.Get(filePath);
                yield return request.SendWebRequest();

                if (request.isNetworkError || request.isHttpError)
                    promise.Reject(new Exception("Cannot find " + filePath + "."));
                else
                    promise.Resolve(request.downloadHandler.text);
            }
            else if (System.IO.File.Exists(filePath))
            {
                promise.Resolve(File.ReadAllText(filePath));
            }
            else
            {
                promise.Reject(new Exception("Cannot find " + filePath + "."));
            }
        }
        #endregion

        #region ASSETBUNDLE
        public static IPromise<AssetBundle> GetAssetBundle(string pathInStreamingAsset)
        {
            var promise = new Promise<AssetBundle>();
            MainThreadExecutor.ExecuteCoroutine(CoroutineLoadAssetBundle(pathInStreamingAsset, promise));
            return promise;
        }

        private static IEnumerator CoroutineLoadAssetBundle(string path, Promise<AssetBundle> promise)
        {
            var filePath = Application.streamingAssetsPath + "/" + path;
            Debug.Log("Path : " + filePath);
            // Asset bundles are loaded through WWW whatever form the path takes, and errors reject
            // with WWW's message.
            var req = new WWW(filePath);
            yield return req;

            if (req.error != null)
                promise.Reject(new Exception(req.error));
            else
                promise.Resolve(req.assetBundle);
        }
        #endregion

        public static void WriteFile(
            string path,
            string content,
            WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            path = GetStreamingAssetPath(path, environment);
            string filePath = UnityEngine.Application.streamingAssetsPath + "/" + path;
            // Creates any missing parent directories so nested paths can be written. Existing
            // content is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, content);
        }

        #region JSON
        public static IPromise<JSONArray> GetArray(string path, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            return GetFile(path, environment)
                .Then((jsonString) =>
                {
                    return JSON.Parse(jsonString).AsArray;
                })
                .Catch(error =>
                {
                    // Rejects again so a read failure reaches the caller's own Catch.
                    return Promise<JSONArray>.Rejected(error);
                });
        }

        public static IPromise<JSONObject> GetObject(string path, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            return GetArray(path, environment)
                .Then(jsonArray =>
                {
                    // A null or empty array resolves to null rather than rejecting.
                    if (jsonArray == null || jsonArray.Count == 0)
                        return null;

                    return jsonArray[0].AsObject;
                });
        }

        public static void SaveArray(string path, JSONArray json, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            // The array is converted to its text form to match WriteFile's string parameter.
            WriteFile(path, json, environment);
        }

        public static void SaveObject(string path, JSONObject json, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            // Wraps the object as the only element, the shape that GetObject reads back from index
            // 0.
            SaveArray(path, new JSONArray() { json }, environment);
        }

        public static void RemoveFile(string path, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            path = GetStreamingAssetPath(path, environment);
            string filePath = UnityEngine.Application.streamingAssetsPath + "/" + path;
            // A missing file is ignored.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Gets the StreamingAssets path of the file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="environment"></param>
        /// <returns></returns>
        static string GetStreamingAssetPath(string path, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            // Paths containing "/" and the workspace settings file keep their names. Other names
            // get the environment and "_" as a prefix unless the environment is production. For
            // example, "symbols.json" in a non-production environment E becomes "E_symbols.json".
            // When no environment is passed, WorkspaceSettings.GetEnvironment supplies it.
            if (!path.Contains("/") && "workspace_settings.json" != path)
            {
                environment = environment ?? WorkspaceSettings.GetEnvironment();
                if (environment != WorkspaceSettings.ENVIRONMENT.PRODUCTION || environment == null)
                {
                    path = environment + "_" + path;
                }
            }

            return path;
        }
        #endregion
    }
}
