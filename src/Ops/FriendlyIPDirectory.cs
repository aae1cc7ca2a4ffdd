using System;
using System.Collections.Generic;

namespace SyraRex.Ops
{
    internal static class FriendlyIPDirectory
    {
        public class Entry
        {
            public string PeerIdBase64;
            public string HostIdBase64;
            public string Label;
            public string CountryCode;
            public string Country;
            public string City;
            public string Version;
            public long IssuedAt;
            public long ExpiresAt;
            public long LastReceivedUnix;
            public string FromRelay;
        }

        public static void Start() => throw new NotImplementedException();
        public static List<Entry> GetRoster() => throw new NotImplementedException();
    }
}
