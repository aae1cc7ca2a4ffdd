using Newtonsoft.Json.Linq;

namespace SyraRex.Ops
{
    /// <summary>
    /// The host's egress IP and geo as the anchor relay sees them (/v2/whoami), fetched once and
    /// kept. Null while no relay has answered.
    /// </summary>
    internal static class PeerShareHostGeo
    {
        private static readonly object _lock = new object();
        private static JObject _whoami;

        public static string EgressIp => Field("ip");
        public static string CountryCode => Field("country_code");
        public static string Country => Field("country");
        public static string City => Field("city");

        private static string Field(string name)
        {
            lock (_lock)
            {
                if (_whoami == null)
                {
                    string relay = FriendlyIPRelays.PickAnchor();
                    if (relay != null) _whoami = PeerShareRelayHttpClient.GetV2(relay, "/v2/whoami");
                }
                return (string)_whoami?[name];
            }
        }
    }
}
