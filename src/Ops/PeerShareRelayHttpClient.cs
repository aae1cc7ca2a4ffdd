using System;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    internal static class PeerShareRelayHttpClient
    {
        public static int InviteV2(string ip, JObject frame) => throw new NotImplementedException();
        public static int AcceptV2(string ip, JObject frame) => throw new NotImplementedException();
        public static int PublishCardV2(string ip, string topic, string peerId, string card, string sig) => throw new NotImplementedException();
    }
}
