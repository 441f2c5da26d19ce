/*
 * Sends HTTP requests and returns promises that resolve with the parsed JSON body or reject with
 * the error. GET uses WebClient's asynchronous download, with an event handler that settles the
 * promise and disposes the client. POST builds a WWWForm from a JSON object and runs a
 * UnityWebRequest coroutine through MainThreadExecutor. BuildQueryString appends escaped key-value
 * pairs to a URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using AlreNor.Tools.Unity;
using AlreNor.Tools.Extensions;
using AlreNor.Services.DevTools.Request;
using RSG;
using AlreNor.Libs.JSON;

namespace AlreNor.Tools.NET
{
    public static class WebRequest
    {

        public static IPromise<JSONNode> GetRequest(string url)
        {

            var promise = new Promise<JSONNode>();

            System.Net.WebClient wc = new System.Net.WebClient();

            // The handler settles the promise on either outcome and disposes the client afterwards
            // in both cases.
            wc.DownloadStringCompleted += (s, ev) =>
            {
                if (ev.Error != null)
                {
                    promise.Reject(ev.Error);
                }
                else
                {
                    JSONNode json = JSON.Parse(ev.Result);
                    promise.Resolve(json);
                }
                wc.Dispose();
            };

            wc.DownloadStringAsync(new Uri(url));

            return promise;
        }

        /// <summary>
        /// Executes a post request
        /// </summary>
        /// <param name="url"></param>
        /// <param name="parameters"></param>
        /// <param name="requestTimeout">In milliseconds.</param>
        /// <returns></returns>
        public static IPromise<JSONNode> PostRequest(string url, JSONObject parameters, int requestTimeout = 5000, FormFile file = null)
        {
            WWWForm form = new WWWForm();

            if (file != null)
            {
                form.AddBinaryData("file", file.Bytes, file.Name, file.MimeType);
                form.headers["Content-Type"] = "multipart/form-data";
            }

            if (parameters == null)
            {
                parameters = new JSONObject();
            }

            // An empty parameter set gets one placeholder field, so the form always has at least
            // one field. A caller's empty object is changed in place by this; a null argument is
            // first replaced with a new object.
            if (parameters.Count == 0)
                parameters.Add("Fill", "Empty");

            foreach (string key in parameters.Keys)
            {
                // Each value is sent as its stringified JSON text.
                form.AddField(key, parameters[key].Stringified);
            }
            var promise = new Promise<JSONNode>();
            // The promise is returned before the request runs; the coroutine settles it later.
            MainThreadExecutor.ExecuteCoroutine(PostRequestCoroutine(url, form, promise, requestTimeout));
            return promise;
        }

        private static IEnumerator PostRequestCoroutine(string url, WWWForm form, Promise<JSONNode> promise, int requestTimeout = 5000)
        {
            using (UnityWebRequest request = UnityWebRequest.Post(url, form))
            {
                // UnityWebRequest.timeout takes whole seconds, so integer division drops the
                // remainder: 5000 ms gives 5 and 2500 gives 2.
                request.timeout = requestTimeout / 1000;
                yield return request.SendWebRequest();

                // Transport failures and HTTP error status codes both reject with the request's
                // error text.
                if (request.isNetworkError || request.isHttpError)
                {
                    promise.Reject(new Exception(request.error));
                }
                else
                {
                    JSONNode json = JSON.Parse(request.downloadHandler.text);

                    promise.Resolve(json);
                }
            }
        }

        private static IEnumerator PostRequestCoroutineEditor(string url, WWWForm form, Promise<JSONNode> promise)
        {
            using (WWW request = new WWW(url, form))
            {
                yield return request;

                if (request.error != null)
                {
                    promise.Reject(new Exception(request.error));
                }
                else
                {
                    JSONNode json = JSON.Parse(request.text);

                    promise.Resolve(json);
                }
            }
        }

        public static string BuildQueryString(string url, JSONObject queryStrings)
        {
            UriBuilder baseUrl = new UriBuilder(url);
            string strBreak = string.Empty;
            string ret = string.Empty;
            int iterator = 1;

            // loop on parameters list
            // <param.Key(QUERY_STRING)> = <param.Value>
            foreach (string param in queryStrings.Keys)
            {
                // Values are cast to string and percent-escaped. The iterator counts pairs so "&"
                // goes between pairs but not after the last one. For example, {a: "x y", b: "1"}
                // gives "a=x%20y&b=1".
                strBreak += param + "=" + Uri.EscapeDataString((string)queryStrings[param]);
                if (queryStrings.Count != iterator)
                {
                    strBreak += "&";
                }
                iterator++;
            }

            // Test if there is already queries_string
            if (baseUrl.Query != null && baseUrl.Query.Length > 1)
            {
                // UriBuilder.Query includes the leading "?", so a length above 1 means a query
                // already exists. A URL ending in ?z=1 gets &a=x%20y&b=1 appended, while a URL
                // with no query gets ?a=x%20y&b=1.
                ret = url + "&" + strBreak;
            }
            else
            {
                ret = url + "?" + strBreak;
            }

            return ret;
        }
    }
}
