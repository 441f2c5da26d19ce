// Stand-in for Unity's HTTP/file transport behind WWW and UnityWebRequest (Unity engine, not available here).
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    // One request run on a background task; the main thread polls `done`, then reads the results.
    internal sealed class WebJob
    {
        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url;
        readonly WWWForm form;
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        volatile bool finished;
        public string error;
        public bool networkError;
        public long code;
        public byte[] data = new byte[0];

        public WebJob(string url, WWWForm form) { this.url = url; this.form = form; }

        public bool done => finished;

        public string text
        {
            get
            {
                int bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, bom, data.Length - bom);
            }
        }

        public void Start(int timeoutSeconds)
        {
            if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            Task.Run(Run);
        }

        public void Cancel() { if (!finished) cts.Cancel(); }

        async Task Run()
        {
            try
            {
                if (!url.Contains("://") || url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = url.Contains("://") ? new Uri(url).LocalPath : url;
                    if (File.Exists(path)) { data = File.ReadAllBytes(path); code = 200; }
                    else { error = "Cannot find file"; networkError = true; }
                    return;
                }
                using var req = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url);
                if (form != null)
                {
                    req.Content = form.BuildContent();
                    foreach (var h in form.headers)
                        if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await Client.SendAsync(req, cts.Token);
                data = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                code = (long)resp.StatusCode;
                if (code >= 400) error = code + " " + resp.ReasonPhrase;
            }
            catch (OperationCanceledException)
            {
                // A cancel through Cancel also lands here, so it is reported as "Request timeout",
                // where Unity reports an aborted UnityWebRequest as "Request aborted".
                error = "Request timeout"; networkError = true;
            }
            catch (HttpRequestException e)
            {
                var sock = e.InnerException as SocketException;
                bool dns = e.HttpRequestError == HttpRequestError.NameResolutionError
                    || (sock != null && (sock.SocketErrorCode == SocketError.HostNotFound
                        || sock.SocketErrorCode == SocketError.TryAgain || sock.SocketErrorCode == SocketError.NoData));
                error = dns ? "Cannot resolve destination host" : "Cannot connect to destination host";
                networkError = true;
            }
            catch (Exception e)
            {
                error = e is IOException || e is UnauthorizedAccessException ? "Cannot find file" : "Cannot connect to destination host";
                networkError = true;
            }
            finally
            {
                finished = true;
            }
        }
    }
}
