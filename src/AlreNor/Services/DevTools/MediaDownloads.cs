/*
 * Coroutines that fetch a URL with WWW and then settle a promise. One resolves with the downloaded
 * asset bundle, and the other resolves with the body parsed as a JSON object. A caller must run
 * the coroutine so that the yield on the request can complete.
 */
using System.Collections;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Request;
using RSG;
using UnityEngine;

namespace AlreNor.Services.DevTools
{
	public static partial class Media
	{
		// #################
		// ### DOWNLOADS ###
		// #################

		private static IEnumerator DownloadAssetBundleCoroutine (string url, string assetId, Promise<AssetBundle> promise) {

			// request asset bundle
			Debug.Log("[DOWNLOAD][-->][" + assetId + "][" + url + "]");
			WWW request = new WWW(url);
			yield return request;

			// check error
			if (request.error != null) {
				promise.Reject(new AlreNorError(ERROR_STATUS.UNKNOWN_ERROR, request.error));
			} else {
				promise.Resolve(request.assetBundle);
			}
		}

		private static IEnumerator DownloadJSONFileCorountine (string url, Promise<JSONObject> promise) {

			// request file
			WWW request = new WWW(url);
			yield return request;

			// check error
			JSONNode json = request.error == null ? JSON.Parse(request.text) : null;
			// A transport error, unparsable text or a root that is not an object all reject. The
			// message is the transport error when there is one.
			if (json == null || json.AsObject == null) {
				promise.Reject(new AlreNorError(ERROR_STATUS.UNKNOWN_ERROR, request.error ?? "Not a JSON object: " + url));
			} else {
				promise.Resolve(json.AsObject);
			}
		}
	}
}
