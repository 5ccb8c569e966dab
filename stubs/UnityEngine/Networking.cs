// Stand-in for UnityEngine.Networking: no network. A request goes to the stand-in server registered
// for its host name (Servers.Registry); any other host gives ConnectionError. The response text grows
// as the server writes, one write a frame, and the request is done when the server ends.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT";

        public string url, method;
        public readonly Dictionary<string, string> headers = new();
        public byte[] body;
        public DownloadHandler downloadHandler = new();
        public long responseCode = 200;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public string bodyText => body is null ? "" : Encoding.UTF8.GetString(body);

        public static UnityWebRequest Get(string uri) => new() { url = uri, method = kHttpVerbGET };
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new() { url = uri, method = kHttpVerbPUT, body = bodyData };

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var writes = Servers.Registry.Open(this)?.GetEnumerator();
            void Pump()
            {
                if (isDone) return;
                if (writes is null) Finish(Result.ConnectionError, "Cannot resolve destination host");
                else if (writes.MoveNext()) downloadHandler.builder.Append(writes.Current);
                else if (responseCode >= 400) Finish(Result.ProtocolError, $"HTTP/1.1 {responseCode}");
                else Finish(Result.Success, null);
            }
            EngineHost.updaters.Add(Pump);
            return new UnityWebRequestAsyncOperation { request = this };
        }

        private void Finish(Result r, string e)
        {
            result = r;
            error = e;
            isDone = true;
        }

        /// <summary>
        /// Only marks the request done and leaves result at InProgress, unlike Unity, where Dispose
        /// aborts a running request and releases its handlers.
        /// </summary>
        public void Dispose() => isDone = true;
    }

    public class DownloadHandler
    {
        internal readonly StringBuilder builder = new();
        public string text => builder.ToString();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public override bool isDone => request.isDone;
    }
}
