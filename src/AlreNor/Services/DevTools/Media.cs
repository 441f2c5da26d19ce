/*
 * Loads sprites, asset bundles and JSON files and caches them in memory and on disk. Sprites are
 * checked in the DataCache memory store, then in a JSON file under "medias", and only then
 * downloaded. Downloads go through a one-at-a-time queue, and the result is written back to both
 * caches. Asset bundle versions are kept per asset key and persisted through DataCache, and
 * concurrent requests for the same key share one in-flight promise. Every download runs as a
 * coroutine through MainThreadExecutor, and each coroutine settles the promise it is given.
 */
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.DevTools.Request;
using AlreNor.Services.GamingCloud;
using AlreNor.Tools.Unity;
using RSG;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

using AlreNor.Libs.JSON;
using AlreNor.Tools.Extensions;

namespace AlreNor.Services.DevTools
{
	public static partial class Media
	{
		// ################
		// ### SNIPPETS ###
		// ################

		private const string ASSET_VERSIONS_CACHE_KEY = "ASSET_VERSIONS_CACHE_KEY";

		/// <summary>
		/// Root folder for cached media files under the StreamingAssets helper, used to build both
		/// sprite and JSON file paths.
		/// </summary>
		internal const string PATH_TO_CACHED_MEDIAS = "medias";

		/// <summary>
		/// In-flight sprite downloads keyed by spriteId, so concurrent GetSprite calls for one
		/// image share a single download; each entry is removed when its download settles.
		/// </summary>
		private static readonly Dictionary<string, IPromise<Sprite>> SPRITE_PROMISES = new Dictionary<string, IPromise<Sprite>>();
		/// <summary>
		/// In-flight or settled bundle loads keyed by asset key; an entry is removed only when
		/// every fallback in GetAssetBundle has failed.
		/// </summary>
		private static readonly Dictionary<string, IPromise<AssetBundle>> ASSET_BUNDLE_PROMISES = new Dictionary<string, IPromise<AssetBundle>>();
		/// <summary>
		/// Bundles already loaded, keyed by asset key.
		/// </summary>
		private static readonly Dictionary<string, AssetBundle> ASSET_BUNDLES = new Dictionary<string, AssetBundle>();
		/// <summary>
		/// Maps each asset key to the asset id (version) last cached for it; filled from DataCache
		/// by Init and saved back by CacheAssetBundle.
		/// </summary>
		private static readonly Dictionary<string, string> ASSET_BUNDLE_VERSIONS = new Dictionary<string, string>();
		/// <summary>
		/// Checked by url in GetJSONFile before any disk or network access.
		/// </summary>
		private static readonly Dictionary<string, JSONObject> JSON_FILES = new Dictionary<string, JSONObject>();

		/// <summary>
		/// FIFO queue of pending sprite downloads; the entry at index 0 is the one running, and
		/// each Func starts its download only when invoked.
		/// </summary>
		private static readonly List<Func<IPromise<Sprite>>> DOWNLOAD_POOL = new List<Func<IPromise<Sprite>>>();

		// ####################
		// ### INITIALISATI ###
		// ####################

		private static bool _initialized = false;
		/// <summary>
		/// Runs once per process, because the flag is set before loading; GetAssetBundle calls it
		/// before reading any versions.
		/// </summary>
		private static void Init ()
		{
			if (_initialized) {
				return;
			}
			_initialized = true;
			
			ASSET_BUNDLE_VERSIONS.Clear();
			JSONObject assetVersions = DataCache.GetJSONObject(ASSET_VERSIONS_CACHE_KEY);
			if (assetVersions != null) {
				foreach (string assetKey in assetVersions.Keys) {
					ASSET_BUNDLE_VERSIONS.Add(assetKey, assetVersions[assetKey]);
				}
			}
		}

		// ################
		// ### CACHE IMG ###
		// ################

