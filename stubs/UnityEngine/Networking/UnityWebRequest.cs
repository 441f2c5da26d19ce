// Stand-in for UnityEngine.Networking.UnityWebRequest and its handler/operation (Unity engine, not available here).
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        readonly WebJob job;
        internal DownloadHandler(WebJob job) { this.job = job; }
        public string text => job.done ? job.text : "";
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly WebJob job;
        internal UnityWebRequestAsyncOperation(WebJob job) { this.job = job; }
        public override bool isDone => job.done;
    }

    /// <summary>
    /// Only Get and Post with a form exist here; Unity's responseCode, result, SetRequestHeader and
    /// the other verbs are absent.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        readonly WebJob job;

        UnityWebRequest(string uri, WWWForm form)
        {
            job = new WebJob(uri, form);
            downloadHandler = new DownloadHandler(job);
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, null);
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, formData ?? new WWWForm());

        // Seconds; 0 means no limit. Read when SendWebRequest starts the request.
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; }
        public bool isDone => job.done;
        public bool isNetworkError => job.done && job.networkError;
        public bool isHttpError => job.done && job.code >= 400;
        public string error => job.done ? job.error : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            job.Start(timeout);
            return new UnityWebRequestAsyncOperation(job);
        }

        public void Dispose() => job.Cancel();
    }
}
