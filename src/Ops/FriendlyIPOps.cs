using System;

namespace SyraRex.Ops
{
    internal static class FriendlyIPOps
    {
        public class FriendConfig
        {
            public byte[] SessionId;
            public string RelayHost;
            public string SocksUser;
            public string SocksPassword;
            public string HostLabel;
            public string HostIdBase64;
            public string HostEgressIp;
            public string HostCountryCode;
            public string HostCountry;
            public string HostCity;
        }

        public class Status
        {
            public bool Running;
            public string Mode;
            public bool SocksActive;
            public bool HostEnabled;
            public int HostBridgeCount;
            public string ActiveHostLabel;
            public string ActiveHostIp;
            public string ActiveHostCountryCode;
            public string ActiveHostCountry;
            public string ActiveHostCity;
        }

        public static void HostStart() => throw new NotImplementedException();
        public static void HostStop() => throw new NotImplementedException();
        public static void HostAddFriendBridge(byte[] sessionId, string anchorIp) => throw new NotImplementedException();
        public static string ShortUserOf(string friendId) => throw new NotImplementedException();
        public static void FriendStart(FriendConfig config) => throw new NotImplementedException();
        public static void FriendStop() => throw new NotImplementedException();
        public static Status GetStatus() => throw new NotImplementedException();
    }
}