		public static IPromise<Sprite> GetSprite (string url, bool noCache = false) {
			// error
			if (url == null) {
				return Promise<Sprite>.Rejected(new Exception("Missing url"));
			}

			// get spriteId and suffix
			RSG.Tuple<string, string> splittedURL = GetSplittedURL(url);
			// Item1 is the cache key (host and path without extension) and Item2 is the query
			// string, used as a version suffix; see GetSplittedURL for a worked example.
			string spriteId = splittedURL.Item1;
			string suffix = splittedURL.Item2;

			// load local
			return LoadLocalSprite(spriteId)
			.Then(cachedImage => {

				// local found
				if (cachedImage != null && cachedImage.SuffixEquals(suffix)) {

					// resolve local
					return Promise<Sprite>.Resolved(cachedImage.GetSprite());

				} else {

					// manage request pool
					if (!SPRITE_PROMISES.ContainsKey(spriteId)) {

						// download from the internet
						SPRITE_PROMISES[spriteId] = DownloadInPool(url);
						// The caching chain hangs off the stored promise, but callers get the raw
						// download promise; Finally removes the entry after success or failure, so
						// a later call can retry.
						SPRITE_PROMISES[spriteId]
						.Then(sprite => CacheImage(url, sprite, noCache))
						.Catch(err => Debug.LogError(err))
						.Finally(() => SPRITE_PROMISES.Remove(spriteId));

					}

					// add in pool
					if (cachedImage != null) {

						// resolve local
						return Promise<Sprite>.Resolved(cachedImage.GetSprite());

					} else {

						// resolve internet
						return SPRITE_PROMISES[spriteId];

					}
				}
			});
		}

		/// <summary>
		/// Returns null rather than a promise when spriteId is null; a read error from disk
		/// resolves to null, so callers treat it as a cache miss.
		/// </summary>
		public static IPromise<CachedImage> LoadLocalSprite (string spriteId) {

			// error
			if (spriteId == null) {
				return null;
			}

			// try find in memory
			CachedImage cachedImage = DataCache.GetOne<CachedImage>(spriteId);
			if (cachedImage != null) {
				return Promise<CachedImage>.Resolved(cachedImage);
			} else {

				// try find in cache medias
				return AlreNor.Tools.Unity.StreamingAssets.GetObject(
					GetSpritePath(spriteId)
				).Then<CachedImage>(cachedImageJSON => {

					// A copy found on disk is put into memory, so the next lookup and
					// GetLocalSprite find it without disk access.
					cachedImage = (cachedImageJSON == null ? null : new CachedImage(cachedImageJSON));
					if (cachedImage != null) {
						DataCache.CacheOne(spriteId, cachedImage);
					}

					return Promise<CachedImage>.Resolved(cachedImage);

				}).Catch(error => Promise<CachedImage>.Resolved(null));

			}
		}

		/// <summary>
		/// Synchronous lookup in memory only; it never touches disk or the network, and returns
		/// null when the image is not loaded yet.
		/// </summary>
		public static Sprite GetLocalSprite (string url) {

			// get spriteId and suffix
			RSG.Tuple<string, string> splittedURL = GetSplittedURL(url);

			// check nullity
			if (splittedURL == null) {
				return null;
			}

			// load local
			string spriteId = splittedURL.Item1;
			CachedImage cachedImage = DataCache.GetOne<CachedImage>(spriteId);
			return (cachedImage != null ? cachedImage.GetSprite() : null);
		}

		/// <summary>
		/// Always stores the image in memory with the suffix taken from the url, so a later
		/// GetSprite can compare it; it is written to disk only when noCache is false.
		/// </summary>
		private static Sprite CacheImage (string url, Sprite sprite, bool noCache) {

			// check nullity
			if (sprite == null) {
				return null;
			}

			// get spriteId and suffix
			RSG.Tuple<string, string> splittedURL = GetSplittedURL(url);
			string spriteId = splittedURL.Item1;
			string suffix = splittedURL.Item2;

			// check if loaded
			CachedImage cachedImage = new CachedImage(suffix, sprite);
			DataCache.CacheOne(spriteId, cachedImage);

			// save on disk
			if (!noCache) {
				AlreNor.Tools.Unity.StreamingAssets.SaveObject(
					GetSpritePath(spriteId),
					cachedImage.ToJSON()
				);
			}

			// resolve
			return sprite;
		}

