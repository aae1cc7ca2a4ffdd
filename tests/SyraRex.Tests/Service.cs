using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyraRex.Tests
{
    /// <summary>
    /// Sends a request line through PipeServer's own dispatch, as a pipe request goes, and
    /// answers a thrown error as the pipe loop does.
    /// </summary>
    internal static class Service
    {
        public static readonly string StateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelroVel");
        private static readonly MethodInfo Dispatch =
            typeof(PipeServer).GetMethod("DispatchWithLock", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>A file of the repository's stubs/ folder.</summary>
        public static string Stub(params string[] path)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", Path.Combine(path));
        }

        /// <summary>Each test starts from no state files.</summary>
        public static void ClearState()
        {
            if (Directory.Exists(StateDir)) Directory.Delete(StateDir, true);
        }

        public static JObject Send(string line)
        {
            try { return JObject.Parse((string)Dispatch.Invoke(null, new object[] { line })); }
            catch (TargetInvocationException ex)
            {
                return new JObject { ["ok"] = false, ["err"] = ex.InnerException.Message };
            }
        }

        public static JObject Send(object request) => Send(JObject.FromObject(request).ToString(Formatting.None));

        public static JObject Data(object request)
        {
            var resp = Send(request);
            Assert.True((bool)resp["ok"], resp.ToString(Formatting.None));
            return (JObject)resp["data"] ?? new JObject();
        }
    }

    /// <summary>
    /// Keeps the state files under CommonApplicationData\WelroVel as they were before the run.
    /// </summary>
    public sealed class StateFiles : IDisposable
    {
        private readonly string _backup = Path.Combine(Path.GetTempPath(), "welrovel-" + Guid.NewGuid().ToString("N"));
        private readonly bool _existed = Directory.Exists(Service.StateDir);

        public StateFiles()
        {
            if (_existed) Copy(Service.StateDir, _backup);
        }

        public void Dispose()
        {
            if (Directory.Exists(Service.StateDir)) Directory.Delete(Service.StateDir, true);
            if (!_existed) return;
            Copy(_backup, Service.StateDir);
            Directory.Delete(_backup, true);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }

    [CollectionDefinition("service")]
    public sealed class ServiceCollection : ICollectionFixture<StateFiles> { }
}
