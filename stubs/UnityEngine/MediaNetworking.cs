// Stand-in for the Unity engine (UnityEngine.dll): AsyncOperation and UnityWebRequest, which sends real HTTP with HttpClient and waits for the answer (file:// is read from disk; audio is not decoded).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Something a coroutine can yield on: it resumes once <see cref="isDone"/> is true.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always true here, so a coroutine yielding on a bare AsyncOperation resumes at once; in
        /// Unity the engine reports when the operation has finished.
        /// </summary>
        public virtual bool isDone => true;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest;

        public override bool isDone => webRequest.isDone;
    }

    /// <summary>
    /// One HTTP request. SendWebRequest starts it on the thread pool; result, responseCode, error and the
    /// download handler's data are set before isDone turns true.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url;

        public string method;

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Dictionary<string, string> m_headers = new Dictionary<string, string>();

        public Result m_result = Result.InProgress;

        public long m_responseCode;

        public string m_error;

        public bool m_done;

        public UnityWebRequestAsyncOperation m_operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType };
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), upload);
        }

        public bool isDone => m_done;

        public Result result => m_result;

        public long responseCode => m_responseCode;

        public string error => m_error;

        public void SetRequestHeader(string name, string value)
        {
            m_headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            }
            m_operation = new UnityWebRequestAsyncOperation { webRequest = this };
            // Sent and answered before it returns, so that the frames a request spans are the same on every run.
            Run().GetAwaiter().GetResult();
            // The operation comes back already done, unlike Unity, where SendWebRequest returns at
            // once and isDone turns true on a later frame while the request runs.
            return m_operation;
        }

        private async Task Run()
        {
            try
            {
                var uri = new Uri(url);
                byte[] body;
                if (uri.IsFile)
                {
                    body = File.ReadAllBytes(uri.LocalPath);
                }
                else
                {
                    using var cancel = new CancellationTokenSource();
                    if (timeout > 0)
                    {
                        cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                    }
                    using var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), uri);
                    if (uploadHandler != null && uploadHandler.data != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType ?? "application/octet-stream");
                    }
                    foreach (KeyValuePair<string, string> header in m_headers)
                    {
                        if (message.Content != null && string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                        }
                        else if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        {
                            message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    using HttpResponseMessage response = await Client.SendAsync(message, cancel.Token);
                    m_responseCode = (long)response.StatusCode;
                    body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    if (m_responseCode >= 400)
                    {
                        m_error = "HTTP/1.1 " + m_responseCode + " " + response.ReasonPhrase;
                        m_result = Result.ProtocolError;
                    }
                }
                string failed = downloadHandler != null ? downloadHandler.Receive(body) : null;
                if (m_result == Result.InProgress)
                {
                    m_error = failed;
                    m_result = failed == null ? Result.Success : Result.DataProcessingError;
                }
            }
            catch (OperationCanceledException)
            {
                m_error = "Request timeout";
                m_result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                m_error = e.Message;
                m_result = Result.ConnectionError;
            }
            finally
            {
                m_done = true;
            }
        }

        /// <summary>Nothing is left to abort: the request was answered before SendWebRequest returned.</summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
        }
    }

    public class DownloadHandler
    {
        public byte[] data;

        public string text => data != null ? System.Text.Encoding.UTF8.GetString(data) : "";

        /// <summary>Takes the response body; returns why it could not be used, or null.</summary>
        public virtual string Receive(byte[] body)
        {
            data = body;
            return null;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Receives the bytes but cannot decode audio, so the request ends in a data-processing error and no clip.</summary>
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public string m_url;

        public AudioType m_audioType;

        public AudioClip audioClip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_url = url;
            m_audioType = audioType;
        }

        public override string Receive(byte[] body)
        {
            data = body;
            return "Audio decoding is not available in the Unity stand-in (" + m_audioType + ")";
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            // Receive never sets audioClip in this stub, so this always gives null, where Unity
            // returns the clip decoded from the downloaded audio.
            return (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }
    }

    public class UploadHandler
    {
        public byte[] data;

        public string contentType;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
