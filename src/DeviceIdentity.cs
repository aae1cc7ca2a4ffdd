/*
 * Gives the install a stable device id. The first call either reads the id from a text file in the
 * shared state folder or makes a new GUID and writes it there. Every later call in the process
 * returns the cached value under the same lock.
 */
using System;
using System.IO;

namespace SyraRex
{
    /// <summary>
    /// Install-scoped device id: made once, kept under CommonApplicationData\WelroVel, and the
    /// same after a restart.
    /// </summary>
    internal static class DeviceIdentity
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelroVel", "device-id.txt");
        private static readonly object _lock = new object();
        private static string _id;

        public static string EnsureAndGet()
        {
            lock (_lock)
            {
                if (_id != null) return _id;
                if (File.Exists(FilePath))
                {
                    string stored = File.ReadAllText(FilePath).Trim();
                    // An empty or whitespace-only file counts as absent, so execution falls
                    // through and a fresh id is written over it.
                    if (stored.Length > 0) return _id = stored;
                }
                string id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, id);
                Log.Write("device-id: created");
                return _id = id;
            }
        }
    }
}
