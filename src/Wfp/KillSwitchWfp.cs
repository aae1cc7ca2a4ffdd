/*
 * Implements the kill switch and lockdown as persistent Windows Filtering Platform filters under
 * one provider and sublayer. Each filter's key encodes a group and an index, so a group's filters
 * can be found, counted or deleted by key alone. Public calls build Filter and Cond objects, and
 * Replace or Run apply them inside a single engine transaction. That transaction first makes sure
 * the provider and sublayer exist. AddFilter marshals each Filter into the native FWPM_FILTER0
 * layout and frees all unmanaged memory afterwards. One lock serialises every engine session.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SyraRex.Wfp
{
    /// <summary>
    /// Kill switch and lockdown through the WFP user-mode API (fwpuclnt.dll). Every filter is
    /// persistent, in the service's own provider and sublayer, under a fixed key (a group and an
    /// index), so the state lives in the engine: IsActive and IsLockdownActive ask it, and Disable
    /// and ReconcileOnStartup find the filters again after a restart.
    /// </summary>
    internal static class KillSwitchWfp
    {
        /// <summary>
        /// These group numbers become the second field of each filter key built by Key. The kill
        /// switch, lockdown, TCP permits and tunnel permits can therefore be removed independently.
        /// </summary>
        private const short KillSwitchGroup = 1;
        private const short LockdownGroup = 2;
        private const short TcpPermitGroup = 3;
        private const short TunnelGroup = 4;
        /// <summary>
        /// DeleteGroup tries exactly these indices, 0 to 63, for each group.
        /// </summary>
        private const int MaxPerGroup = 64;

        private static readonly Guid ProviderKey = new Guid("5972a0b1-0000-4d21-9c57-a60e3b8f1d42");
        private static readonly Guid SubLayerKey = new Guid("5972a0b1-0001-4d21-9c57-a60e3b8f1d42");

        private static readonly Guid LayerConnectV4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        private static readonly Guid LayerConnectV6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        private static readonly Guid LayerAcceptV4 = new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
        private static readonly Guid LayerAcceptV6 = new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f");
        /// <summary>
        /// The four layers cover outbound connects and inbound accepts for both IPv4 and IPv6.
        /// Filters built per layer loop over this array.
        /// </summary>
        private static readonly Guid[] AllLayers = { LayerConnectV4, LayerConnectV6, LayerAcceptV4, LayerAcceptV6 };

        private static readonly Guid CondRemoteAddress = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        private static readonly Guid CondRemotePort = new Guid("c35a604d-d22b-4e1a-91b4-68f674ee674b");
        private static readonly Guid CondLocalPort = new Guid("0c1ba1af-5765-453f-af22-a8f791ac775b");
        private static readonly Guid CondProtocol = new Guid("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
        private static readonly Guid CondFlags = new Guid("632ce23b-5167-435c-86d7-e903684aa80c");
        private static readonly Guid CondLocalInterface = new Guid("4cd62a49-59c3-4969-b7f3-bda5d32890a4");

        /// <summary>
        /// The private and link-local ranges permitted on every layer when allowLan is set.
        /// </summary>
        private static readonly string[] LanV4 = { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16" };
        private static readonly string[] LanV6 = { "fe80::/10", "fc00::/7" };

        // Higher weights win inside the sublayer: DNS rules beat the other permits, which beat the blocks.
        private const byte WeightBlock = 0;
        private const byte WeightPermit = 10;
        private const byte WeightDnsBlock = 12;
        private const byte WeightDnsPermit = 14;

        /// <summary>
        /// Native constants passed as-is to fwpuclnt.dll.
        /// </summary>
        private const uint FWP_ACTION_BLOCK = 0x1001;
        private const uint FWP_ACTION_PERMIT = 0x1002;
        private const uint FWP_MATCH_EQUAL = 0;
        private const uint FWP_MATCH_FLAGS_ALL_SET = 6;
        private const uint FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_UINT32 = 3, FWP_UINT64 = 4, FWP_BYTE_ARRAY16_TYPE = 11;
        private const uint FWP_V4_ADDR_MASK = 0x100, FWP_V6_ADDR_MASK = 0x101;
        private const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x1;
        private const uint PERSISTENT = 0x1;
        private const uint RPC_C_AUTHN_WINNT = 10;
        private const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
        private const uint FWP_E_ALREADY_EXISTS = 0x80320009;

        private static readonly object _lock = new object();

        /// <summary>The kill switch's filters are there.</summary>
        public static bool IsActive => Exists(Key(KillSwitchGroup, 0));

        public static bool IsLockdownActive => Exists(Key(LockdownGroup, 0));

        /// <summary>
        /// Blocks everything on the IPv4 and IPv6 connect and accept layers but loopback, DHCP, UDP
        /// to the tunnel endpoint, the tunnel adapter once attached, the private LAN ranges when
        /// allowLan, and, when dnsLeak, lets DNS go only to dnsIp.
        /// </summary>
        public static void Enable(bool allowLan, bool dnsLeak, string endpointIp, int endpointPort, string dnsIp)
        {
            // The kill switch always includes the DHCP permits.
            var filters = BaseFilters(true);
            IPAddress endpoint = Parse(endpointIp);
            if (endpoint != null)
            {
                // UDP (protocol 17) to the endpoint address. An endpointPort of 0 or less leaves
                // out the port condition and permits every port on that host.
                var conds = new List<Cond> { Protocol(17), RemoteAddress(endpoint) };
                if (endpointPort > 0) conds.Add(Port(CondRemotePort, endpointPort));
                // Only the connect layer of the endpoint's address family gets this permit.
                filters.Add(new Filter(ConnectLayerOf(endpoint), true, WeightPermit, conds.ToArray()));
            }
            if (allowLan)
                foreach (var layer in AllLayers)
                    foreach (var range in IsV4(layer) ? LanV4 : LanV6)
                        filters.Add(new Filter(layer, true, WeightPermit, Range(range)));
            // The port-53 blocks carry no protocol condition, so they cover TCP and UDP DNS alike.
            // At weight 12 they outrank the LAN and other permits at 10, so a LAN resolver is
            // blocked too. The permit for dnsIp at 14 outranks the blocks.
            if (dnsLeak)
            {
                filters.Add(new Filter(LayerConnectV4, false, WeightDnsBlock, Port(CondRemotePort, 53)));
                filters.Add(new Filter(LayerConnectV6, false, WeightDnsBlock, Port(CondRemotePort, 53)));
                IPAddress dns = Parse(dnsIp);
                if (dns != null)
                    filters.Add(new Filter(ConnectLayerOf(dns), true, WeightDnsPermit, Port(CondRemotePort, 53), RemoteAddress(dns)));
            }
            // The group is swapped as a whole, so calling Enable again with other options leaves
            // no stale filters behind.
            Replace(KillSwitchGroup, filters);
            Log.Write("WFP kill switch on (allowLan=" + allowLan + " dnsLeak=" + dnsLeak + " endpoint=" + endpoint + ")");
        }

        /// <summary>Removes the kill switch and its TCP permits; lockdown stays.</summary>
        public static void Disable()
        {
            // The tunnel group is not touched here. DetachTunnelLuid removes it.
            Run(e => { DeleteGroup(e, KillSwitchGroup); DeleteGroup(e, TcpPermitGroup); });
            Log.Write("WFP kill switch off");
        }

        /// <summary>With the tunnel down, kill-switch filters left by an earlier run come out; lockdown stays.</summary>
        public static void ReconcileOnStartup(bool tunnelRunning)
        {
            if (tunnelRunning) return;
            Run(e => { DeleteGroup(e, KillSwitchGroup); DeleteGroup(e, TcpPermitGroup); DeleteGroup(e, TunnelGroup); });
            Log.Write("WFP startup: no tunnel, kill-switch filters cleared (lockdown " + (IsLockdownActive ? "kept" : "off") + ")");
        }

        /// <summary>A TCP permit to one endpoint beside the kill switch (WS/WSS transports).</summary>
        public static void PermitTcpEndpoint(string ip, int port)
        {
            // An unresolvable address throws before any engine work starts.
            IPAddress addr = Parse(ip) ?? throw new ArgumentException("bad ip: " + ip);
            var filter = new Filter(ConnectLayerOf(addr), true, WeightPermit, Protocol(6), RemoteAddress(addr), Port(CondRemotePort, port));
            Run(e =>
            {
                // The first free index is found inside the same transaction. Repeated permits
                // therefore take indices 0, 1, 2 and so on, and Disable removes them together.
                int i = 0;
                while (Exists(e, Key(TcpPermitGroup, i))) i++;
                AddFilter(e, Key(TcpPermitGroup, i), filter);
            });
            Log.Write("WFP TCP permit " + addr + ":" + port);
        }

        /// <summary>Blocks all but loopback (and DHCP when allowed), kept while disconnected.</summary>
        public static void EnableLockdown(bool allowDhcp)
        {
            // EnableLockdown uses the same block-all base as the kill switch, but under its own
            // group, so Disable leaves it in place.
            Replace(LockdownGroup, BaseFilters(allowDhcp));
            Log.Write("WFP lockdown on (allowDhcp=" + allowDhcp + ")");
        }

        public static void DisableLockdown()
        {
            Run(e => DeleteGroup(e, LockdownGroup));
            Log.Write("WFP lockdown off");
        }

        /// <summary>Permits the tunnel adapter, by interface LUID.</summary>
        public static void AttachTunnelLuid(ulong luid)
        {
            var filters = new List<Filter>();
            foreach (var layer in AllLayers)
                filters.Add(new Filter(layer, true, WeightPermit, new Cond(CondLocalInterface, FWP_MATCH_EQUAL, FWP_UINT64, BitConverter.GetBytes(luid))));
            Replace(TunnelGroup, filters);
            Log.Write("WFP tunnel LUID attached: " + luid);
        }

        public static void DetachTunnelLuid()
        {
            Run(e => DeleteGroup(e, TunnelGroup));
        }

        // ---- Filter sets ----

        /// <summary>On every layer, a block and a loopback permit; with dhcp, the DHCP client's permits.</summary>
        private static List<Filter> BaseFilters(bool dhcp)
        {
            var filters = new List<Filter>();
            foreach (var layer in AllLayers)
            {
                // A block with no conditions matches all traffic on the layer. At weight 0 it
                // loses to every permit in the sublayer.
                filters.Add(new Filter(layer, false, WeightBlock));
                // The loopback flag condition lets localhost traffic through, including the SOCKS
                // server's loopback port.
                filters.Add(new Filter(layer, true, WeightPermit, new Cond(CondFlags, FWP_MATCH_FLAGS_ALL_SET, FWP_UINT32, FWP_CONDITION_FLAG_IS_LOOPBACK)));
            }
            if (dhcp)
                foreach (var layer in AllLayers)
                    filters.Add(IsV4(layer)
                        ? new Filter(layer, true, WeightPermit, Protocol(17), Port(CondLocalPort, 68), Port(CondRemotePort, 67))
                        : new Filter(layer, true, WeightPermit, Protocol(17), Port(CondLocalPort, 546), Port(CondRemotePort, 547)));
            return filters;
        }

        private static bool IsV4(Guid layer) => layer == LayerConnectV4 || layer == LayerAcceptV4;

        private static Guid ConnectLayerOf(IPAddress a) => a.AddressFamily == AddressFamily.InterNetwork ? LayerConnectV4 : LayerConnectV6;

        /// <summary>An IP address, brackets allowed, or a host name's first address; null when neither.</summary>
        private static IPAddress Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Brackets are trimmed, so "[::1]" parses as ::1.
            s = s.Trim().Trim('[', ']');
            if (IPAddress.TryParse(s, out IPAddress a)) return a;
            // A host name yields its first resolved address only, and the filters then cover just
            // that address.
            try { return Dns.GetHostAddresses(s)[0]; }
            catch (Exception ex) { Log.Write("WFP: cannot resolve " + s + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// A condition value: Inline for values that fit in FWP_VALUE0's 8-byte union, and Data for
        /// those WFP takes by pointer, which AddFilter copies out.
        /// </summary>
        private sealed class Cond
        {
            public readonly Guid Field;
            public readonly uint Match;
            public readonly uint Type;
            public readonly ulong Inline;
            public readonly byte[] Data;

            public Cond(Guid field, uint match, uint type, ulong inline) { Field = field; Match = match; Type = type; Inline = inline; }
            public Cond(Guid field, uint match, uint type, byte[] data) { Field = field; Match = match; Type = type; Data = data; }
        }

        private sealed class Filter
        {
            public readonly Guid Layer;
            public readonly bool Permit;
            public readonly byte Weight;
            public readonly Cond[] Conds;

            public Filter(Guid layer, bool permit, byte weight, params Cond[] conds) { Layer = layer; Permit = permit; Weight = weight; Conds = conds; }
        }

        private static Cond Protocol(byte proto) => new Cond(CondProtocol, FWP_MATCH_EQUAL, FWP_UINT8, proto);

        /// <summary>
        /// The port is cast through ushort, so only the low 16 bits go into the condition.
        /// </summary>
        private static Cond Port(Guid field, int port) => new Cond(field, FWP_MATCH_EQUAL, FWP_UINT16, (ulong)(ushort)port);

        private static Cond RemoteAddress(IPAddress a) =>
            a.AddressFamily == AddressFamily.InterNetwork
                ? new Cond(CondRemoteAddress, FWP_MATCH_EQUAL, FWP_UINT32, HostOrder(a))
                : new Cond(CondRemoteAddress, FWP_MATCH_EQUAL, FWP_BYTE_ARRAY16_TYPE, a.GetAddressBytes());

        /// <summary>An address range "a/prefix" as FWP_V4_ADDR_AND_MASK or FWP_V6_ADDR_AND_MASK.</summary>
        private static Cond Range(string cidr)
        {
            var parts = cidr.Split('/');
            IPAddress a = IPAddress.Parse(parts[0]);
            int prefix = int.Parse(parts[1]);
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                // For example, /12 gives 0xFFF00000. Prefix 0 is handled apart because C# masks a
                // uint shift count to its low 5 bits, so shifting by 32 would leave the mask all
                // ones.
                uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                var data = new byte[8];
                // Address then mask, each written as a native-endian uint, matching the two UINT32
                // fields of FWP_V4_ADDR_AND_MASK.
                BitConverter.GetBytes(HostOrder(a)).CopyTo(data, 0);
                BitConverter.GetBytes(mask).CopyTo(data, 4);
                return new Cond(CondRemoteAddress, FWP_MATCH_EQUAL, FWP_V4_ADDR_MASK, data);
            }
            // The 16 address bytes followed by one prefix-length byte, 17 in all, matching
            // FWP_V6_ADDR_AND_MASK.
            var v6 = new byte[17];
            a.GetAddressBytes().CopyTo(v6, 0);
            v6[16] = (byte)prefix;
            return new Cond(CondRemoteAddress, FWP_MATCH_EQUAL, FWP_V6_ADDR_MASK, v6);
        }

        private static uint HostOrder(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        /// <summary>
        /// Apart from the group and index fields, every key is identical. The index is truncated to
        /// 16 bits.
        /// </summary>
        private static Guid Key(short group, int index) =>
            new Guid(0x5972a0b1, group, (short)index, 0x8e, 0x3f, 0x4d, 0x21, 0x9c, 0x57, 0xa6, 0x0e);

        // ---- Engine ----

        /// <summary>Puts a group's filters in place of the ones it had, in one transaction.</summary>
        private static void Replace(short group, List<Filter> filters)
        {
            Run(e =>
            {
                // Deleting and re-adding happen in one transaction. If any add fails, the abort
                // restores the group's old filters.
                DeleteGroup(e, group);
                for (int i = 0; i < filters.Count; i++) AddFilter(e, Key(group, i), filters[i]);
            });
        }

        /// <summary>Runs the work in one transaction of a fresh engine session, with provider and sublayer in place.</summary>
        private static void Run(Action<IntPtr> work)
        {
            WithEngine(e =>
            {
                // With a transaction around it, a failure in the work leaves the engine state as
                // it was before the call.
                Check(FwpmTransactionBegin0(e, 0), "FwpmTransactionBegin0");
                try
                {
                    // The provider and sublayer are persistent. Adding them on every run costs
                    // only an ignored already-exists result, and it guarantees they exist before
                    // any filter refers to them.
                    EnsureProviderAndSubLayer(e);
                    work(e);
                    Check(FwpmTransactionCommit0(e), "FwpmTransactionCommit0");
                }
                catch
                {
                    // The abort comes before the rethrow, so the engine session is closed in
                    // WithEngine with nothing half-written.
                    FwpmTransactionAbort0(e);
                    throw;
                }
                return true;
            });
        }

        private static T WithEngine<T>(Func<IntPtr, T> work)
        {
            lock (_lock)
            {
                // Each call opens and closes its own engine session. The lock keeps sessions from
                // this process from overlapping.
                Check(FwpmEngineOpen0(IntPtr.Zero, RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out IntPtr engine), "FwpmEngineOpen0");
                try { return work(engine); }
                finally { FwpmEngineClose0(engine); }
            }
        }

        private static bool Exists(Guid key) => WithEngine(e => Exists(e, key));

        private static bool Exists(IntPtr engine, Guid key)
        {
            // FwpmFilterGetByKey0 allocates a copy of the filter. It is freed below, because only
            // its existence matters here.
            uint rc = FwpmFilterGetByKey0(engine, ref key, out IntPtr filter);
            if (rc == FWP_E_FILTER_NOT_FOUND) return false;
            Check(rc, "FwpmFilterGetByKey0");
            FwpmFreeMemory0(ref filter);
            return true;
        }

        private static void DeleteGroup(IntPtr engine, short group)
        {
            // Every index is tried, and not-found results are ignored, so a group with gaps is
            // still cleared completely.
            for (int i = 0; i < MaxPerGroup; i++)
            {
                Guid key = Key(group, i);
                uint rc = FwpmFilterDeleteByKey0(engine, ref key);
                if (rc != FWP_E_FILTER_NOT_FOUND) Check(rc, "FwpmFilterDeleteByKey0");
            }
        }

        private static void EnsureProviderAndSubLayer(IntPtr engine)
        {
            // The display name and the provider key pointer are unmanaged copies. They live only
            // until the native add calls return.
            IntPtr name = Marshal.StringToHGlobalUni("SyraRex");
            IntPtr providerKey = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.StructureToPtr(ProviderKey, providerKey, false);
                var provider = new FWPM_PROVIDER0 { providerKey = ProviderKey, displayData = { name = name }, flags = PERSISTENT };
                uint rc = FwpmProviderAdd0(engine, ref provider, IntPtr.Zero);
                if (rc != FWP_E_ALREADY_EXISTS) Check(rc, "FwpmProviderAdd0");
                var subLayer = new FWPM_SUBLAYER0
                {
                    subLayerKey = SubLayerKey, displayData = { name = name }, flags = PERSISTENT,
                    providerKey = providerKey, weight = 0xFFFF
                };
                rc = FwpmSubLayerAdd0(engine, ref subLayer, IntPtr.Zero);
                if (rc != FWP_E_ALREADY_EXISTS) Check(rc, "FwpmSubLayerAdd0");
            }
            finally
            {
                Marshal.FreeHGlobal(providerKey);
                Marshal.FreeHGlobal(name);
            }
        }

        private static void AddFilter(IntPtr engine, Guid key, Filter f)
        {
            var allocated = new List<IntPtr>();
            // Every block allocated through this helper is recorded, so the finally block frees it
            // even when FwpmFilterAdd0 fails.
            IntPtr Alloc(int size) { IntPtr p = Marshal.AllocHGlobal(size); allocated.Add(p); return p; }
            try
            {
                int condSize = Marshal.SizeOf(typeof(FWPM_FILTER_CONDITION0));
                IntPtr conds = f.Conds.Length == 0 ? IntPtr.Zero : Alloc(condSize * f.Conds.Length);
                for (int i = 0; i < f.Conds.Length; i++)
                {
                    Cond c = f.Conds[i];
                    // For inline values, the number itself fills the pointer-sized union field.
                    // For example, protocol 17 goes in as the pointer value 17.
                    IntPtr value = (IntPtr)(long)c.Inline;
                    if (c.Data != null)
                    {
                        value = Alloc(c.Data.Length);
                        Marshal.Copy(c.Data, 0, value, c.Data.Length);
                    }
                    var native = new FWPM_FILTER_CONDITION0 { fieldKey = c.Field, matchType = c.Match, conditionValue = { type = c.Type, value = value } };
                    // Conditions are packed back to back in one native array. Entry i starts at i
                    // times the struct size.
                    Marshal.StructureToPtr(native, conds + i * condSize, false);
                }
                // The filter's providerKey field is a pointer to a GUID, not the GUID itself, so
                // it gets its own unmanaged copy.
                IntPtr providerKey = Alloc(16);
                Marshal.StructureToPtr(ProviderKey, providerKey, false);
                IntPtr name = Marshal.StringToHGlobalUni("SyraRex " + (f.Permit ? "permit" : "block"));
                allocated.Add(name);
                var filter = new FWPM_FILTER0
                {
                    filterKey = key,
                    displayData = { name = name },
                    flags = PERSISTENT,
                    providerKey = providerKey,
                    layerKey = f.Layer,
                    subLayerKey = SubLayerKey,
                    weight = { type = FWP_UINT8, value = (IntPtr)f.Weight },
                    numFilterConditions = (uint)f.Conds.Length,
                    filterCondition = conds,
                    action = { type = f.Permit ? FWP_ACTION_PERMIT : FWP_ACTION_BLOCK }
                };
                // The runtime filter id is discarded. The filter is found again later only by its
                // key.
                Check(FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out _), "FwpmFilterAdd0");
            }
            finally
            {
                foreach (IntPtr p in allocated) Marshal.FreeHGlobal(p);
            }
        }

        private static void Check(uint rc, string what)
        {
            // Any nonzero HRESULT-style code becomes an exception that names the call and the code
            // in hex.
            if (rc != 0) throw new InvalidOperationException(what + " failed 0x" + rc.ToString("x8"));
        }

        // ---- fwpuclnt.dll ----

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_DISPLAY_DATA0 { public IntPtr name; public IntPtr description; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWP_BYTE_BLOB { public uint size; public IntPtr data; }

        /// <summary>FWP_VALUE0 and FWP_CONDITION_VALUE0: a type and an 8-byte union (inline value or pointer).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FWP_VALUE0 { public uint type; public IntPtr value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_FILTER_CONDITION0 { public Guid fieldKey; public uint matchType; public FWP_VALUE0 conditionValue; }

        /// <summary>
        /// The action type plus the union member, which is set only for callout actions and stays
        /// empty here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_ACTION0 { public uint type; public Guid filterType; }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_PROVIDER0
        {
            public Guid providerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public FWP_BYTE_BLOB providerData;
            public IntPtr serviceName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public ushort weight;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FWPM_FILTER0
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            public FWP_VALUE0 weight;
            public uint numFilterConditions;
            public IntPtr filterCondition;
            public FWPM_ACTION0 action;
            // union { UINT64 rawContext; GUID providerContextKey; }, 8-byte aligned
            public ulong providerContextLow;
            public ulong providerContextHigh;
            public IntPtr reserved;
            /// <summary>
            /// Filled in by the engine. The field exists so that the struct has the native size and
            /// layout.
            /// </summary>
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;
        }

        /// <summary>
        /// These are direct imports of the WFP management API. Each one returns a Win32 or FWP
        /// error code, and 0 means success.
        /// </summary>
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineOpen0(IntPtr serverName, uint authnService, IntPtr authIdentity, IntPtr session, out IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineClose0(IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionCommit0(IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionAbort0(IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref FWPM_PROVIDER0 provider, IntPtr sd);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterDeleteByKey0(IntPtr engineHandle, ref Guid key);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterGetByKey0(IntPtr engineHandle, ref Guid key, out IntPtr filter);
        [DllImport("fwpuclnt.dll")]
        private static extern void FwpmFreeMemory0(ref IntPtr p);
    }
}
