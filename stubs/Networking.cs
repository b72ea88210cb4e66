// Stand-in for the Unity engine's UnityWebRequest: a real HTTP GET with HttpClient on a background task.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity's default handler for Get collects the body the same way; only the body, not headers,
    /// is kept here.
    /// </summary>
    public class DownloadHandler
    {
        readonly MemoryStream body = new MemoryStream();
        volatile bool done;

        public bool isDone => done;

        public string text => Encoding.UTF8.GetString(body.ToArray());

        internal virtual Stream Open()
        {
            return body;
        }

        internal void Finish()
        {
            done = true;
        }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        // Streams the body into the file
        internal override Stream Open()
        {
            return File.Create(path);
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long received, length;
        volatile bool done;

        public DownloadHandler downloadHandler = new DownloadHandler();
        /// <summary>
        /// This field is stored and never read, so setting it changes nothing here; in Unity,
        /// useHttpContinue decides whether an Expect: 100-Continue header is sent.
        /// </summary>
        public bool useHttpContinue;
        public Result result;
        public string error;

        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url);
        }

        public bool isDone => done;

        public float downloadProgress => length > 0 ? (float)Interlocked.Read(ref received) / length : 0;

        public AsyncOperation SendWebRequest()
        {
            return new AsyncOperation { task = Task.Run(Fetch) };
        }

        async Task Fetch()
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                // On a status of 400 or more this stub returns without reading the body, so
                // downloadHandler.text stays empty; Unity still downloads an error response's body
                // into the handler.
                if ((int)response.StatusCode >= 400)
                {
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                    downloadHandler.Finish();
                    return;
                }
                length = response.Content.Headers.ContentLength ?? 0;
                using Stream source = await response.Content.ReadAsStreamAsync(cancel.Token);
                using Stream target = downloadHandler.Open();
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancel.Token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel.Token);
                    Interlocked.Add(ref received, read);
                }
                result = Result.Success;
                downloadHandler.Finish();
            }
            catch (Exception e)
            {
                // The body never came whole: the download handler is not done
                error = cancel.IsCancellationRequested ? "Request aborted" : e.Message;
                result = Result.ConnectionError;
            }
            finally
            {
                done = true;
            }
        }

        public void Abort()
        {
            cancel.Cancel();
        }

        public void Dispose()
        {
            Abort();
        }
    }
}
