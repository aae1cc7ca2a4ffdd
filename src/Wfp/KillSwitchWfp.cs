using System;

namespace SyraRex.Wfp
{
    internal static class KillSwitchWfp
    {
        public static bool IsActive => throw new NotImplementedException();
        public static bool IsLockdownActive => throw new NotImplementedException();
        public static void Enable(bool allowLan, bool dnsLeak, string endpointIp, int endpointPort, string dnsIp) => throw new NotImplementedException();
        public static void Disable() => throw new NotImplementedException();
        public static void ReconcileOnStartup(bool tunnelRunning) => throw new NotImplementedException();
        public static void PermitTcpEndpoint(string ip, int port) => throw new NotImplementedException();
        public static void EnableLockdown(bool allowDhcp) => throw new NotImplementedException();
        public static void DisableLockdown() => throw new NotImplementedException();
        public static void AttachTunnelLuid(ulong luid) => throw new NotImplementedException();
        public static void DetachTunnelLuid() => throw new NotImplementedException();
    }
}
