// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine, not available here): real HTTP through System.Net on a background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public const string kHttpVerbPOST = "POST";

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        HttpWebRequest active;
        UnityWebRequestAsyncOperation operation;
        volatile bool done;
        volatile bool aborted;
        string statusText;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;
        public float downloadProgress => done ? 1f : downloadHandler == null ? 0f : downloadHandler.Progress();

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data));
            foreach (KeyValuePair<string, string> h in formData.headers)
            {
                r.SetRequestHeader(h.Key, h.Value);
            }
            return r;
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            byte[] boundary = GenerateBoundary();
            UploadHandlerRaw upload = new UploadHandlerRaw(MultipartBody.Build(multipartFormSections, boundary));
            upload.contentType = "multipart/form-data; boundary=" + Encoding.ASCII.GetString(boundary);
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static byte[] GenerateBoundary()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            byte[] b = new byte[40];
            System.Random rng = new System.Random(Guid.NewGuid().GetHashCode());
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = (byte)chars[rng.Next(chars.Length)];
            }
            return b;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a request header with an empty name");
            }
            requestHeaders[name] = value ?? "";
        }

        public string GetResponseHeader(string name)
        {
            return responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            }
            operation = new UnityWebRequestAsyncOperation();
            Thread worker = new Thread(Run) { IsBackground = true, Name = "UnityWebRequest" };
            worker.Start();
            return operation;
        }

        public void Abort()
        {
            if (done || operation == null)
            {
                return;
            }
            aborted = true;
            HttpWebRequest r = active;
            if (r != null)
            {
                r.Abort();
            }
        }

        /// <summary>
        /// Only the download handler is disposed here, while Unity by default also disposes the
        /// upload handler.
        /// </summary>
        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
        }

        void Run()
        {
            Result outcome = Result.Success;
            string message = null;
            try
            {
                Uri uri = new Uri(url);
                if (uri.IsFile)
                {
                    ReadFile(uri.LocalPath);
                }
                else
                {
                    Exchange(uri);
                    if (responseCode >= 400)
                    {
                        outcome = Result.ProtocolError;
                        message = "HTTP/1.1 " + responseCode + " " + statusText;
                    }
                }
            }
            catch (Exception) when (aborted)
            {
                outcome = Result.ConnectionError;
                message = "Request aborted";
            }
            catch (WebException e)
            {
                outcome = Result.ConnectionError;
                message = Describe(e);
            }
            catch (IOException e)
            {
                outcome = downloadHandler is DownloadHandlerFile ? Result.DataProcessingError : Result.ConnectionError;
                message = e.Message;
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                message = e.Message;
            }
            finally
            {
                active = null;
            }
            if (aborted)
            {
                outcome = Result.ConnectionError;
                message = "Request aborted";
            }
            try
            {
                downloadHandler?.Complete(aborted || outcome == Result.ConnectionError);
            }
            catch (Exception e)
            {
                outcome = Result.DataProcessingError;
                message = e.Message;
            }
            result = outcome;
            error = message;
            done = true;
            operation.Complete();
        }

        void Exchange(Uri uri)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.MaximumAutomaticRedirections = 32;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            int ms = timeout > 0 ? timeout * 1000 : Timeout.Infinite;
            req.Timeout = ms;
            req.ReadWriteTimeout = ms;
            foreach (KeyValuePair<string, string> h in requestHeaders)
            {
                ApplyHeader(req, h.Key, h.Value);
            }
            active = req;
            if (aborted)
            {
                throw new WebException("Request aborted", WebExceptionStatus.RequestCanceled);
            }
            byte[] body = uploadHandler?.payload;
            if (body != null && body.Length > 0)
            {
                if (!requestHeaders.ContainsKey("Content-Type"))
                {
                    req.ContentType = uploadHandler.contentType;
                }
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                resp = (HttpWebResponse)e.Response;
            }
            using (resp)
            {
                responseCode = (long)resp.StatusCode;
                statusText = resp.StatusDescription;
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string key in resp.Headers.AllKeys)
                {
                    headers[key] = resp.Headers[key];
                }
                responseHeaders = headers;
                if (downloadHandler == null)
                {
                    return;
                }
                string charset = resp.CharacterSet;
                if (!string.IsNullOrEmpty(charset) && resp.ContentType != null && resp.ContentType.IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        downloadHandler.encoding = Encoding.GetEncoding(charset.Trim('"'));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                downloadHandler.Begin(resp.ContentLength);
                using (Stream s = resp.GetResponseStream())
                {
                    Pump(s);
                }
            }
        }

        void ReadFile(string path)
        {
            using (FileStream s = File.OpenRead(path))
            {
                responseCode = 200;
                responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (downloadHandler != null)
                {
                    downloadHandler.Begin(s.Length);
                    Pump(s);
                }
            }
        }

        void Pump(Stream s)
        {
            byte[] buffer = new byte[81920];
            int n;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (aborted)
                {
                    throw new WebException("Request aborted", WebExceptionStatus.RequestCanceled);
                }
                downloadHandler.Receive(buffer, n);
                operation.progress = downloadHandler.Progress();
            }
        }

        static void ApplyHeader(HttpWebRequest req, string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "accept": req.Accept = value; break;
                case "content-type": req.ContentType = value; break;
                case "user-agent": req.UserAgent = value; break;
                case "referer": req.Referer = value; break;
                case "expect": req.Expect = value; break;
                case "host": req.Host = value; break;
                case "connection":
                    if (string.Equals(value, "close", StringComparison.OrdinalIgnoreCase)) req.KeepAlive = false;
                    break;
                case "content-length": break;
                case "if-modified-since": req.IfModifiedSince = DateTime.Parse(value); break;
                default: req.Headers[name] = value; break;
            }
        }

        static string Describe(WebException e)
        {
            switch (e.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "Cannot resolve destination host";
                case WebExceptionStatus.ConnectFailure: return "Cannot connect to destination host";
                case WebExceptionStatus.Timeout: return "Request timeout";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "Unable to complete SSL connection";
                default: return e.Message;
            }
        }
    }
}
