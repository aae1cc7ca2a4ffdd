/*
 * Runs the friend path end to end against the relay fixture. A host registers its anchor, a friend
 * connects by host id and password, and an app then speaks SOCKS5 on the friend's port to reach a
 * local TCP echo server through the host. Refusals are covered as well: a wrong password, an
 * unregistered host id, a revoked friend and an empty relay candidate list. A prewarmed friend
 * anchor is either consumed by a connect or closed by a discard. Each test clears state and points
 * the candidates at the fixture, and Dispose stops the friend, disables the host and discards any
 * prewarm.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SyraRex.Ops;
using Xunit;

namespace SyraRex.Tests
{
    [Collection("service")]
    public class FriendlyIPTests : IClassFixture<Relay>, IDisposable
    {
        public FriendlyIPTests()
        {
            Service.ClearState();
            Service.Data(new { cmd = "peer-set-relay-candidates", ips = new[] { Relay.Host } });
        }

        public void Dispose()
        {
            Service.Send(new { cmd = "peer-friend-stop" });
            Service.Send(new { cmd = "peer-host-disable" });
            Service.Send(new { cmd = "peer-friend-prewarm-discard" });
        }

        /// <summary>
        /// Reads a private static channel of FriendlyIPInvite through reflection; a null field
        /// counts as down, the same as a disconnected channel.
        /// </summary>
        private static bool Up(string field)
        {
            var ch = (PeerShareAnchorChannel)typeof(FriendlyIPInvite).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return ch != null && ch.IsConnected;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for up to about 10 s, then checks once more so that a timeout fails the test
            // instead of passing silently.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        private static string EnableHost()
        {
            string hostId = (string)Service.Data(new { cmd = "peer-host-enable" })["hostId"];
            // Returns only once the host anchor is connected, so a following connect can find the
            // host registered.
            WaitFor(() => Up("_hostAnchor"));
            return hostId;
        }

        /// <summary>
        /// The label "pal" is what later appears in the host's friend list.
        /// </summary>
        private static JObject Connect(string hostIdBase64, string password) =>
            Service.Send(new { cmd = "peer-friend-connect", hostIdBase64, password, label = "pal" });

        /// <summary>An app's SOCKS5 greeting on the friend's port; the method byte of the answer.</summary>
        private static byte Greet(out TcpClient client)
        {
            client = new TcpClient(Relay.Host, FriendlyIPOps.FriendSocksPort);
            var s = client.GetStream();
            s.ReadTimeout = 10000;
            // Greeting bytes: version 5, one method offered, method 0 (no authentication).
            s.Write(new byte[] { 5, 1, 0 }, 0, 3);
            // The two-byte reply is version and chosen method: 0 accepts no-auth, 0xFF refuses
            // every offered method.
            return PeerShareSocksServer.ReadExact(s, 2)[1];
        }

        [Fact]
        public void FriendUsesTheHostsConnectionThroughTheRelay()
        {
            string hostId = EnableHost();
            // Port 0 takes a free loopback port; the thread echoes a single connection until the
            // client closes it.
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            new Thread(() =>
            {
                using (var c = echo.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    var buf = new byte[64];
                    for (int n; (n = s.Read(buf, 0, buf.Length)) > 0;) s.Write(buf, 0, n);
                }
            }) { IsBackground = true }.Start();

            // An empty password is accepted because this test never turns password protection on.
            var data = (JObject)Connect(hostId, "")["data"];
            Assert.Equal(Relay.Host, (string)data["relayHost"]);
            Assert.Equal(Relay.Host, (string)data["hostEgressIp"]);
            Assert.Equal("NL", (string)data["hostCountryCode"]);
            Assert.Equal("Amsterdam", (string)data["hostCity"]);
            Assert.Equal(Environment.MachineName, (string)data["hostLabel"]);

            Assert.Equal(0, Greet(out var app));
            using (app)
            {
                var s = app.GetStream();
                int port = ((IPEndPoint)echo.LocalEndpoint).Port;
                s.Write(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port }, 0, 10);
                // An IPv4 reply is 10 bytes long; byte 1 being 0 means the connection succeeded.
                Assert.Equal(0, PeerShareSocksServer.ReadExact(s, 10)[1]);
                byte[] hello = Encoding.ASCII.GetBytes("hello through the host");
                s.Write(hello, 0, hello.Length);
                // Getting the same bytes back shows the data went through the friend's tunnel to
                // the echo server and returned.
                Assert.Equal(hello, PeerShareSocksServer.ReadExact(s, hello.Length));
            }
            echo.Stop();

            var st = Service.Data(new { cmd = "peer-status" });
            Assert.Equal("friend", (string)st["mode"]);
            Assert.True((bool)st["hostEnabled"]);
            // The host side counts exactly one bridge, the one this friend opened.
            Assert.Equal(1, (int)st["hostBridgeCount"]);
            Assert.Equal("Netherlands", (string)st["activeHostCountry"]);
            Assert.Equal("pal", (string)Service.Data(new { cmd = "peer-state" })["friends"][0]["label"]);

            Service.Data(new { cmd = "peer-friend-stop" });
            // Stopping the friend falls back to host mode because host mode is still enabled; only
            // disabling it gives "off" and not running.
            Assert.Equal("host", (string)Service.Data(new { cmd = "peer-status" })["mode"]);
            Service.Data(new { cmd = "peer-host-disable" });
            st = Service.Data(new { cmd = "peer-status" });
            Assert.Equal("off", (string)st["mode"]);
            Assert.False((bool)st["running"]);
        }

        [Fact]
        public void WrongPasswordIsRejectedWithAReason()
        {
            Service.Data(new { cmd = "peer-host-set-password-protection", enabled = true });
            string hostId = EnableHost();
            var data = Connect(hostId, "not-the-password")["data"];
            Assert.True((bool)data["rejected"]);
            Assert.Equal("wrong password", (string)data["rejectReason"]);
            // A rejected connect leaves the service in host mode with no friend session.
            Assert.Equal("host", (string)Service.Data(new { cmd = "peer-status" })["mode"]);
        }

        [Fact]
        public void HostIdWithNoHostIsNotRegistered()
        {
            // A 16-byte id that no host in this test has registered gets the not-registered error,
            // not a bad-id error.
            var resp = Connect(PeerShareEd25519.Base64UrlEncode(new byte[16]), "");
            Assert.Equal("host not registered (offline?)", (string)resp["err"]);
        }

        [Fact]
        public void RevokedFriendsLoginIsRefused()
        {
            Connect(EnableHost(), "");
            string friendId = (string)Service.Data(new { cmd = "peer-state" })["friends"][0]["friendId"];
            Service.Data(new { cmd = "peer-host-revoke-friend", friendId });
            // After revocation the friend's SOCKS port refuses the greeting with 0xFF.
            Assert.Equal(0xFF, Greet(out var app));
            app.Dispose();
        }

        [Fact]
        public void PrewarmedAnchorIsDiscardedOrUsedByTheConnect()
        {
            Service.Data(new { cmd = "peer-friend-prewarm" });
            WaitFor(() => Up("_warmFriend"));
            // Discarding closes the warm anchor at once, even though it was never used.
            Service.Data(new { cmd = "peer-friend-prewarm-discard" });
            Assert.False(Up("_warmFriend"));

            string hostId = EnableHost();
            Service.Data(new { cmd = "peer-friend-prewarm" });
            WaitFor(() => Up("_warmFriend"));
            Assert.Equal(Relay.Host, (string)Connect(hostId, "")["data"]["relayHost"]);
            // The connect took over the warm anchor, so the field no longer holds a live channel.
            Assert.False(Up("_warmFriend"));
        }

        [Fact]
        public void NoCandidatesMeansNoAnchor()
        {
            Service.Data(new { cmd = "peer-set-relay-candidates", ips = new string[0] });
            // With no candidates the connect fails on the anchor before any host lookup, so the
            // reason is not "host not registered".
            Assert.Equal("no anchor relay available", (string)Connect(PeerShareEd25519.Base64UrlEncode(new byte[16]), "")["err"]);
            Assert.Equal("no anchor relay available", (string)Service.Send(new { cmd = "peer-friend-prewarm" })["err"]);
        }
    }
}
