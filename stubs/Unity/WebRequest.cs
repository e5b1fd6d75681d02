// Stand-in for UnityEngine.Networking (engine): web requests. There is no network here: every request ends in a connection error.
#nullable disable
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>The downloaded image, or null when the request did not succeed.</summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www.result != UnityWebRequest.Result.Success) return null;
            var t = new Texture2D(2, 2); return t.LoadImage(www.downloadHandler.data) ? t : null;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandler() };
        /// <summary>Finishes at once with a connection error; nothing is fetched.</summary>
        public void SendWebRequest()
        {
            if (isDone) return;
            result = Result.ConnectionError; error = "Cannot connect to destination host"; isDone = true;
        }
        public void Abort() { if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; isDone = true; } }
        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerTexture() };
    }
}
