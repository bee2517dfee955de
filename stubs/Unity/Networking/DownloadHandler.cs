// Stand-in for Unity's UnityEngine.Networking DownloadHandler and DownloadHandlerBuffer: keep the response body.
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        byte[] received;

        internal DownloadHandler() { }

        public byte[] data => received;
        public string text => received != null && received.Length > 0 ? Encoding.UTF8.GetString(received) : "";

        internal void Receive(byte[] bytes) => received = bytes;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
