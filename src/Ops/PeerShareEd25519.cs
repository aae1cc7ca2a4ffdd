using System;

namespace SyraRex.Ops
{
    internal static class PeerShareEd25519
    {
        public static string Base64UrlEncode(byte[] data) => throw new NotImplementedException();
        public static byte[] Sign(byte[] privateKey, byte[] message) => throw new NotImplementedException();
    }
}
