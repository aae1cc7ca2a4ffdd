/*
 * Clears the kill switch and reports whether one is in place. Cleanup turns off the WFP filters
 * through KillSwitchWfp and deletes a fixed set of named Windows Firewall rules in a single batch.
 * HasKillSwitchRules counts either the active WFP filters or the netsh block-all rule as present,
 * and RuleExists checks a rule by running netsh and reading its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SyraRex.Wfp;

namespace SyraRex.Ops
{
    // WFP-based kill switch.
    internal static class FwOps
    {
        public static void Cleanup()
        {
            // WFP is disabled before the seven rule deletions (five kill-switch suffixes plus two
            // IPv6 rules). Each deletion sends its output to nul, so a rule that does not exist
            // adds no output and the batch goes on.
            KillSwitchWfp.Disable();
            var list = new List<string>();
            foreach (var n in new[] { "BlockAll", "LAN", "WG", "DNSBlock", "DNSBlockTcp" })
            {
                list.Add("netsh advfirewall firewall delete rule name=\"WelroVel-KillSwitch-" + n + "\" >nul 2>&1");
            }
            list.Add("netsh advfirewall firewall delete rule name=\"WelroVel-IPv6Block-Out\" >nul 2>&1");
            list.Add("netsh advfirewall firewall delete rule name=\"WelroVel-IPv6Block-In\" >nul 2>&1");
            KsOps.RunBatch(list);
        }

        public static bool HasKillSwitchRules()
        {
            // Of the netsh rules, only the BlockAll rule is checked, as a marker for the rest.
            return KillSwitchWfp.IsActive || RuleExists("WelroVel-KillSwitch-BlockAll");
        }

        /// <summary>
        /// Returns true only when netsh exits with 0 within 4 s and its output contains "Rule
        /// Name", ignoring case. A failed launch, a timeout or any exception returns false.
        /// </summary>
        private static bool RuleExists(string name)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh.exe", "advfirewall firewall show rule name=\"" + name + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (var p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        return false;
                    }
                    var sb = new System.Text.StringBuilder();
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) { sb.Append(e.Data); } };
                    p.BeginOutputReadLine();
                    if (!p.WaitForExit(4000))
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch { }
                        return false;
                    }
                    // The timed wait can return before the last output events have run; this
                    // one waits for them.
                    p.WaitForExit();
                    return p.ExitCode == 0 && sb.ToString().IndexOf("Rule Name", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
