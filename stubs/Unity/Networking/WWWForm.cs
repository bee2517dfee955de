// Stand-in for Unity's UnityEngine.WWWForm: text fields sent as an application/x-www-form-urlencoded body.
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, byte[]>> fields = new List<KeyValuePair<string, byte[]>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, byte[]>(fieldName, Encoding.UTF8.GetBytes(value)));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };

        public byte[] data
        {
            get
            {
                var body = new List<byte>();
                foreach (var pair in fields)
                {
                    if (body.Count > 0) body.Add((byte)'&');
                    body.AddRange(Encoding.UTF8.GetBytes(WebUtility.UrlEncode(pair.Key)));
                    body.Add((byte)'=');
                    body.AddRange(WebUtility.UrlEncodeToBytes(pair.Value, 0, pair.Value.Length));
                }
                return body.ToArray();
            }
        }
    }
}