		/// <summary>
		/// Clears both the memory and disk copies; a download already running for this id is not
		/// cancelled and will cache its result when it finishes.
		/// </summary>
		public static void RemoveImage (string url) {

			// get spriteId and suffix
			RSG.Tuple<string, string> splittedURL = GetSplittedURL(url);
			string spriteId = splittedURL.Item1;

			// remove in cache
			DataCache.RemoveOne(spriteId);
			AlreNor.Tools.Unity.StreamingAssets.RemoveFile(
				GetSpritePath(spriteId)
			);
		}

		// #######################
		// ### DOWNLOAD POOLER ###
		// #######################

		private static IPromise<Sprite> DownloadInPool (string url) {

			// creators
			Promise<Sprite> promise = new Promise<Sprite>();
			// Wrapping the coroutine start in a Func delays the request until the queue reaches
			// this entry, while callers get the promise right away.
			Func<IPromise<Sprite>> action = () => {
				MainThreadExecutor.ExecuteCoroutine(DownloadSpriteCoroutine(url, promise));
				return promise;
			};

			// pool
			DOWNLOAD_POOL.Add(action);
			// A count of 1 means no other download is active, so this one starts now; otherwise
			// the running download's Finally will start it later.
			if (DOWNLOAD_POOL.Count == 1) {
				ContinuePool(action);
			}
			return promise;
		}

		/// <summary>
		/// Finally runs after both resolve and reject, so a failed download still removes itself
		/// from the queue and the next one can start.
		/// </summary>
		private static void ContinuePool (Func<IPromise<Sprite>> action) {

			// call action
			action.Invoke().Finally(() => {

				// shift current download
				DOWNLOAD_POOL.RemoveAt(0);

				// call next download
				if (DOWNLOAD_POOL.Count > 0) {
					ContinuePool(DOWNLOAD_POOL[0]);
				}
			});
		}

		private static IEnumerator DownloadSpriteCoroutine (string url, Promise<Sprite> promise) {

			// request image
			double timestamp = DataCache.GetTimeStamp();
			Debug.Log("[DOWNLOAD][-->][" + timestamp + "][" + url + "]");
			WWW request = new WWW(url);
			// Suspends the coroutine until the WWW request completes, successfully or not.
			yield return request;

			// check eror
			if (request.error != null) {

				// parse timestamp
				double endTimestamp = DataCache.GetTimeStamp();
				Debug.Log("[DOWNLOAD][<--][" + endTimestamp + "][" + url + "] ERROR");

				// reject
				promise.Reject(new AlreNorError(ERROR_STATUS.UNKNOWN_ERROR, request.error));
				request.Dispose();
				yield break;

			} else {

				// parse timestamp
				double endTimestamp = DataCache.GetTimeStamp();
				Debug.Log("[DOWNLOAD][<--][" + endTimestamp + "][" + url + "] SUCCESS");

				// resolve
				var texture = request.texture;
				request.Dispose();
				// The pivot here is Vector2.zero (bottom-left), while CachedImage.GetSprite builds
				// sprites with a centred pivot.
				promise.Resolve(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero));

			}
		}

		// ##########################
		// ### SPECIFIC IMG LOADS ###
		// ##########################

		public static IPromise<Sprite> DownloadProfilePicture (string url) {
			return GetSprite(url);
		}

		public static IPromise<Sprite> DownloadProfilePictureFacebook (string facebookId) {
			// For id 123 the url splits into spriteId "graph.facebook.com/123/picture" and suffix
			// "type=large", because the only dot lies before the last slash.
			string url = "https://graph.facebook.com/" + facebookId + "/picture?type=large";
			return GetSprite(url);
		}

		// #############
		// ### UTILS ###
		// #############

