using System;

namespace SyraRex.Ops
{
    internal static class ProxyBridgeOps
    {
        public static bool IsRunning => throw new NotImplementedException();
        public static string ActiveUpstreamIp => throw new NotImplementedException();
        public static void Start(string ip, int port, string token) => throw new NotImplementedException();
        public static void SetUpstream(string ip, int port, string token) => throw new NotImplementedException();
        public static void Stop() => throw new NotImplementedException();
        public static void Shutdown() => throw new NotImplementedException();
    }
}
