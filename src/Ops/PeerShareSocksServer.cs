using System;

namespace SyraRex.Ops
{
    internal static class PeerShareSocksServer
    {
        public static bool IsRunning => throw new NotImplementedException();
    }
}