		private static RSG.Tuple<string, string> GetSplittedURL (string url) {

			// error
			if (url == null) {
				return null;
			}

			// extract
			url = url.Split(new string[]{"://"}, StringSplitOptions.None)[1];
			string[] subs = url.Split('?');
			int extension = subs[0].LastIndexOf('.');
			// A dot counts as an extension only when it comes after the last slash, so
			// "cdn.x.com/img/a.png" gives "cdn.x.com/img/a", while "cdn.x.com/img/a" keeps the
			// dots in the host.
			string spriteId = (extension > subs[0].LastIndexOf('/') ? subs[0].Remove(extension) : subs[0]);
			string suffix = (subs.Length > 1 ? subs[1] : string.Empty);
			return RSG.Tuple.Create(spriteId, suffix);
		}

		private static string GetSpritePath (string spriteId) {
			string path = PATH_TO_CACHED_MEDIAS;
			// For example, "cdn.x.com/img/a" maps to "medias/cdn.x.com/img/a.json".
			path += "/" + spriteId + ".json";
			return path;
		}

		// ###################
		// ### ASSET BUNDS ###
		// ###################

		public static IPromise<AssetBundle> GetAssetBundle (string url) {

			if (url == null) {
				return Promise<AssetBundle>.Rejected(new Exception("Missing url"));
			}

			// Persisted versions must be loaded before the version check below.
			Init();
			
			// load local bundle
			RSG.Tuple<string, string> infos = GetAssetBundleInfos(url);
			string assetKey = infos.Item1;
			string assetId = infos.Item2;
			// The last segment of the key is the bundle name used by the built-in Android fallback
			// path.
			string assetName = assetKey.Split('/').Last();
			
			// asset bundle in memory
			if (ASSET_BUNDLES.ContainsKey(assetKey)) {

				// resolve asset already in memory
				return Promise<AssetBundle>.Resolved(ASSET_BUNDLES[assetKey]);

			} else if (ASSET_BUNDLE_PROMISES.ContainsKey(assetKey)) {

				// resolve promise
				return ASSET_BUNDLE_PROMISES[assetKey];

			}
			
			// caching function
			bool cachedFromInternet = false;
			// A successful download caches the bundle and sets the flag, so the local-load branch
			// below does not cache it a second time.
			Func<IPromise<AssetBundle>> getFromInternet = () => {
				IPromise<AssetBundle> downloadPromise = DownloadAssetBundle(url, assetId);
				downloadPromise.Then(assetBundle => {

					// if downloaded, always caching (even in editor)
					CacheAssetBundle(assetKey, assetId, assetBundle);
					cachedFromInternet = true;
					return assetBundle;
				});
				return downloadPromise;
			};

			// cannot cache in editer + no asset cached yet or newer version available: get from asset store
			IPromise<AssetBundle> internetPromise = null;
			// When no version is recorded, or the recorded one differs from this url's id, the
			// download starts at once, in parallel with the local attempts below.
			if (!ASSET_BUNDLE_VERSIONS.ContainsKey(assetKey) || ASSET_BUNDLE_VERSIONS[assetKey] != assetId) {
				internetPromise = getFromInternet();
			}

			// resolve from local
			ASSET_BUNDLE_PROMISES[assetKey] =
				AlreNor.Tools.Unity.StreamingAssets.GetAssetBundle(
					"medias/" + assetKey + "/" + assetId + ".assetbundle"
				)
				// load from resources assetbundle
				.Catch(error => {
					Debug.LogError(error);

					// add android path before asset name
					string path = "AssetBundles";
					path += "/Android/";

					return AlreNor.Tools.Unity.StreamingAssets.GetAssetBundle(
						path + assetName + ".assetbundle"
					);
				})
				// success get asset-bundle
				.Then(assetBundle =>
				{
					// already cached
					if (assetBundle == null) {
						// Turning a null bundle into a rejection routes the request to the
						// internet fallback in the next Catch.
						return Promise<AssetBundle>.Rejected(new Exception("Asset bundle already cached in memory"));
					}
					// cache if not yet done
					if (!cachedFromInternet) {
						CacheAssetBundle(assetKey, assetId, assetBundle);
					}
					return Promise<AssetBundle>.Resolved(assetBundle);
				})
				// not found, if not yet done, download from distant storage
				.Catch(error => {
					Debug.LogError(error);
					Debug.LogWarning("Loading asset bundle from internet");
					// Reuses the download already started by the version check rather than issuing
					// a second request.
					return internetPromise ?? getFromInternet();
				})
				// failed
				.Catch(error => {
					Debug.LogError(error);
					Debug.LogWarning("Completely failed loading asset bundle");
					// Removing the entry lets the next GetAssetBundle call for this key start
					// over.
					ASSET_BUNDLE_PROMISES.Remove(assetKey);
					return Promise<AssetBundle>.Rejected(error);
				});
			
			return ASSET_BUNDLE_PROMISES[assetKey];
		}

