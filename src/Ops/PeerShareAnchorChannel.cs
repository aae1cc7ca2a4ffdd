using System;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    internal sealed class PeerShareAnchorChannel : IDisposable
    {
        public enum Role { Host, Friend }

        public event Action<JObject> OnFrame;
        public event Action OnConnected;

        public PeerShareAnchorChannel(Role role, string id, string anchor, string topicB64, Func<string, string> pickNext)
        {
            throw new NotImplementedException();
        }

        public string AnchorIp => throw new NotImplementedException();
        public bool IsConnected => throw new NotImplementedException();
        public void Start() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
