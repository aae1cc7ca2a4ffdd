using System.IO;
using System.Reflection;

namespace SyraRex.Ops
{
    // On-demand fetch of tun2socks.exe (the proxy bridge), the sibling of WsTunnelFetcher: kept
    // out of the base install and pulled only when the proxy bridge is needed.
    //
    // Trust model: the pinned size and SHA-256 below are compiled into this service binary and
    // must be the shipped build's; anything that doesn't match them is deleted.
    internal static class Tun2SocksFetcher
    {
        private const string DownloadUrl =
            "https://dl.vpnvendor.example/tun2socks-windows-amd64.exe";
        // The shipped build's values belong here. This tree doesn't hold them, so until they are
        // pinned no download passes the checks.
        private const string ExpectedSha256 =
            "0000000000000000000000000000000000000000000000000000000000000000";
        private const long ExpectedSize = 0L;

        private static string AppDir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public static string Tun2SocksExe { get { return Path.Combine(AppDir, "tun2socks.exe"); } }

        /// <summary>
        /// A present file with the wrong size or hash counts as absent, so EnsurePresent will
        /// replace it.
        /// </summary>
        public static bool IsPresent() => WsTunnelFetcher.IsPresent(Tun2SocksExe, ExpectedSize, ExpectedSha256);

        // Blocking.
        public static void EnsurePresent() => WsTunnelFetcher.EnsurePresent(DownloadUrl, Tun2SocksExe, ExpectedSize, ExpectedSha256);
    }
}
