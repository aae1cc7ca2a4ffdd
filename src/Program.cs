using System.ServiceProcess;

namespace SyraRex
{
    /// <summary>
    /// The Windows service: its start and stop are the pipe server's.
    /// </summary>
    internal sealed class Program : ServiceBase
    {
        private static void Main()
        {
            Run(new Program { ServiceName = PipeServer.PipeName });
        }

        protected override void OnStart(string[] args)
        {
            Log.Write("service starting");
            PipeServer.Start();
        }

        protected override void OnStop()
        {
            PipeServer.Stop();
            Log.Write("service stopped");
        }
    }
}
