/*
 * Sends the relays' v2 HTTP calls over plain HTTP to a fixed port. All requests go through Create,
 * which applies the same timeouts and no proxy. Post returns the status code: a real error status
 * is taken from the WebException's response, and 0 means the relay could not be reached. GetV2
 * returns parsed JSON or null, and logs every failure.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    /// <summary>
    /// The relays' HTTP API (plain HTTP). Each call gives the HTTP status, 0 when the relay can't
    /// be reached.
    /// </summary>
    internal static class PeerShareRelayHttpClient
    {
        public const int HttpPort = 8480;

        public static int InviteV2(string ip, JObject frame) => Post(ip, "/v2/invite", frame);

        public static int AcceptV2(string ip, JObject frame) => Post(ip, "/v2/accept", frame);

        public static int PublishCardV2(string ip, string topic, string peerId, string card, string sig) =>
            Post(ip, "/v2/publish", new JObject { ["topic"] = topic, ["peer_id"] = peerId, ["card"] = card, ["sig"] = sig });

        /// <summary>The JSON answer of a GET, or null when the relay can't be reached or says no.</summary>
        public static JObject GetV2(string ip, string pathAndQuery)
        {
            try
            {
                // GetResponse throws on any non-success status. That exception lands in the catch
                // below, so a refusal and an unreachable relay both give null.
                using (var resp = (HttpWebResponse)Create(ip, pathAndQuery, "GET").GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return JObject.Parse(r.ReadToEnd());
            }
            catch (Exception ex)
            {
                Log.Write("relay GET " + pathAndQuery + " → " + ip + ": " + ex.Message);
                return null;
            }
        }

        private static int Post(string ip, string path, JObject body)
        {
            try
            {
                HttpWebRequest req = Create(ip, path, "POST");
                byte[] data = new UTF8Encoding(false).GetBytes(body.ToString(Formatting.None));
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse r)
            {
                // The error response is disposed so that its connection is released.
                using (r) return (int)r.StatusCode;
            }
            catch (Exception ex)
            {
                Log.Write("relay POST " + path + " → " + ip + ": " + ex.Message);
                return 0;
            }
        }

        private static HttpWebRequest Create(string ip, string pathAndQuery, string method)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://" + ip + ":" + HttpPort + pathAndQuery);
            req.Method = method;
            // Timeout covers getting the response. ReadWriteTimeout covers each read or write on
            // the body streams. Both are 10 s.
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            // No proxy, so the request goes direct.
            req.Proxy = null;
            req.UserAgent = "DALVAVEX-Service/1.0";
            return req;
        }
    }
}
