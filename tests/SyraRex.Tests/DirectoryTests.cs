/*
 * Tests the public directory of hosts. A host that enables host mode is put on the roster, and
 * each loop turn republishes it with a newer issuedAt. Once publishing is switched off, its entry
 * stops being refreshed. Cards posted straight to the relay are listed only while they are signed
 * by the peer's own key and not yet expired. Each test starts from cleared state with the
 * fixture's relay as the only candidate, and drives the directory loop through reflection instead
 * of waiting for it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SyraRex.Ops;
using Xunit;

namespace SyraRex.Tests
{
    [Collection("service")]
    public class DirectoryTests : IClassFixture<Relay>, IDisposable
    {
        public DirectoryTests()
        {
            // xUnit builds a new instance per test, so this reset runs before every test.
            Service.ClearState();
            Service.Data(new { cmd = "peer-set-relay-candidates", ips = new[] { Relay.Host } });
        }

        /// <summary>
        /// Turns host mode off so a host enabled by one test does not carry into the next.
        /// </summary>
        public void Dispose() { Service.Send(new { cmd = "peer-host-disable" }); }

        /// <summary>One turn of the directory's background loop.</summary>
        private static void Tick() =>
            typeof(FriendlyIPDirectory).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        /// <summary>
        /// Fetches the roster again on every call and returns the first entry whose field matches,
        /// or null, so callers can assert presence and absence alike.
        /// </summary>
        private static JObject Listed(string field, string value) =>
            ((JArray)Service.Data(new { cmd = "peer-dir-roster" })["roster"]).OfType<JObject>().FirstOrDefault(e => (string)e[field] == value);

        [Fact]
        public void ListedHostIsInTheRosterUntilPublishOff()
        {
            string hostId = (string)Service.Data(new { cmd = "peer-host-enable" })["hostId"];
            // Polls at most 100 times at 100 ms, about 10 s; a timeout does not fail here, the
            // roster assertions below do.
            for (int i = 0; i < 100 && !FriendlyIPInvite.HostAnchorUp; i++) Thread.Sleep(100);
            // Publishes the host's card now rather than after the loop's own delay.
            Tick();
            var entry = Listed("hostId", hostId);
            Assert.NotNull(entry);
            Assert.Equal(Environment.MachineName, (string)entry["label"]);
            Assert.Equal("NL", (string)entry["countryCode"]);
            Assert.Equal("Amsterdam", (string)entry["city"]);
            Assert.Equal(Relay.Host, (string)entry["fromRelay"]);

            // Waiting just over a second lets a seconds-based issuedAt move on, so the republished
            // value can be strictly greater.
            Thread.Sleep(1100);
            Tick();
            long republished = (long)Listed("hostId", hostId)["issuedAt"];
            Assert.True(republished > (long)entry["issuedAt"]);

            Service.Data(new { cmd = "peer-dir-publish-off" });
            // A service restart's resume of host mode keeps the opt-out.
            typeof(PipeServer).GetMethod("ResumeFriendlyIPHostIfEnabled", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // The resume step did not turn the listing back on.
            Assert.False((bool)Service.Data(new { cmd = "peer-state" })["publicListed"]);
            Thread.Sleep(1100);
            Tick();
            // A tick after the opt-out leaves the old entry as it was, with the same issuedAt, so
            // nothing was republished.
            Assert.Equal(republished, (long)Listed("hostId", hostId)["issuedAt"]);
        }

        [Fact]
        public void CardWithABadSignatureOrExpiredIsNotListed()
        {
            PeerShareEd25519.GenerateKeyPair(out byte[] pub, out byte[] priv);
            PeerShareEd25519.GenerateKeyPair(out _, out byte[] otherPriv);
            string peerId = PeerShareEd25519.Base64UrlEncode(pub);
            long now = FriendlyIPCrypto.NowUnix();
            // Signs the exact compact JSON bytes and posts card and signature base64url-encoded to
            // the directory topic, returning the HTTP status.
            int Publish(long expiresAt, byte[] signer)
            {
                byte[] card = Encoding.UTF8.GetBytes(new JObject { ["peer_id"] = peerId, ["label"] = "short", ["issued_at"] = now, ["expires_at"] = expiresAt }.ToString(Newtonsoft.Json.Formatting.None));
                return PeerShareRelayHttpClient.PublishCardV2(Relay.Host, FriendlyIPInvite.ComputeDirectoryTopicB64(), peerId,
                    PeerShareEd25519.Base64UrlEncode(card), PeerShareEd25519.Base64UrlEncode(PeerShareEd25519.Sign(signer, card)));
            }

            // The relay takes the card with a foreign signature (200), so its absence after Tick
            // comes from the roster's own signature check against peer_id.
            Assert.Equal(200, Publish(now + 3600, otherPriv));
            Tick();
            Assert.Null(Listed("peerId", peerId));

            Assert.Equal(200, Publish(now + 3, priv));
            Tick();
            Assert.NotNull(Listed("peerId", peerId));
            // No Tick runs between these reads, so the 3-second expiry is applied when the roster
            // is read, not only on a loop turn.
            Thread.Sleep(3100);
            Assert.Null(Listed("peerId", peerId));
        }
    }
}
