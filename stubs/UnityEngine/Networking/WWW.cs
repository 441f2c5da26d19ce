// Stand-in for UnityEngine.WWW (Unity engine, not available here).
using System;
using System.IO;
using UnityEngine.Networking;

namespace UnityEngine
{
    // GET (or POST with a form) started at once; yield it in a coroutine until isDone.
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly string url;
        readonly WebJob job;
        AssetBundle bundle;

        public WWW(string url) : this(url, null) { }

        public WWW(string url, WWWForm form)
        {
            this.url = url;
            job = new WebJob(url, form);
            job.Start(0);
        }

        public bool isDone => job.done;
        public override bool keepWaiting => !job.done;
        public string error => job.done ? job.error : null;
        public string text => job.done ? job.text : "";

        public Texture2D texture
        {
            get
            {
                var tex = new Texture2D(2, 2);
                if (job.done) tex.LoadImage(job.data);
                return tex;
            }
        }

        // Null while loading or after an error; one bundle per request.
        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && job.done && job.error == null)
                    bundle = new AssetBundle(job.data, Path.GetFileNameWithoutExtension(url.Split('?')[0]));
                return bundle;
            }
        }

        public void Dispose() => job.Cancel();
    }
}
