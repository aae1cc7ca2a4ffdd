using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SyraRex.Tests
{
    /// <summary>The relay stand-in of stubs/relay on 127.0.0.1, for one test class.</summary>
    public sealed class Relay : IDisposable
    {
        public const string Host = "127.0.0.1";
        private readonly Process _process;

        public Relay()
        {
            _process = Process.Start(new ProcessStartInfo("python3",
                "\"" + Service.Stub("relay", "relay.py") + "\" " + Host + " --country-code NL --country Netherlands --city Amsterdam")
            { UseShellExecute = false });
            for (int i = 0; i < 100 && !_process.HasExited; i++)
            {
                try { using (new TcpClient(Host, 8481)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("relay stand-in did not start (are its ports taken?)");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
