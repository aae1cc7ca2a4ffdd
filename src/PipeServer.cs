/*
 * Runs the privileged side of a local named-pipe protocol: Start launches four worker threads, an
 * idle watchdog and a series of startup clean-up and restore steps, and Stop sets a shared stop
 * flag and wakes the workers. Each worker serves one connection at a time. It checks that the
 * connecting process is the expected UI executable, by path or by a matching Authenticode signer,
 * then reads one bounded newline-terminated JSON request and writes one single-line JSON reply.
 * Requests other than ping and status are serialized through one lock before DispatchParsed routes
 * them to the tunnel, firewall, proxy-bridge and peer-sharing operations. Workers stamp the time
 * of every accepted connection, and the watchdog reads that time to decide when stale kill-switch
 * rules may be removed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using SyraRex.Ops;

namespace SyraRex
{
    internal static class PipeServer
    {
        /// <summary>
        /// Every worker creates its pipe instance under this name, and Stop connects to it as a
        /// client to unblock them.
        /// </summary>
        public const string PipeName = "SyraRex";
        /// <summary>
        /// Set by Stop and polled by the worker and watchdog loops; volatile so a write on one
        /// thread is seen by the others without a lock.
        /// </summary>
        private static volatile bool _stop;
        /// <summary>
        /// Keeps the worker threads referenced; it is sized by WorkerCount, which as a constant can
        /// be used here even though it is declared below.
        /// </summary>
        private static readonly Thread[] _workers = new Thread[WorkerCount];
        private const int WorkerCount = 4;
        /// <summary>
        /// Serializes every command except ping and status, so at most one state-changing operation
        /// runs at a time across all workers.
        /// </summary>
        private static readonly object _mutatingLock = new object();
        /// <summary>
        /// Upper bound, in raw bytes read from the pipe, for one request; larger requests get a
        /// "request too large" reply.
        /// </summary>
        private const int MaxRequestBytes = 65536;

        // Idle-watchdog state: last-activity timestamp + background thread.
        private static long _lastClientTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Started once by Start. The activity ticks above are seeded at type initialization, so
        /// the first minute after load counts as recent activity. They are read and written through
        /// Interlocked so the 64-bit value is never seen half-written.
        /// </summary>
        private static Thread _watchdog;

        // P/Invoke for client-PID resolution.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr hPipe, out uint pid);

        // P/Invoke for client-image verification (QUERY_LIMITED needs no admin on
        // the *caller*; the service runs as SYSTEM anyway).
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// Opened with limited-query rights only, which is enough for QueryFullProcessImageNameW;
        /// the handle must be released with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// Called with flags 0, so the path comes back in Win32 form; size holds the buffer
        /// capacity on input and the written length on output.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(
            IntPtr h, int flags, System.Text.StringBuilder buf, ref int size);
        /// <summary>
        /// Returns 0 when the file's signature verifies under the given action; the WINTRUST_DATA
        /// class instance is marshalled as a pointer to its fields.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Laid out to match the native structure; cbStruct records its size so the API can tell
        /// which fields are present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Passed by reference to WinVerifyTrust; only the fields set in IsSignatureValid carry
        /// values, and the rest stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WINTRUST_DATA
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile; // WINTRUST_FILE_INFO* when dwUnionChoice == 1
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Workers and the watchdog start before the clean-up and restore steps, so the pipe can
        /// already accept requests while those steps run. Each step sits in its own try, so a
        /// failure is logged and the next step still runs.
        /// </summary>
        public static void Start()
        {
            _stop = false;
            // Pre-resolve the install-scoped device id once early so the GUI's
            // first DeviceIdentity call returns instantly.
            try { DeviceIdentity.EnsureAndGet(); } catch (Exception ex) { Log.Write("device-id init: " + ex.Message); }
            // The workers are background threads, so they never keep the process alive on exit.
            for (int i = 0; i < WorkerCount; i++)
            {
                var t = new Thread(Loop) { IsBackground = true, Name = "SyraRex-Pipe-" + i };
                _workers[i] = t;
                t.Start();
            }
            _watchdog = new Thread(WatchdogLoop) { IsBackground = true, Name = "SyraRex-Watchdog" };
            _watchdog.Start();

            // Stale-rule sweep: drop leftover filtering rules that no live
            // session will ever clean up.
            try
            {
                // Reconciles filtering-layer rules against whether the tunnel is running. The
                // FwOps check below queries the tunnel state again and handles its own kill-switch
                // rules separately.
                Wfp.KillSwitchWfp.ReconcileOnStartup(WgOps.IsRunning());
                // If the tunnel is currently down, leftover kill-switch rules must come out.
                if (!WgOps.IsRunning() && FwOps.HasKillSwitchRules())
                {
                    Log.Write("startup: stale kill-switch rules with no tunnel, cleaning up");
                    FwOps.Cleanup();
                }
            }
            catch (Exception ex) { Log.Write("startup cleanup err: " + ex); }

            // Restore FriendlyIP state after a service restart. Without
            // ResumeFriendlyIPHostIfEnabled() a restart would orphan host mode.
            try { FriendlyIPRelays.Start(); }
            catch (Exception ex) { Log.Write("FriendlyIPRelays startup: " + ex.Message); }
            try { ResumeFriendlyIPHostIfEnabled(); }
            catch (Exception ex) { Log.Write("FriendlyIP resume: " + ex.Message); }
            try { FriendlyIPInvite.EnsureHostAnchor(); }
            catch (Exception ex) { Log.Write("FriendlyIP EnsureHostAnchor: " + ex.Message); }
            try { FriendlyIPDirectory.Start(); }
            catch (Exception ex) { Log.Write("FriendlyIP directory startup: " + ex.Message); }
        }

        /// <summary>
        /// On service startup, provision the FriendlyIP identity from
        /// persistent state and (if the user previously turned on "Allow
        /// friends to use my connection") restart host mode + the invite
        /// poller.
        /// </summary>
        private static void ResumeFriendlyIPHostIfEnabled()
        {
            // fresh is computed before EnsureProvisioned fills in the identity, so it is true only
            // when this startup created the host id or public key. An existing identity keeps
            // whatever publish choice it already had.
            FriendlyIPIdentity.Mutate(s =>
            {
                bool fresh = (s.HostId == null || s.Ed25519PubKey == null);
                FriendlyIPIdentity.EnsureProvisioned(s);
                // As in peer-host-enable, only a hosting device's first-time identity is listed
                // publicly, so a publish-off survives a restart.
                if (s.HostEnabled && fresh && !s.PublicListed)
                    s.PublicListed = true;
            });
            // Reloads the state after the mutation instead of reusing the callback's object, and
            // returns quietly when no state exists or hosting is off.
            var state = FriendlyIPIdentity.Load();
            if (state == null || !state.HostEnabled) return;
            // Defensive: if HostId is still missing or too short, skip auto-resume.
            if (state.HostId == null || state.HostId.Length < 8)
            {
                Log.Write("FriendlyIP resume: HostEnabled=true but identity not provisioned, skipping");
                return;
            }
            try
            {
                // Hosting and its invite poller are restarted only here. A failure in either is
                // logged and leaves HostEnabled set, so the next service start tries again.
                FriendlyIPOps.HostStart();
                FriendlyIPInvite.StartHostPoller();
                // The host id is logged in standard base64, the same form peer-friend-from-link
                // returns.
                Log.Write("FriendlyIP resume: host mode restored (hostId=" +
                          Convert.ToBase64String(state.HostId) + ")");
            }
            catch (Exception ex)
            {
                Log.Write("FriendlyIP resume: HostStart failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Every 15 seconds, removes kill-switch firewall rules only when no client has connected
        /// for at least 60 seconds, the tunnel is down and such rules exist. Example: last
        /// connection 75 s ago, tunnel stopped, rules present gives idleSec 75, so Cleanup runs; at
        /// 40 s idle it skips. The outer catch keeps the loop alive after any exception.
        /// </summary>
        private static void WatchdogLoop()
        {
            while (!_stop)
            {
                try
                {
                    Thread.Sleep(15_000);
                    // Rechecks the flag after the sleep, so a Stop during the 15-second wait ends
                    // the loop without one last cleanup.
                    if (_stop) break;
                    // The tick difference divided by ticks per second gives whole idle seconds,
                    // truncated.
                    long idleSec = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastClientTicks)) / TimeSpan.TicksPerSecond;
                    if (idleSec < 60) continue;
                    // A running tunnel keeps the rules, however long the pipe has been idle.
                    if (WgOps.IsRunning()) continue;
                    if (!FwOps.HasKillSwitchRules()) continue;
                    Log.Write($"watchdog: tunnel down + rules present (idle {idleSec}s), cleaning up");
                    try { FwOps.Cleanup(); } catch (Exception ex) { Log.Write("watchdog cleanup err: " + ex); }
                }
                catch { /* never let the watchdog die */ }
            }
        }

        /// <summary>
        /// Sets the flag first so that workers woken below see it and exit, then stops the proxy
        /// bridge, the friend session and the host poller, each on a best-effort basis. It returns
        /// without joining any thread.
        /// </summary>
        public static void Stop()
        {
            _stop = true;
            // Tear down the proxy-bridge listener first. Best-effort.
            try { ProxyBridgeOps.Shutdown(); } catch { }
            // Same for FriendlyIP.
            try { FriendlyIPOps.FriendStop(); } catch (Exception ex) { Log.Write("PipeServer.Stop FriendStop: " + ex.Message); }
            try { FriendlyIPInvite.StopHostPoller(); } catch { }
            // Wake pipe workers blocked in WaitForConnection.
            for (int i = 0; i < 6; i++)
            {
                // Each attempt waits up to 300 ms and any failure is ignored. A worker that
                // accepts the connection breaks out before stamping activity or reading, and the
                // client here is disposed at once.
                try { using (var c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) c.Connect(300); }
                catch { }
            }
        }

        /// <summary>
        /// Grants read and write to interactively logged-on users and full control to LocalSystem
        /// and Administrators; accounts outside these groups cannot open the pipe. A connected
        /// client must still pass VerifyCaller.
        /// </summary>
        private static PipeSecurity BuildSecurity()
        {
            var sec = new PipeSecurity();
            var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            sec.AddAccessRule(new PipeAccessRule(interactive, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));
            return sec;
        }

        /// <summary>
        /// Each iteration creates one pipe instance, serves exactly one request and response on it,
        /// then disposes it before creating the next, so the four workers together serve up to four
        /// clients at once. Exceptions from creating, waiting or reading are logged unless
        /// stopping, followed by a 100 ms pause so a persistent failure does not spin the CPU.
        /// </summary>
        private static void Loop()
        {
            while (!_stop)
            {
                try
                {
                    // Build a fresh security descriptor for each pipe instance.
                    var sec = BuildSecurity();
                    // MaxAllowedServerInstances lets all four workers hold instances under one
                    // name at once; with no async option, WaitForConnection and Read block the
                    // worker thread.
                    using (var srv = new NamedPipeServerStream(PipeName,
                        PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.None,
                        inBufferSize: 4096, outBufferSize: 4096, pipeSecurity: sec))
                    {
                    // Blocks until a client connects; Stop relies on its wake-up connections to
                    // return from here.
                    srv.WaitForConnection();
                    if (_stop) break;
                    // The shutdown wake-up connection never resets the idle timer (we break above).
                    Interlocked.Exchange(ref _lastClientTicks, DateTime.UtcNow.Ticks);

                    // Verify the caller is the signed UI before we process the
                    // request at all.
                    if (!VerifyCaller(srv, out var rejectReason))
                    {
                        Log.Write("rejected pipe caller: " + (rejectReason ?? "?"));
                        // A rejected caller still gets an error reply line, so its read does not
                        // hang until the pipe closes.
                        var rej = Err("unauthorized caller");
                        try
                        {
                            // leaveOpen keeps the pipe open after the writer is disposed, so
                            // WaitForPipeDrain can still run; the outer using disposes the pipe.
                            using (var rw = new StreamWriter(srv, new UTF8Encoding(false), 4096, true)
                                { AutoFlush = true })
                                rw.WriteLine(rej);
                            try { srv.WaitForPipeDrain(); } catch { }
                        }
                        catch { }
                    }
                    else
                    {
                    // Null means the size limit was exceeded. An empty string, from a client that
                    // closed without sending, falls through to dispatch and becomes a bad json
                    // reply.
                    string reqLine = ReadLineBounded(srv, MaxRequestBytes);
                    string resp = null;
                    if (reqLine == null) resp = Err("request too large");
                    else
                    {
                        // Failures from an operation are logged in full but reported to the client
                        // only as SafeMessage's short summary.
                        try { resp = DispatchWithLock(reqLine); }
                        catch (Exception ex) { Log.Write("op failed: " + ex); resp = Err(SafeMessage(ex)); }
                    }
                    try
                    {
                        using (var w = new StreamWriter(srv, new UTF8Encoding(false), 4096, leaveOpen: true)
                            { AutoFlush = true })
                            w.WriteLine(resp);
                        // Waits until the client has read the reply, so disposing the pipe does
                        // not discard unread data; errors here only mean the client left.
                        try { srv.WaitForPipeDrain(); } catch { }
                    }
                    catch { /* client may have closed early */ }
                    }
                    } // srv
                }
                catch (Exception ex)
                {
                    if (!_stop) Log.Write("pipe error: " + ex.Message);
                    if (!_stop) Thread.Sleep(100);
                }
            }
        }

        // Identify the connecting client process, verify it is the signed UI
        // (path-match OR valid Authenticode + publisher cert thumbprint
        // matching our own signer). Without this check any local user could
        // drive the privileged ops via the pipe.
        private static bool VerifyCaller(NamedPipeServerStream srv, out string reason)
        {
            reason = null;
            try
            {
                // Resolves the client's process id from the server end of the pipe; a pid of 0
                // counts as a failure.
                uint pid;
                if (!GetNamedPipeClientProcessId(srv.SafePipeHandle.DangerousGetHandle(), out pid) || pid == 0)
                { reason = "no client pid"; return false; }

                IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero)
                { reason = "openprocess " + Marshal.GetLastWin32Error(); return false; }
                // The finally closes the process handle on every return path after OpenProcess
                // succeeded.
                try
                {
                    // A 1024-character buffer; len goes in as the capacity and comes back as the
                    // number of characters written, which ToString uses to cut the path.
                    var sb = new System.Text.StringBuilder(1024);
                    int len = sb.Capacity;
                    if (!QueryFullProcessImageNameW(h, 0, sb, ref len))
                    { reason = "queryimg " + Marshal.GetLastWin32Error(); return false; }
                    string img = sb.ToString(0, len);

                    // Path-match: must be <service-dir>\WelroVel.exe
                    string svcDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                    // The trusted path is the UI executable in the same directory as this
                    // service's assembly; GetFullPath on both sides normalizes relative segments
                    // before the case-insensitive comparison.
                    string expected = Path.Combine(svcDir, "WelroVel.exe");
                    if (string.Equals(Path.GetFullPath(img), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
                        return true;

                    // Not a path-match. Fail closed unless the binary has the
                    // expected name, a valid Authenticode signature AND its
                    // signer thumbprint matches our own signer.
                    if (!string.Equals(Path.GetFileName(img), "WelroVel.exe", StringComparison.OrdinalIgnoreCase))
                    { reason = "untrusted: " + img; return false; }
                    // A binary with the right file name in another location must pass both
                    // remaining checks: a valid signature, and a signer certificate whose
                    // thumbprint equals the one on this service's own file.
                    if (!IsSignatureValid(img))
                    { reason = "caller not signed: " + img; return false; }
                    // If this service's own file is unsigned, ourThumb is null and every caller
                    // outside the service directory is rejected.
                    string callerThumb = GetSignerThumbprint(img);
                    string ourThumb = GetSignerThumbprint(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    if (callerThumb == null || ourThumb == null || callerThumb != ourThumb)
                    { reason = "caller signer mismatch: " + img; return false; }
                    return true;
                }
                finally { CloseHandle(h); }
            }
            catch (Exception ex) { reason = "verify err: " + ex.Message; return false; }
        }

        /// <summary>
        /// Asks WinVerifyTrust to verify the file's embedded signature with no UI and no revocation
        /// checking. The file-info struct is copied into unmanaged memory because WINTRUST_DATA
        /// refers to it only by pointer. Its path field points to a separate unmanaged copy of the
        /// path string, and both blocks are freed in finally. Any exception counts as unsigned.
        /// </summary>
        private static bool IsSignatureValid(string path)
        {
            IntPtr pFileInfo = IntPtr.Zero;
            IntPtr pPath = IntPtr.Zero;
            try
            {
                pPath = Marshal.StringToHGlobalUni(path);
                var fileInfo = new WINTRUST_FILE_INFO { pcwszFilePath = pPath };
                pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
                // fDeleteOld is false because the newly allocated block holds no earlier structure
                // to release.
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                var wtd = new WINTRUST_DATA
                {
                    dwUIChoice = 2,           // WTD_UI_NONE
                    fdwRevocationChecks = 0,  // WTD_REVOKE_NONE
                    dwUnionChoice = 1,        // WTD_CHOICE_FILE
                    pFile = pFileInfo,
                    dwStateAction = 0,        // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x00000010  // WTD_CACHE_ONLY_URL_RETRIEVAL
                };

                // Zero means the signature verified; any other value, including the one for an
                // unsigned file, returns false.
                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, wtd);
                return result == 0;
            }
            catch { return false; }
            finally
            {
                if (pFileInfo != IntPtr.Zero)
                {
                    // The struct holds only integer and pointer fields, so DestroyStructure frees
                    // nothing itself; the path string behind pcwszFilePath is released on its own
                    // below.
                    try { Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO)); } catch { }
                    Marshal.FreeHGlobal(pFileInfo);
                }
                if (pPath != IntPtr.Zero) Marshal.FreeHGlobal(pPath);
            }
        }

        /// <summary>
        /// Reads the signer certificate from the file's Authenticode signature and returns its
        /// thumbprint as a hex string. An unsigned or unreadable file yields null, which
        /// VerifyCaller treats as a mismatch.
        /// </summary>
        private static string GetSignerThumbprint(string path)
        {
            try
            {
                using (var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path)))
                {
                    return cert.Thumbprint;
                }
            }
            catch { return null; }
        }

        // ----- Request dispatch ------------------------------------------------

        private static string DispatchWithLock(string line)
        {
            // Parses the request line as a JSON object. Any parse failure, including an empty line
            // or a JSON array, returns a bad json reply without taking the lock.
            Newtonsoft.Json.Linq.JObject req;
            try { req = Newtonsoft.Json.Linq.JObject.Parse(line); }
            catch { return Err("bad json"); }
            // A missing cmd becomes an empty string, which reaches the switch and returns unknown
            // cmd.
            string cmd = (string)req["cmd"] ?? "";
            // ping and status skip the lock, so they stay responsive while a long operation holds
            // it on another worker.
            if (cmd == "ping" || cmd == "status") return DispatchParsed(cmd, req);
            lock (_mutatingLock) { return DispatchParsed(cmd, req); }
        }

        // Byte-bounded reader - prevents a malicious pipe client from
        // streaming gigabytes with no newline to OOM the service.
        private static string ReadLineBounded(Stream s, int maxBytes)
        {
            // Reads 4096-byte chunks until the first newline and returns the text before it, minus
            // a trailing carriage return. The raw byte count is checked before each chunk is
            // scanned, so with the 65536 limit the 17th full chunk (69632 bytes) returns null even
            // if its newline comes early. Bytes after the newline are dropped, which suits one
            // request per connection. At end of stream the collected text is returned, or an empty
            // string.
            var buf = new byte[4096];
            var sb = new StringBuilder();
            int totalBytes = 0;
            var dec = new UTF8Encoding(false).GetDecoder();
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                totalBytes += n;
                if (totalBytes > maxBytes) return null;
                // The decoder keeps partial multi-byte sequences across reads.
                var chars = new char[dec.GetCharCount(buf, 0, n, flush: false)];
                dec.GetChars(buf, 0, n, chars, 0, flush: false);
                for (int i = 0; i < chars.Length; i++)
                {
                    char ch = chars[i];
                    if (ch == '\n') return sb.ToString().TrimEnd('\r');
                    sb.Append(ch);
                    if (sb.Length > maxBytes) return null;
                }
            }
            return sb.Length == 0 ? "" : sb.ToString();
        }

        // Return only a short, single-line summary of the exception to the
        // pipe caller. The full exception stays in the file log.
        private static string SafeMessage(Exception ex)
        {
            // Keeps only the first line and at most 200 characters. Example: "Access denied\r\n
            // at ..." becomes "Access denied", and a null, empty or whitespace message becomes
            // "operation failed". A message that starts with a newline is not cut at it.
            string m = ex.Message ?? "";
            int nl = m.IndexOf('\n');
            if (nl > 0) m = m.Substring(0, nl).TrimEnd('\r');
            if (m.Length > 200) m = m.Substring(0, 200);
            return string.IsNullOrWhiteSpace(m) ? "operation failed" : m;
        }

        /// <summary>
        /// Builds compact JSON such as {"ok":true} or {"ok":true,"data":{...}} with no line breaks,
        /// so WriteLine sends each reply as exactly one line.
        /// </summary>
        private static string Ok(Newtonsoft.Json.Linq.JObject data = null)
        {
            var o = new Newtonsoft.Json.Linq.JObject { ["ok"] = true };
            if (data != null) o["data"] = data;
            return o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Same shape with ok set to false and an err text; a null message becomes an empty string.
        /// </summary>
        private static string Err(string msg) =>
            new Newtonsoft.Json.Linq.JObject { ["ok"] = false, ["err"] = msg ?? "" }
                .ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// Maps each command name to one operation and returns its reply; missing request fields
        /// fall back to the default written beside each cast. Exceptions from the operations are
        /// not caught here and reach Loop, which replies with a short error.
        /// </summary>
        private static string DispatchParsed(string cmd, Newtonsoft.Json.Linq.JObject req)
        {
            switch (cmd)
            {
                case "ping":
                    return Ok();

                case "get-device-id":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["deviceId"] = DeviceIdentity.EnsureAndGet() });

                case "status":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["wgRunning"] = WgOps.IsRunning() });

                case "wg-stats":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["handshakeAgeSec"] = WgOps.LatestHandshakeAgeSec() });

                case "wg-diag":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["report"] = WgOps.Diagnose() });

                case "wg-start":
                    // A missing conf is passed on as an empty string rather than rejected here.
                    WgOps.Start((string)req["conf"] ?? "");
                    return Ok();

                case "wg-swap":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["swapped"] = WgOps.TrySwap((string)req["conf"] ?? "") });

                case "wg-idle-swap":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["swapped"] = WgOps.TryIdleSwap() });

                case "wg-stop":
                    WgOps.Stop();
                    return Ok();

                case "ks-enable":
                    // Both kill-switch options default to off when absent or null.
                    KsOps.Enable((bool?)req["allowLan"] ?? false, (bool?)req["dnsLeak"] ?? false);
                    return Ok();

                case "ks-disable":
                    KsOps.Disable();
                    return Ok();

                case "ks-permit-tcp":
                    // A missing ip is passed as an empty string and a missing port as 0; neither
                    // is checked here.
                    Wfp.KillSwitchWfp.PermitTcpEndpoint((string)req["ip"] ?? "", (int?)req["port"] ?? 0);
                    return Ok();

                case "lockdown-enable":
                    // Unlike the other flags, allowDhcp defaults to true when absent.
                    Wfp.KillSwitchWfp.EnableLockdown((bool?)req["allowDhcp"] ?? true);
                    return Ok();

                case "lockdown-disable":
                    Wfp.KillSwitchWfp.DisableLockdown();
                    return Ok();

                case "lockdown-status":
                    return Ok(new Newtonsoft.Json.Linq.JObject
                    {
                        ["active"] = Wfp.KillSwitchWfp.IsLockdownActive
                    });

                case "fw-cleanup":
                    FwOps.Cleanup();
                    return Ok();

                case "proxy-bridge-ensure-binary":
                    Tun2SocksFetcher.EnsurePresent();
                    // present is reported as true only once EnsurePresent returns; if it throws,
                    // the client gets an error reply instead.
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["present"] = true });

                case "proxy-bridge-binary-status":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["present"] = Tun2SocksFetcher.IsPresent() });

                case "wstunnel-ensure-binary":
                    WsTunnelFetcher.EnsurePresent();
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["present"] = true, ["path"] = WsTunnelFetcher.WsTunnelExe });

                case "wstunnel-binary-status":
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["present"] = WsTunnelFetcher.IsPresent(), ["path"] = WsTunnelFetcher.WsTunnelExe });

                case "proxy-bridge-start":
                    // The port defaults to 5598 when absent, both here and in set-upstream.
                    ProxyBridgeOps.Start((string)req["ip"] ?? "", (int?)req["port"] ?? 5598, (string)req["token"] ?? "");
                    return Ok();

                case "proxy-bridge-set-upstream":
                    ProxyBridgeOps.SetUpstream((string)req["ip"] ?? "", (int?)req["port"] ?? 5598, (string)req["token"] ?? "");
                    return Ok();

                case "proxy-bridge-stop":
                    ProxyBridgeOps.Stop();
                    return Ok();

                case "proxy-bridge-shutdown":
                    ProxyBridgeOps.Shutdown();
                    return Ok();

                case "proxy-bridge-status":
                    return Ok(new Newtonsoft.Json.Linq.JObject
                    {
                        ["running"] = ProxyBridgeOps.IsRunning,
                        ["upstream"] = ProxyBridgeOps.ActiveUpstreamIp
                    });

                case "peer-host-stop":
                    FriendlyIPOps.HostStop();
                    return Ok();

                case "peer-friend-stop":
                    FriendlyIPOps.FriendStop();
                    return Ok();

                case "peer-friend-prewarm-discard":
                    FriendlyIPInvite.DiscardWarmFriendAnchor();
                    return Ok();

                case "peer-friend-prewarm":
                    FriendlyIPInvite.PrewarmFriendAnchor();
                    return Ok();

                case "peer-status":
                    // Null text fields are sent as empty strings, so the client always receives
                    // strings for them.
                    var st = FriendlyIPOps.GetStatus();
                    return Ok(new Newtonsoft.Json.Linq.JObject
                    {
                        ["running"]          = st.Running,
                        ["mode"]             = st.Mode,
                        ["socksActive"]      = st.SocksActive,
                        ["hostEnabled"]      = st.HostEnabled,
                        ["hostBridgeCount"]  = st.HostBridgeCount,
                        ["activeHostLabel"]  = st.ActiveHostLabel ?? "",
                        ["activeHostIp"]     = st.ActiveHostIp    ?? "",
                        ["activeHostCountryCode"] = st.ActiveHostCountryCode ?? "",
                        ["activeHostCountry"]= st.ActiveHostCountry ?? "",
                        ["activeHostCity"]   = st.ActiveHostCity   ?? ""
                    });

                case "peer-state":
                    var ps = FriendlyIPIdentity.Load();
                    return Ok(FriendlyIPIdentity.ToPublicJson(ps));

                // GUI hands us relay candidates. Wire shape: { "ips": ["host1", ...] }.
                case "peer-set-relay-candidates":
                    // A missing or non-array ips field yields an empty list, which is still passed
                    // to SetCandidates. Blank entries are dropped, and count reports the entries
                    // kept.
                    var ipsArr = req["ips"] as Newtonsoft.Json.Linq.JArray;
                    var candidates = new System.Collections.Generic.List<string>();
                    if (ipsArr != null)
                        foreach (var v in ipsArr)
                        {
                            string entry = (string)v;
                            if (!string.IsNullOrWhiteSpace(entry))
                                candidates.Add(entry);
                        }
                    FriendlyIPRelays.SetCandidates(candidates);

                    // Let a refresh recover a broken host anchor without
                    // restarting the service.
                    try { FriendlyIPInvite.EnsureHostAnchor(); } catch { }

                    return Ok(new Newtonsoft.Json.Linq.JObject { ["count"] = candidates.Count });

                // ===== FriendlyIP-Directory client commands =====
                // Mark this device's host identity as public; the background
                // publish loop picks it up on its next tick.
                case "peer-dir-publish-on":
                {
                    // Provisioning runs first, so a device that has never hosted has an identity
                    // to publish.
                    FriendlyIPIdentity.Mutate(s =>
                    {
                        FriendlyIPIdentity.EnsureProvisioned(s);
                        s.PublicListed = true;
                    });
                    return Ok();
                }

                case "peer-dir-publish-off":
                {
                    FriendlyIPIdentity.Mutate(s => s.PublicListed = false);
                    return Ok();
                }

                // Acknowledges at once without changing any state.
                case "peer-dir-publish-now":
                {
                    // The publish loop refreshes on its next tick.
                    return Ok();
                }

                case "peer-dir-roster":
                {
                    // Each roster entry becomes one JSON object; null text fields are sent as
                    // empty strings, while peerId and hostId are passed through as given.
                    var entries = FriendlyIPDirectory.GetRoster();
                    var arr = new Newtonsoft.Json.Linq.JArray();
                    foreach (var e in entries)
                    {
                        arr.Add(new Newtonsoft.Json.Linq.JObject
                        {
                            ["peerId"]       = e.PeerIdBase64,
                            ["hostId"]       = e.HostIdBase64,
                            ["label"]        = e.Label ?? "",
                            ["countryCode"]  = e.CountryCode ?? "",
                            ["country"]      = e.Country ?? "",
                            ["city"]         = e.City ?? "",
                            ["version"]      = e.Version ?? "",
                            ["issuedAt"]     = e.IssuedAt,
                            ["expiresAt"]    = e.ExpiresAt,
                            ["lastSeenUnix"] = e.LastReceivedUnix,
                            ["fromRelay"]    = e.FromRelay ?? ""
                        });
                    }
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["roster"] = arr });
                }

                case "peer-host-enable":
                    // Identity must be provisioned BEFORE HostStart.
                    FriendlyIPIdentity.Mutate(s =>
                    {
                        // Unlike the startup path, a freshly created identity is listed publicly
                        // here regardless of the earlier HostEnabled value.
                        bool fresh = (s.HostId == null || s.Ed25519PubKey == null);
                        FriendlyIPIdentity.EnsureProvisioned(s);
                        // First provisioning gets PublicListed=true.
                        if (fresh) s.PublicListed = true;
                    });
                    // HostStart runs before HostEnabled is stored, so if it throws the flag stays
                    // off and a service restart will not try to resume hosting; the poller starts
                    // only after the flag is saved.
                    FriendlyIPOps.HostStart();
                    var hs = FriendlyIPIdentity.Mutate(s => s.HostEnabled = true);
                    FriendlyIPInvite.StartHostPoller();
                    // The reply is the public view of the state returned by the Mutate that set
                    // HostEnabled.
                    return Ok(FriendlyIPIdentity.ToPublicJson(hs));

                case "peer-host-disable":
                    // The poller stops before the host, and a HostStop failure is swallowed, so
                    // HostEnabled is cleared in either case.
                    FriendlyIPInvite.StopHostPoller();
                    try { FriendlyIPOps.HostStop(); } catch { }
                    FriendlyIPIdentity.Mutate(s => s.HostEnabled = false);
                    return Ok();

                case "peer-host-regen-password":
                {
                    // Replaces the password with a new 10-character one and returns it; password
                    // protection is not switched on by this command.
                    var state = FriendlyIPIdentity.Mutate(s => s.Password = FriendlyIPCrypto.GenerateShortPassword(10));
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["password"] = state.Password });
                }

                case "peer-host-set-password-protection":
                {
                    bool pwOn = (bool?)req["enabled"] ?? false;
                    var state = FriendlyIPIdentity.Mutate(s => {
                        // Provisioning happens only when protection is turned on; turning it off
                        // just clears the flag.
                        if (pwOn) FriendlyIPIdentity.EnsureProvisioned(s);
                        s.PasswordProtection = pwOn;
                    });
                    return Ok(FriendlyIPIdentity.ToPublicJson(state));
                }

                case "peer-host-revoke-friend":
                {
                    string fid = (string)req["friendId"] ?? "";
                    bool found = false;
                    // found is set inside the callback and read after Mutate returns. A revoked
                    // entry stays in the list with its SOCKS token cleared.
                    FriendlyIPIdentity.Mutate(s =>
                    {
                        var f = s.Friends.Find(x => x.FriendId == fid);
                        if (f != null) { f.Revoked = true; f.SocksToken = null; found = true; }
                    });
                    if (!found) return Err("unknown friend");
                    return Ok();
                }

                case "peer-friend-connect":
                {
                    // Accept both base64url (no padding) and standard base64.
                    string hostIdB64 = (string)req["hostIdBase64"] ?? "";
                    string pwd       = (string)req["password"] ?? "";
                    string flabel    = (string)req["label"] ?? "";
                    byte[] hid;
                    try {
                        // Converts base64url to standard base64 and restores the padding. Example:
                        // an 8-byte id is 11 base64url characters, and 11 % 4 = 3 adds one "=" to
                        // make 12; a 16-byte id is 22 characters, and 22 % 4 = 2 adds "==". A
                        // length with remainder 1 is left as is and fails to decode.
                        string norm = hostIdB64.Replace('-', '+').Replace('_', '/');
                        int mod = norm.Length % 4;
                        if (mod == 2) norm += "==";
                        else if (mod == 3) norm += "=";
                        hid = Convert.FromBase64String(norm);
                    } catch { return Err("bad hostIdBase64"); }
                    // Only 8- or 16-byte host ids are accepted.
                    if (hid == null || (hid.Length != 8 && hid.Length != 16)) return Err("bad hostIdBase64");
                    var fres = FriendlyIPInvite.ConnectAsFriend(hid, pwd, flabel, 30000);
                    // Host refused the connection: report the reason instead of
                    // starting the friend session.
                    if (fres != null && fres.Rejected) return Ok(new Newtonsoft.Json.Linq.JObject {
                        ["rejected"]     = true,
                        ["rejectReason"] = fres.RejectReason ?? ""
                    });
                    // HostIdBase64 is stored as the client sent it, not in its normalized form.
                    FriendlyIPOps.FriendStart(new FriendlyIPOps.FriendConfig {
                        SessionId        = fres.SessionId,
                        RelayHost        = fres.RelayHost,
                        SocksUser        = fres.SocksUser,
                        SocksPassword    = fres.SocksPassword,
                        HostLabel        = fres.HostLabel,
                        HostIdBase64     = hostIdB64,
                        HostEgressIp     = fres.HostEgressIp,
                        HostCountryCode  = fres.HostCountryCode,
                        HostCountry      = fres.HostCountry,
                        HostCity         = fres.HostCity
                    });
                    // The session id goes back in standard base64, and null text fields become
                    // empty strings.
                    return Ok(new Newtonsoft.Json.Linq.JObject {
                        ["relayHost"]      = fres.RelayHost,
                        ["sessionId"]      = fres.SessionId == null ? "" : Convert.ToBase64String(fres.SessionId),
                        ["hostLabel"]      = fres.HostLabel ?? "",
                        ["hostEgressIp"]   = fres.HostEgressIp ?? "",
                        ["hostCountryCode"] = fres.HostCountryCode ?? "",
                        ["hostCountry"]    = fres.HostCountry      ?? "",
                        ["hostCity"]       = fres.HostCity         ?? ""
                    });
                }

                case "peer-friend-from-link":
                {
                    string link = (string)req["link"] ?? "";
                    // The id is returned in standard base64, which peer-friend-connect accepts
                    // after its normalization.
                    var id = FriendlyIPIdentity.HostIdFromShareLink(link);
                    if (id == null) return Err("bad share link");
                    return Ok(new Newtonsoft.Json.Linq.JObject { ["hostIdBase64"] = Convert.ToBase64String(id) });
                }
            }
            // Any unmatched name, including an empty one, ends here with the name echoed in the
            // error.
            return Err("unknown cmd: " + cmd);
        }
    }
}
