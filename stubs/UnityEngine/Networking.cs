/*
 * Stand-in for Unity's UnityWebRequest, over HttpClient: the request runs in the background and
 * its AsyncOperation is done when the whole body has arrived. file:// URLs read the local file.
 * Cookies are kept in a cache until ClearCookieCache.
 * Textures are decoded with StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StbImageSharp;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// As in Unity, cookies that responses set are sent again on later requests to their host.
        /// </summary>
        static CookieContainer cookieCache = new CookieContainer();

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal float downloadProgress;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }

        /// <summary>
        /// Seconds; 0 waits without limit.
        /// </summary>
        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }

        /// <summary>
        /// True when nothing answered: no connection, a timeout, or a local file that can't be read.
        /// </summary>
        public bool isNetworkError { get; private set; }

        public bool isHttpError => responseCode >= 400;
        public string error { get; private set; }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static void ClearCookieCache()
        {
            cookieCache = new CookieContainer();
        }

        /// <summary>
        /// The request holds nothing native and the body is already read, so nothing is released.
        /// </summary>
        public void Dispose()
        {
        }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            return responseHeaders.TryGetValue(name, out string value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Every call starts another send, whereas Unity throws InvalidOperationException when
            // a request that has already been sent is sent again.
            return new UnityWebRequestAsyncOperation(this, Task.Run(SendAsync));
        }

        async Task SendAsync()
        {
            try
            {
                byte[] body = url.StartsWith("file://") ? await File.ReadAllBytesAsync(new Uri(url).LocalPath) : await SendHttpAsync();
                downloadHandler?.ReceiveData(body);
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }

        async Task<byte[]> SendHttpAsync()
        {
            using var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.data);
            }
            string cachedCookies = cookieCache.GetCookieHeader(request.RequestUri);
            if (!requestHeaders.ContainsKey("Cookie") && cachedCookies != "")
            {
                request.Headers.Add("Cookie", cachedCookies);
            }
            foreach (KeyValuePair<string, string> header in requestHeaders)
            {
                // Content-Type and other content headers go on the body.
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            responseCode = (long)response.StatusCode;
            if (response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> setCookies))
            {
                foreach (string setCookie in setCookies)
                {
                    cookieCache.SetCookies(request.RequestUri, setCookie);
                }
            }
            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers))
            {
                responseHeaders[header.Key] = string.Join(", ", header.Value);
            }
            if (isHttpError)
            {
                error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }

            long? length = response.Content.Headers.ContentLength;
            using Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token);
            var body = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancel.Token)) > 0)
            {
                body.Write(chunk, 0, read);
                if (length > 0)
                {
                    downloadProgress = (float)body.Length / length.Value;
                }
            }
            return body.ToArray();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task task;

        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest, Task task)
        {
            this.webRequest = webRequest;
            this.task = task;
        }

        public UnityWebRequest webRequest { get; }
        public override bool isDone => task.IsCompleted;
        public override float progress => isDone ? 1 : webRequest.downloadProgress;
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);

        internal void ReceiveData(byte[] body)
        {
            data = body;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// The image decoded to RGBA, in a texture of its width and height.
        /// </summary>
        public Texture2D texture
        {
            get
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, false);
                texture.LoadRawTextureData(image.Data);
                return texture;
            }
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
        }
    }
}
