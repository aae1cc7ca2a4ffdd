using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SyraRex.Ops;
using SyraRex.Wfp;
using Xunit;

namespace SyraRex.Tests
{
    [Collection("service")]
    public class KillSwitchTests : IDisposable
    {
        private const short KillSwitch = 1, Lockdown = 2, TcpPermit = 3;
        private readonly byte[] _conf = File.Exists(WgOps.ConfigPath) ? File.ReadAllBytes(WgOps.ConfigPath) : null;

        public KillSwitchTests()
        {
            Service.ClearState();
            Directory.CreateDirectory(Path.GetDirectoryName(WgOps.ConfigPath));
            File.WriteAllText(WgOps.ConfigPath, "[Interface]\nAddress = 10.64.0.2/32\nDNS = 10.64.0.1\n\n[Peer]\nEndpoint = 198.51.100.7:51820\n");
        }

        public void Dispose()
        {
            Service.Send(new { cmd = "ks-disable" });
            Service.Send(new { cmd = "lockdown-disable" });
            if (_conf != null) File.WriteAllBytes(WgOps.ConfigPath, _conf);
            else File.Delete(WgOps.ConfigPath);
        }

        private static Guid Cond(string name) => (Guid)typeof(KillSwitchWfp).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private static readonly Guid RemotePort = Cond("CondRemotePort"), LocalPort = Cond("CondLocalPort"),
            Protocol = Cond("CondProtocol"), RemoteAddress = Cond("CondRemoteAddress");

        /// <summary>A filter as the engine holds it: permit or block, and its conditions by field (type, inline value).</summary>
        private sealed class Rule
        {
            public bool Permit;
            public readonly Dictionary<Guid, (uint Type, ulong Value)> Conds = new Dictionary<Guid, (uint, ulong)>();
            public ulong? this[Guid field] => Conds.TryGetValue(field, out var c) ? c.Value : (ulong?)null;
        }

        [DllImport("fwpuclnt.dll")] private static extern uint FwpmEngineOpen0(IntPtr server, uint authn, IntPtr identity, IntPtr session, out IntPtr engine);
        [DllImport("fwpuclnt.dll")] private static extern uint FwpmFilterGetByKey0(IntPtr engine, ref Guid key, out IntPtr filter);
        [DllImport("fwpuclnt.dll")] private static extern void FwpmFreeMemory0(ref IntPtr p);

        /// <summary>The filters under one group of the kill switch's keys.</summary>
        private static List<Rule> Rules(short group)
        {
            var keyOf = typeof(KillSwitchWfp).GetMethod("Key", BindingFlags.NonPublic | BindingFlags.Static);
            FwpmEngineOpen0(IntPtr.Zero, 10, IntPtr.Zero, IntPtr.Zero, out IntPtr engine);
            var rules = new List<Rule>();
            for (int i = 0; i < 64; i++)
            {
                var key = (Guid)keyOf.Invoke(null, new object[] { group, i });
                if (FwpmFilterGetByKey0(engine, ref key, out IntPtr f) != 0) continue;
                var rule = new Rule { Permit = Marshal.ReadInt32(f, 128) == 0x1002 };
                IntPtr conds = Marshal.ReadIntPtr(f, 120);
                for (int c = 0; c < Marshal.ReadInt32(f, 112); c++)
                {
                    IntPtr cond = conds + 40 * c;
                    rule.Conds[Marshal.PtrToStructure<Guid>(cond)] = ((uint)Marshal.ReadInt32(cond, 24), (ulong)Marshal.ReadInt64(cond, 32));
                }
                rules.Add(rule);
                FwpmFreeMemory0(ref f);
            }
            return rules;
        }

        private static bool IsLockdown() => (bool)Service.Data(new { cmd = "lockdown-status" })["active"];

        [Fact]
        public void KillSwitchFiltersComeAndGo()
        {
            Service.Data(new { cmd = "ks-enable", allowLan = false, dnsLeak = false });
            var rules = Rules(KillSwitch);
            Assert.Contains(rules, r => !r.Permit && r.Conds.Count == 0);
            Assert.Contains(rules, r => r.Permit && r[LocalPort] == 68);
            Assert.Contains(rules, r => r.Permit && r[Protocol] == 17 && r[RemotePort] == 51820 && r[RemoteAddress] == 0xC6336407);
            Assert.DoesNotContain(rules, r => r[RemotePort] == 53 || r.Conds.Values.Any(c => c.Type == 0x100));

            Service.Data(new { cmd = "ks-enable", allowLan = true, dnsLeak = true });
            rules = Rules(KillSwitch);
            int Ranges(uint type) => rules.Count(r => r.Permit && r.Conds.TryGetValue(RemoteAddress, out var c) && c.Type == type);
            Assert.Equal(8, Ranges(0x100));
            Assert.Equal(4, Ranges(0x101));
            Assert.Contains(rules, r => !r.Permit && r[RemotePort] == 53);
            Assert.Contains(rules, r => r.Permit && r[RemotePort] == 53 && r[RemoteAddress] == 0x0A400001);

            Service.Data(new { cmd = "ks-disable" });
            Assert.Empty(Rules(KillSwitch));
        }

        [Fact]
        public void TcpPermitStandsBesideTheKillSwitch()
        {
            Service.Data(new { cmd = "ks-enable" });
            Service.Data(new { cmd = "ks-permit-tcp", ip = "203.0.113.5", port = 443 });
            Service.Data(new { cmd = "ks-permit-tcp", ip = "2001:db8::5", port = 8443 });
            var permits = Rules(TcpPermit);
            Assert.Contains(permits, r => r.Permit && r[Protocol] == 6 && r[RemotePort] == 443 && r[RemoteAddress] == 0xCB007105);
            Assert.Contains(permits, r => r.Permit && r[RemotePort] == 8443 && r.Conds[RemoteAddress].Type == 11);
            Service.Data(new { cmd = "ks-disable" });
            Assert.Empty(Rules(TcpPermit));
        }

        [Fact]
        public void LockdownKeepsDhcpOnlyWhenAllowed()
        {
            Service.Data(new { cmd = "lockdown-enable", allowDhcp = false });
            Assert.True(IsLockdown());
            Assert.DoesNotContain(Rules(Lockdown), r => r[LocalPort] == 68);
            Service.Data(new { cmd = "lockdown-enable" });
            Assert.Contains(Rules(Lockdown), r => r.Permit && r[LocalPort] == 68);
            Service.Data(new { cmd = "lockdown-disable" });
            Assert.False(IsLockdown());
            Assert.Empty(Rules(Lockdown));
        }

        [Fact]
        public void FwCleanupTakesTheKillSwitchOut()
        {
            Service.Data(new { cmd = "ks-enable" });
            Service.Data(new { cmd = "lockdown-enable" });
            // The netsh batch after the WFP part needs cmd.exe, which only Windows has.
            Service.Send(new { cmd = "fw-cleanup" });
            Assert.Empty(Rules(KillSwitch));
            Assert.True(IsLockdown());
        }

        [Fact]
        public void StartupSweepDropsADeadSessionsKillSwitchButKeepsLockdown()
        {
            Service.Data(new { cmd = "ks-enable" });
            Service.Data(new { cmd = "ks-permit-tcp", ip = "203.0.113.5", port = 443 });
            Service.Data(new { cmd = "lockdown-enable" });
            PipeServer.Start();
            PipeServer.Stop();
            Assert.Empty(Rules(KillSwitch));
            Assert.Empty(Rules(TcpPermit));
            Assert.True(IsLockdown());
        }
    }
}
