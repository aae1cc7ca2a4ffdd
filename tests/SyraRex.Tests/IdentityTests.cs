/*
 * Checks the host identity and friend records that FriendlyIPIdentity keeps and that peer-state
 * reports. A host id and password are created only when a command needs them, and the private key
 * never appears in the state JSON. Revoking a friend keeps its record but clears its token, and a
 * share link leads back to the host id. Invite proofs depend on password, host id and role. Each
 * test begins from cleared state and needs no relay.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using SyraRex.Ops;
using Xunit;

namespace SyraRex.Tests
{
    [Collection("service")]
    public class IdentityTests
    {
        public IdentityTests() { Service.ClearState(); }

        private static JObject State() => Service.Data(new { cmd = "peer-state" });

        [Fact]
        public void PeerStateShowsNoSecret()
        {
            // With cleared state no identity exists yet, so hostId is empty.
            Assert.Equal("", (string)State()["hostId"]);
            Service.Data(new { cmd = "peer-dir-publish-on" });
            var st = State();
            // 22 characters is 16 bytes in unpadded base64url, since 16 × 8 = 128 bits needs 22
            // six-bit characters.
            Assert.Equal(22, ((string)st["hostId"]).Length);
            Assert.Equal(10, ((string)st["password"]).Length);
            Assert.True((bool)st["publicListed"]);
            string json = st.ToString();
            // The key is looked for in both standard base64 and base64url, so neither encoding can
            // appear in the reply.
            string priv = System.Convert.ToBase64String(FriendlyIPIdentity.Load().Ed25519PrivKey);
            Assert.DoesNotContain(priv, json);
            Assert.DoesNotContain(PeerShareEd25519.Base64UrlEncode(FriendlyIPIdentity.Load().Ed25519PrivKey), json);

            Service.Data(new { cmd = "peer-dir-publish-off" });
            Assert.False((bool)State()["publicListed"]);
        }

        [Fact]
        public void RegenPasswordIsShownByPeerState()
        {
            string pw = (string)Service.Data(new { cmd = "peer-host-regen-password" })["password"];
            Assert.Equal(10, pw.Length);
            Assert.Equal(pw, (string)State()["password"]);
            // Each regeneration yields a new password.
            Assert.NotEqual(pw, (string)Service.Data(new { cmd = "peer-host-regen-password" })["password"]);
        }

        [Fact]
        public void PasswordProtectionOnProvisionsAndOffDoesNot()
        {
            var off = Service.Data(new { cmd = "peer-host-set-password-protection", enabled = false });
            Assert.False((bool)off["passwordProtection"]);
            // Turning protection off provisions nothing, so hostId stays empty.
            Assert.Equal("", (string)off["hostId"]);

            var on = Service.Data(new { cmd = "peer-host-set-password-protection", enabled = true });
            Assert.True((bool)on["passwordProtection"]);
            Assert.NotEqual("", (string)on["hostId"]);
            Assert.Equal(on["hostId"], State()["hostId"]);
            Assert.Equal(on["password"], State()["password"]);
            // The password that protection reports is the same one that EffectivePassword returns
            // from the stored identity.
            Assert.Equal(on["password"], FriendlyIPIdentity.EffectivePassword(FriendlyIPIdentity.Load()));
        }

        [Fact]
        public void RevokedFriendLosesItsToken()
        {
            // Adds a friend straight to stored state, bypassing any connect.
            FriendlyIPIdentity.Mutate(s => s.Friends.Add(new FriendlyIPIdentity.Friend { FriendId = "f1", Label = "pal", SocksToken = "tok" }));
            Service.Data(new { cmd = "peer-host-revoke-friend", friendId = "f1" });
            var f = FriendlyIPIdentity.Load().Friends[0];
            Assert.True(f.Revoked);
            // Revocation keeps the friend in the list, flagged as revoked, and sets its token to
            // null.
            Assert.Null(f.SocksToken);
            Assert.True((bool)State()["friends"][0]["revoked"]);

            var resp = Service.Send(new { cmd = "peer-host-revoke-friend", friendId = "nobody" });
            Assert.Equal("unknown friend", (string)resp["err"]);
        }

        [Fact]
        public void ShareLinkGivesBackItsHostId()
        {
            Service.Data(new { cmd = "peer-dir-publish-on" });
            string link = (string)State()["shareLink"];
            string id = (string)Service.Data(new { cmd = "peer-friend-from-link", link })["hostIdBase64"];
            // hostIdBase64 is standard base64 of the raw host id, unlike the base64url hostId in
            // peer-state.
            Assert.Equal(FriendlyIPIdentity.Load().HostId, System.Convert.FromBase64String(id));

            // Plain text, a link with its last three characters cut off, and the id placed in some
            // other URL are all refused.
            foreach (var junk in new[] { "junk", link.Substring(0, link.Length - 3), "https://example.com/" + id })
                Assert.Equal("bad share link", (string)Service.Send(new { cmd = "peer-friend-from-link", link = junk })["err"]);
        }

        [Theory]
        [InlineData("!!!")]
        [InlineData("AAAAAAA")]
        [InlineData("AAAAAAAAAAAA")]
        public void FriendConnectRefusesABadHostId(string hostIdBase64)
        {
            var resp = Service.Send(new { cmd = "peer-friend-connect", hostIdBase64, password = "x" });
            Assert.Equal("bad hostIdBase64", (string)resp["err"]);
        }

        [Fact]
        public void InviteProofPassesOnlyAsItselfUnderItsPassword()
        {
            byte[] hostId = FriendlyIPCrypto.RandomBytes(16);
            byte[] key = FriendlyIPCrypto.DeriveKey("secret", hostId);
            byte[] invite = FriendlyIPCrypto.ComputeInviteProof(key, 1000, "friend");
            // The same password and host id rebuild an equal invite proof.
            Assert.True(FriendlyIPCrypto.ConstantTimeEquals(invite, FriendlyIPCrypto.ComputeInviteProof(FriendlyIPCrypto.DeriveKey("secret", hostId), 1000, "friend")));
            // With identical inputs the accept proof differs from the invite proof, so the two
            // roles do not match each other.
            Assert.False(FriendlyIPCrypto.ConstantTimeEquals(invite, FriendlyIPCrypto.ComputeAcceptProof(key, 1000, "friend")));
            Assert.False(FriendlyIPCrypto.ConstantTimeEquals(invite, FriendlyIPCrypto.ComputeInviteProof(FriendlyIPCrypto.DeriveKey("other", hostId), 1000, "friend")));
        }
    }
}
