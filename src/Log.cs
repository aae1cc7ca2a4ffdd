/*
 * Appends timestamped lines to a log under the machine-wide application data folder, keeping one
 * ".1" backup once it passes a million bytes; all errors are swallowed.
 */
using System;
using System.IO;

namespace SyraRex {
    internal static class Log {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelroVel");
        private static readonly string File = Path.Combine(Dir, "service.log");
        private static readonly object _lock = new object();
        public static void Write(string line) {
            try {
                Directory.CreateDirectory(Dir);
                // Keeps the size check, rotation and append together across threads.
                lock (_lock) {
                    var fi = new FileInfo(File);
                    // The old backup is deleted first because File.Move fails when the target
                    // exists.
                    if (fi.Exists && fi.Length > 1000000) { try { System.IO.File.Delete(File + ".1"); } catch { } try { System.IO.File.Move(File, File + ".1"); } catch { } }
                    System.IO.File.AppendAllText(File, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n");
                }
            } catch { }
        }
    }
}
