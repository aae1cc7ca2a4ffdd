using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace SyraRex.Ops
{
    /// <summary>
    /// Ed25519 keys and signatures for the host identity and its directory card, and the
    /// unpadded base64url that ids, cards and signatures travel in.
    /// </summary>
    internal static class PeerShareEd25519
    {
        /// <summary>Private key is the 32-byte seed; public key is 32 bytes.</summary>
        public static void GenerateKeyPair(out byte[] publicKey, out byte[] privateKey)
        {
            var priv = new Ed25519PrivateKeyParameters(new SecureRandom());
            privateKey = priv.GetEncoded();
            publicKey = priv.GeneratePublicKey().GetEncoded();
        }

        public static byte[] Sign(byte[] privateKey, byte[] message)
        {
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }

        /// <summary>False for a bad signature and for a key or signature of the wrong size.</summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64) return false;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }

        public static string Base64UrlEncode(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>Throws FormatException on anything that isn't base64url.</summary>
        public static byte[] Base64UrlDecode(string s)
        {
            string norm = s.Replace('-', '+').Replace('_', '/');
            if (norm.Length % 4 == 2) norm += "==";
            else if (norm.Length % 4 == 3) norm += "=";
            return Convert.FromBase64String(norm);
        }
    }
}
