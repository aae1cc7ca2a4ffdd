using System;

namespace SyraRex.Ops
{
    internal static class PeerShareHostGeo
    {
        public static string EgressIp => throw new NotImplementedException();
        public static string CountryCode => throw new NotImplementedException();
        public static string Country => throw new NotImplementedException();
        public static string City => throw new NotImplementedException();
    }
}
