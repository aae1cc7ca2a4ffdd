using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    internal static class FriendlyIPIdentity
    {
        public class Friend
        {
            public string FriendId;
            public string Label;
            public long FirstSeenUnix;
            public long LastSeenUnix;
            public string SocksToken;
            public bool Revoked;
        }

        public class State
        {
            public byte[] HostId;
            public byte[] Ed25519PubKey;
            public byte[] Ed25519PrivKey;
            public string Label;
            public string Password;
            public bool PasswordProtection;
            public bool HostEnabled;
            public bool PublicListed;
            public List<Friend> Friends = new List<Friend>();
        }

        public static State Load() => throw new NotImplementedException();
        public static State Mutate(Action<State> action) => throw new NotImplementedException();
        public static void EnsureProvisioned(State s) => throw new NotImplementedException();
        public static string EffectivePassword(State s) => throw new NotImplementedException();
        public static JObject ToPublicJson(State s) => throw new NotImplementedException();
        public static byte[] HostIdFromShareLink(string link) => throw new NotImplementedException();
    }
}