		private static IPromise<AssetBundle> DownloadAssetBundle (string url, string assetId) {
			Promise<AssetBundle> promise = new Promise<AssetBundle>();
			MainThreadExecutor.ExecuteCoroutine(DownloadAssetBundleCoroutine(url, assetId, promise));
			return promise;
		}

		/// <summary>
		/// Each call rewrites the whole version map in DataCache, so versions survive restarts.
		/// </summary>
		private static void CacheAssetBundle (string assetKey, string assetId, AssetBundle assetBundle) {
			
			ASSET_BUNDLES[assetKey] = assetBundle;
			ASSET_BUNDLE_VERSIONS[assetKey] = assetId;

			// save asset sum
			DataCache.CacheJSONObject(ASSET_VERSIONS_CACHE_KEY, ASSET_BUNDLE_VERSIONS.ConvertToJSON());
		}

		public static RSG.Tuple<string, string> GetAssetBundleInfos (string url) {

			// base url
			string[] urlSides = GetSplittedURL(url).Item1.Split('?');

			// get asset name
			string[] assetKeyWithName = urlSides[0].Split('/');
			string assetId = assetKeyWithName[assetKeyWithName.Length - 1];

			// get base URL
			string assetKey = urlSides[0].Remove(urlSides[0].LastIndexOf('/'));

			return RSG.Tuple.Create(assetKey, assetId);
		}

		public static void RemoveAssetBundleVersionName (string assetKey) {

			// remove cached bundle
			if (ASSET_BUNDLES.ContainsKey(assetKey)) {
				// Unload(true) also unloads objects already loaded from the bundle.
				ASSET_BUNDLES[assetKey].Unload(true);
				ASSET_BUNDLES.Remove(assetKey);
			}
			// ASSET_BUNDLE_VERSIONS is left unchanged, so a later request with the same id skips
			// the eager download and tries disk first.
			ASSET_BUNDLE_PROMISES.Remove(assetKey);

			// remove cached flattened data
			UnityEngine.Caching.ClearAllCachedVersions(assetKey);
		}

		// #################
		// ### JSON FILE ###
		// #################

		public static IPromise<JSONObject> GetJSONFile (string url) {

			// already inline
			if (JSON_FILES.ContainsKey(url)) {
				return Promise<JSONObject>.Resolved(JSON_FILES[url]);
			}

			// try find in resources
			RSG.Tuple<string, string> infos = GetAssetBundleInfos(url);
			string assetKey = infos.Item1;
			string assetId = infos.Item2;

			// resources not loaded, get from file
			string path = Media.PATH_TO_CACHED_MEDIAS + "/" + assetKey + "/" + assetId + ".json";
			// A failed disk read falls back to a download, and the downloaded object is saved to
			// the same path for later calls.
			return AlreNor.Tools.Unity.StreamingAssets.GetObject(path).Catch(err => {

				// get online and save for later use
				return DownloadJSONFileFromInternet(url).Then<JSONObject>(
					result => {

						// save on disk
						AlreNor.Tools.Unity.StreamingAssets.SaveObject(path, result);

						// resolve
						return result;
					}
				);
			});
		}

		/// <summary>
		/// Starts the download coroutine on the main thread and returns the promise that the
		/// coroutine settles.
		/// </summary>
		private static IPromise<JSONObject> DownloadJSONFileFromInternet (string url) {
			Promise<JSONObject> promise = new Promise<JSONObject>();
			MainThreadExecutor.ExecuteCoroutine(DownloadJSONFileCorountine(url, promise));
			return promise;
		}
	}
}
