using System;

namespace SyraRex.Ops
{
    internal static class Tun2SocksFetcher
    {
        public static bool IsPresent() => throw new NotImplementedException();
        public static void EnsurePresent() => throw new NotImplementedException();
    }
}
