// Stand-in for UnityEngine.WWWForm (Unity engine, not available here).
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        readonly List<(string field, byte[] bytes, string file, string mime)> files = new List<(string, byte[], string, string)>();

        /// <summary>
        /// Starts empty, and entries added to it are sent with the request, unlike Unity, where
        /// this getter returns a new dictionary holding the form's Content-Type.
        /// </summary>
        public Dictionary<string, string> headers { get; } = new Dictionary<string, string>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) =>
            files.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));

        // multipart/form-data when there is binary data, else application/x-www-form-urlencoded.
        internal HttpContent BuildContent()
        {
            if (files.Count == 0) return new FormUrlEncodedContent(fields);
            var multi = new MultipartFormDataContent();
            foreach (var f in fields) multi.Add(new StringContent(f.Value), f.Key);
            foreach (var f in files)
            {
                var part = new ByteArrayContent(f.bytes);
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(f.mime);
                multi.Add(part, f.field, f.file);
            }
            return multi;
        }
    }
}
