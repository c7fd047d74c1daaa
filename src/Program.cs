/*
 * Chooses between a Windows Forms window and a console run, based only on whether the process got
 * any arguments. The TLS protocol setting is applied process-wide first, so both paths use it.
 * With arguments, it attaches to the parent console, rebinds Console.Out and Console.Error to that
 * console's handles, and parses options. It then either probes custom URLs alone, or runs optional
 * repairs, full diagnostics, a printed report and file exports, and returns an exit code of 0, 1
 * or 2. With no arguments, it installs exception handlers that show message boxes and runs
 * MainForm until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace MTRTroubleshooter
{
    /// <summary>
    /// Entry point and console front end; all members are static and share no state beyond the
    /// Console writers set up in Main.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The return value is ignored, so a failed attach still continues to the handle checks
        /// below and their fallback writers.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Per Win32, the call returns IntPtr.Zero when no handle is set and INVALID_HANDLE_VALUE
        /// (-1) on error; the code below checks for both.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_ERROR_HANDLE = -12;
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Windows Forms requires the UI thread to be single-threaded apartment; the int return
        /// becomes the process exit code in both modes.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Force modern TLS protocols (TLS 1.2 and 1.3) for secure HTTPS and cloud endpoint probing
            try
            {
                // Explicitly enable TLS 1.2, 1.3 flags and fall back if 1.3 is unsupported by .NET Framework version
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                // Reached when the combined flags are rejected, leaving TLS 1.2 as the only
                // protocol enabled.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            // Any argument at all selects console mode, including one the parser below has no
            // branch for, such as --cli.
            if (args.Length > 0)
            {
                // Attach to parent console for CLI execution
                AttachConsole(ATTACH_PARENT_PROCESS);
                // Any exception while rebinding is swallowed, so output then goes through whatever
                // writers Console already had.
                try
                {
                    IntPtr stdOut = GetStdHandle(STD_OUTPUT_HANDLE);
                    // Zero means no handle and -1 means the lookup failed; in either case the
                    // stream fallback in the else branch is used instead.
                    if (stdOut != IntPtr.Zero && stdOut != new IntPtr(-1))
                    {
                        // The false ownsHandle argument means disposing the stream or writer never
                        // closes the console's own handle.
                        var safeHandle = new SafeFileHandle(stdOut, false);
                        var fileStream = new FileStream(safeHandle, FileAccess.Write);
                        // AutoFlush makes each write appear at once, which the progress display
                        // needs, since it rewrites one line with Console.Write and \r.
                        var stdOutWriter = new StreamWriter(fileStream, Console.OutputEncoding) { AutoFlush = true };
                        Console.SetOut(stdOutWriter);
                    }
                    else
                    {
                        // Without an explicit encoding, StreamWriter writes UTF-8 here, rather
                        // than Console.OutputEncoding as in the branch above.
                        var stdOutWriter = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                        Console.SetOut(stdOutWriter);
                    }

                    // Same handle check and fallback as for standard output, applied to standard
                    // error.
                    IntPtr stdErr = GetStdHandle(STD_ERROR_HANDLE);
                    if (stdErr != IntPtr.Zero && stdErr != new IntPtr(-1))
                    {
                        var safeHandleErr = new SafeFileHandle(stdErr, false);
                        var fileStreamErr = new FileStream(safeHandleErr, FileAccess.Write);
                        var stdErrWriter = new StreamWriter(fileStreamErr, Console.OutputEncoding) { AutoFlush = true };
                        Console.SetError(stdErrWriter);
                    }
                    else
                    {
                        var stdErrWriter = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
                        Console.SetError(stdErrWriter);
                    }
                }
                catch { }

                // The console run's result is the exit code; none of the GUI setup below happens
                // in this mode.
                return RunCommandLineMode(args);
            }

            // Both rendering calls must run before any window is created, so they come ahead of
            // MainForm's construction.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException below instead of ending
            // the application.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Exceptions on the UI thread are shown and the message loop keeps running.
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show("MTR Troubleshooter Exception:\n\n" + e.Exception.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Covers exceptions from other threads; this handler only reports, it cannot keep the
            // process alive.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                MessageBox.Show("MTR Troubleshooter Fatal Error:\n\n" + e.ExceptionObject.ToString(), "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Catches exceptions from constructing MainForm, or any that escape Run, and turns
            // them into exit code 1.
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("MTR Troubleshooter failed to initialize:\n\n" + ex.ToString(), "Initialization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Parses options, runs the selected work and returns 0 when healthy, 1 for warnings and 2
        /// for failures; custom URL mode returns only 0 or 2.
        /// </summary>
        private static int RunCommandLineMode(string[] args)
        {
            Console.WriteLine();
            Console.WriteLine("================================================================================");
            Console.WriteLine("       MICROSOFT TEAMS ROOMS PRO - REGISTRATION & NETWORK TROUBLESHOOTER        ");
            Console.WriteLine("================================================================================");

            // Null export paths mean no export; the cloud name is passed to the engine as typed,
            // with no check here.
            string exportHtml = null;
            string exportJson = null;
            string exportZip = null;
            string selectedCloud = "Commercial";
            List<string> customUrls = new List<string>();
            bool doRepair = false;
            bool verboseTls = false;
            bool verboseAudit = false;

            // Option names are compared in lower case, but their values keep their case. An option
            // that needs a value is ignored when it is last. A repeated --cloud or --export-*
            // keeps the last value, while --test-url adds up. Unknown arguments are skipped.
            // Example: "--CLOUD GCCHigh --url a --url b" gives cloud "GCCHigh" and two URLs.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i].ToLowerInvariant();
                // Help wins wherever it appears, because nothing runs until the loop has finished.
                if (arg == "--help" || arg == "-h" || arg == "/?")
                {
                    PrintHelp();
                    return 0;
                }
                // The ++i consumes the value, so it is never parsed as an option itself.
                if (arg == "--cloud" && i + 1 < args.Length)
                {
                    selectedCloud = args[++i];
                }
                else if ((arg == "--test-url" || arg == "--url") && i + 1 < args.Length)
                {
                    customUrls.Add(args[++i]);
                }
                else if (arg == "--export-html" && i + 1 < args.Length)
                {
                    exportHtml = args[++i];
                }
                else if (arg == "--export-json" && i + 1 < args.Length)
                {
                    exportJson = args[++i];
                }
                else if (arg == "--export-zip" && i + 1 < args.Length)
                {
                    exportZip = args[++i];
                }
                else if (arg == "--repair")
                {
                    doRepair = true;
                }
                else if (arg == "--verbose-tls" || arg == "-v")
                {
                    verboseTls = true;
                }
                else if (arg == "--verbose-audit" || arg == "--audit")
                {
                    verboseAudit = true;
                }
            }

            var engine = new TroubleshooterEngine(selectedCloud);

            // The custom URL path returns early, so --repair, the full diagnostics and all exports
            // are skipped whenever a URL is given.
            if (customUrls.Count > 0)
            {
                Console.WriteLine("\n[+] Inspecting Custom URL(s) / Services for TLS & Certificates...\n");
                int failed = 0;
                foreach (var url in customUrls)
                {
                    var res = engine.TestCustomUrl(url, selectedCloud);
                    PrintSingleEndpointTlsReport(res);
                    // A host counts as failed when TCP fails, the handshake fails or the
                    // certificate is rejected. One such host makes the result 2.
                    if (!res.TcpSuccess || res.TlsHandshakeFailed || !res.CertValidationPassed)
                    {
                        failed++;
                    }
                }
                return failed > 0 ? 2 : 0;
            }

            // Repairs run before diagnostics, so the report reflects the state after them. Each
            // RepairEngine method returns a result rather than throwing, so one failed step is
            // printed as a Notice and the run continues.
            if (doRepair)
            {
                Console.WriteLine("\n[+] Executing One-Click Remediation Actions...");
                var r1 = RepairEngine.ResyncSystemClock();
                // Replacing \n with spaces keeps the tool output that RepairEngine collects in
                // Message from breaking the indented layout.
                Console.WriteLine("    [Time Sync] " + (r1.Success ? "OK" : "Notice: " + r1.Message.Replace("\n", " ")));
                
                var r2 = RepairEngine.FlushDnsCache();
                Console.WriteLine("    [DNS Cache] " + (r2.Success ? "OK" : "Notice: " + r2.Message.Replace("\n", " ")));
                
                var r3 = RepairEngine.RestartAgentService();
                Console.WriteLine("    [Agent & Tasks] " + (r3.Success ? "OK" : "Notice: " + r3.Message.Replace("\n", " ")));
            }

            Console.WriteLine($"\n[+] Running Diagnostics ({engine.SelectedCloudEnvironment} Cloud Environment)...");
            // The handler must be attached before RunAllDiagnostics. \r returns to the line start,
            // the percentage is right-aligned in three characters (5 prints as "  5"), and the
            // message is padded to 60 so a shorter text covers a longer one.
            engine.OnProgress += (msg, pct) =>
            {
                Console.Write($"\r    [{pct,3}%] {msg,-60}");
            };

            var report = engine.RunAllDiagnostics();
            // The trailing spaces overwrite what is left of the last progress line before the
            // summary starts.
            Console.WriteLine("\r    [100%] Diagnostics Complete!                                        \n");

            Console.WriteLine("--------------------------------------------------------------------------------");
            Console.WriteLine($"Host: {report.SystemInfo.MachineName} | OS: {report.SystemInfo.OsVersion} | Cloud: {report.CloudEnvironment}");
            Console.WriteLine($"Network: Adapter: {report.NetworkInfo.PrimaryAdapterName} | Gateway: {report.NetworkInfo.DefaultGateway} ({report.NetworkInfo.GatewayPingMs}ms) | NCSI Internet: {(report.NetworkInfo.NcsiInternetReachable ? "OK" : "FAIL")}");
            // TPM shows "Ready" when the TPM is ready and the reported version text otherwise;
            // clock skew prints with two decimals.
            Console.WriteLine($"Agent Audit: {(report.AgentAudit.IsCompletelyAbsent ? "CONFIRMED ABSENT" : "PRESENT")} | TPM 2.0: {(report.SystemInfo.TpmReady ? "Ready" : report.SystemInfo.TpmVersion)} | Clock Offset: {report.SystemInfo.ClockSkewSeconds:F2}s");
            Console.WriteLine("--------------------------------------------------------------------------------");
            Console.WriteLine($"OVERALL STATUS: {report.OverallStatus.ToString().ToUpper()} (Passed: {report.PassCount}, Warnings: {report.WarningCount}, Failures: {report.FailCount})");
            Console.WriteLine("--------------------------------------------------------------------------------");

            foreach (var c in report.Checks)
            {
                // Any status other than Pass or Warning prints as [FAIL].
                string icon = c.Status == CheckStatus.Pass ? "[PASS]" : (c.Status == CheckStatus.Warning ? "[WARN]" : "[FAIL]");
                Console.WriteLine($"{icon,-6} {c.Title,-35}: {c.Summary}");
                if (!string.IsNullOrEmpty(c.Remediation))
                {
                    Console.WriteLine($"       → Action: {c.Remediation}");
                }
            }

            Console.WriteLine("\nNTP SERVERS & CLOCK SYNCHRONIZATION BREAKDOWN:");
            Console.WriteLine("--------------------------------------------------------------------------------");
            Console.WriteLine($"  Windows Time (w32time): {report.NtpInfo.WindowsTimeServiceStatus} | Active Source: {report.NtpInfo.ActiveTimeSource}");
            Console.WriteLine($"  Configured NTP Server:  {report.NtpInfo.ConfiguredNtpServers} | Last Sync: {report.NtpInfo.LastSuccessfulSyncTime}");
            Console.WriteLine($"  HTTP Cloud Reference:   {report.NtpInfo.HttpCloudTimeServer} (Offset: {report.NtpInfo.HttpCloudTimeOffsetSeconds:F2}s)");
            
            Console.WriteLine("  UDP Port 123 NTP Test Results:");
            foreach (var ntp in report.NtpInfo.ServerResults)
            {
                if (ntp.Success)
                {
                    Console.WriteLine($"   [✓] {ntp.ServerHost,-25} ({ntp.ResolvedIp,-15}:123) : Stratum {ntp.Stratum}, Latency {ntp.LatencyMs}ms, Offset {ntp.CalculatedOffsetSeconds:F3}s");
                }
                else
                {
                    // An empty ResolvedIp prints as "No IP" so the column stays aligned.
                    Console.WriteLine($"   [✗] {ntp.ServerHost,-25} ({(string.IsNullOrEmpty(ntp.ResolvedIp) ? "No IP" : ntp.ResolvedIp),-15}:123) : FAILED (Socket {ntp.SocketErrorCode}) - {ntp.ErrorMessage}");
                }
            }

            Console.WriteLine("\nMULTI-PROFILE AGENT & SCHEDULED TASKS AUDIT:");
            Console.WriteLine("--------------------------------------------------------------------------------");
            // Checks run in priority order: operating, then installed but idle, then confirmed
            // absent, then leftover traces. For example, an agent that is installed but not
            // operating gives the idle warning, whatever the absence flag says.
            string verdict = report.AgentAudit.IsOperating ? "PASS - INSTALLED & OPERATING: " + report.AgentAudit.SummaryMessage : (report.AgentAudit.IsInstalled ? "WARN - INSTALLED BUT IDLE: " + report.AgentAudit.SummaryMessage : (report.AgentAudit.IsCompletelyAbsent ? "FAIL - CONFIRMED ABSENT: No agent files, processes, or tasks found." : "WARN - REMNANTS DETECTED: " + report.AgentAudit.SummaryMessage));
            Console.WriteLine($"  Audit Verdict:       {verdict}");
            Console.WriteLine($"  Running Processes:   {(report.AgentAudit.RunningProcessesFound.Count > 0 ? string.Join(", ", report.AgentAudit.RunningProcessesFound.ToArray()) : "None running")}");
            Console.WriteLine($"  Windows Services:    {(report.AgentAudit.ServicesFound.Count > 0 ? string.Join(", ", report.AgentAudit.ServicesFound.ToArray()) : "None found")}");
            Console.WriteLine($"  Scheduled Tasks:     {report.AgentAudit.ScheduledTasksFound.Count} MTR/Agent tasks detected in Task Scheduler");
            Console.WriteLine($"  MSI Package Status:  {(report.AgentAudit.MsiInstalled ? report.AgentAudit.MsiDisplayName + " v" + report.AgentAudit.MsiVersion : "Not registered in Registry")}");
            Console.WriteLine($"  Locations Scanned:   {report.AgentAudit.ProfileLocationsChecked.Count} profile & system locations");

            // Details print when anything was found. For a confirmed-absent agent they appear only
            // with --verbose-audit.
            if (verboseAudit || !report.AgentAudit.IsCompletelyAbsent)
            {
                if (report.AgentAudit.ScheduledTasksFound.Count > 0)
                {
                    Console.WriteLine("  Tasks Details:");
                    foreach (var t in report.AgentAudit.ScheduledTasksFound)
                    {
                        Console.WriteLine($"    * {t.TaskName} [State: {t.State}, RunAs: {t.RunAsUser}]");
                    }
                }
                Console.WriteLine("  Locations Scanned Detail:");
                foreach (var loc in report.AgentAudit.ProfileLocationsChecked)
                {
                    string status = loc.Exists ? $"[EXISTS - {loc.DetectedFiles.Count} files]" : "[Does not exist]";
                    Console.WriteLine($"    {status,-18} {loc.PathChecked} ({loc.LocationType})");
                }
            }

            Console.WriteLine($"\nCLOUD ENDPOINTS & DEEP TLS HANDSHAKE ({report.CloudEnvironment}):");
            Console.WriteLine("--------------------------------------------------------------------------------");
            foreach (var ep in report.Endpoints)
            {
                string netStr = ep.TcpSuccess ? $"TCP OK ({ep.LatencyMs}ms)" : "TCP BLOCKED";
                // "N/A" appears when the handshake neither succeeded nor was flagged as failed.
                // The MITM label is consulted only after certificate validation has failed.
                string tlsStr = ep.TlsHandshakeFailed ? "HANDSHAKE FAILED" : (ep.TlsSuccess ? $"{ep.TlsProtocol} {ep.CipherAlgorithm}" : "N/A");
                string certStr = ep.CertValidationPassed ? "CERT OK" : (ep.SslMitmDetected ? "** MITM INSPECTION **" : "CERT FAIL");

                Console.WriteLine($"  * {ep.Host,-36} : {netStr,-14} | {tlsStr,-18} | {certStr}");
                
                // Extra lines appear for every host with --verbose-tls, and otherwise only for
                // hosts whose handshake or certificate failed.
                if (verboseTls || ep.TlsHandshakeFailed || !ep.CertValidationPassed)
                {
                    if (ep.TlsHandshakeFailed) Console.WriteLine($"       [!] Handshake Error: {ep.TlsHandshakeError}");
                    if (ep.CertValidationErrors.Count > 0)
                    {
                        foreach (var err in ep.CertValidationErrors) Console.WriteLine($"       [!] Cert Error: {err}");
                    }
                    if (verboseTls && ep.CertificateChain.Count > 0)
                    {
                        for (int ci = 0; ci < ep.CertificateChain.Count; ci++)
                        {
                            var cert = ep.CertificateChain[ci];
                            // Index 0 is always Leaf, even in a one-element chain, because it is
                            // tested first. The last element of a longer chain is Root, and any
                            // others are Inter.
                            string prefix = ci == 0 ? "Leaf" : (ci == ep.CertificateChain.Count - 1 ? "Root" : "Inter");
                            Console.WriteLine($"         [{prefix}] {cert.Subject} (Expires: {cert.ValidTo})");
                        }
                    }
                }
            }

            // Each export runs on its own. A failure is printed and does not change the exit code,
            // and relative paths resolve against the current directory.
            if (!string.IsNullOrEmpty(exportHtml))
            {
                try
                {
                    string html = HtmlReportGenerator.GenerateHtml(report);
                    File.WriteAllText(exportHtml, html);
                    Console.WriteLine($"\n[✓] HTML Report saved to: {Path.GetFullPath(exportHtml)}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"\n[!] Failed to save HTML report: {ex.Message}");
                }
            }

            if (!string.IsNullOrEmpty(exportJson))
            {
                try
                {
                    string json = JsonReportGenerator.GenerateJson(report);
                    File.WriteAllText(exportJson, json);
                    Console.WriteLine($"\n[✓] JSON Report saved to: {Path.GetFullPath(exportJson)}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"\n[!] Failed to save JSON report: {ex.Message}");
                }
            }

            if (!string.IsNullOrEmpty(exportZip))
            {
                try
                {
                    // This option names a directory, not a file. CreateSupportZip creates it if
                    // needed and returns the full path of the timestamped ZIP it wrote.
                    string zipped = RepairEngine.CreateSupportZip(report, exportZip);
                    Console.WriteLine($"\n[✓] Support ZIP Package created at: {Path.GetFullPath(zipped)}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"\n[!] Failed to create Support ZIP: {ex.Message}");
                }
            }

            Console.WriteLine();
            // Failures outrank warnings; for example, three warnings and one failure give 2.
            if (report.FailCount > 0) return 2;
            if (report.WarningCount > 0) return 1;
            return 0;
        }

        /// <summary>
        /// Prints one host's full DNS, TCP, TLS, certificate and HTTP detail for the custom URL
        /// mode.
        /// </summary>
        private static void PrintSingleEndpointTlsReport(EndpointResult ep)
        {
            Console.WriteLine("================================================================================");
            Console.WriteLine($" Target Host: {ep.Host}:{ep.Port} ({ep.CloudEnvironment})");
            Console.WriteLine("================================================================================");
            Console.WriteLine($"  * DNS Resolution:   {(ep.DnsSuccess ? "SUCCESS" : "FAILED")} ({ep.DnsLatencyMs}ms)");
            if (ep.DnsSuccess)
            {
                Console.WriteLine($"    Resolved IP:      {ep.ResolvedIp}");
                // The full IP list is shown only when DNS returned more than one address.
                if (ep.AllResolvedIps.Count > 1) Console.WriteLine($"    All IPs:          {string.Join(", ", ep.AllResolvedIps.ToArray())}");
            }
            Console.WriteLine($"  * TCP Port {ep.Port}:     {(ep.TcpSuccess ? "OPEN / CONNECTED" : "CLOSED / TIMED OUT")} ({ep.LatencyMs}ms)");
            Console.WriteLine($"  * TLS Handshake:    {(ep.TlsSuccess ? "SUCCESS" : "FAILED")}");
            // Protocol details appear only on success. The error appears only when the failure
            // flag is set, so a host with neither flag shows FAILED with no error line.
            if (ep.TlsSuccess)
            {
                Console.WriteLine($"    Protocol:         {ep.TlsProtocol}");
                Console.WriteLine($"    Cipher Suite:     {ep.CipherAlgorithm} ({ep.CipherStrength} bits)");
                Console.WriteLine($"    Hash Algorithm:   {ep.HashAlgorithm}");
                Console.WriteLine($"    Key Exchange:     {ep.KeyExchangeAlgorithm}");
            }
            else if (ep.TlsHandshakeFailed)
            {
                Console.WriteLine($"    Error:            {ep.TlsHandshakeError}");
            }
            Console.WriteLine($"  * Cert Validation:  {(ep.CertValidationPassed ? "PASSED (TRUSTED)" : "FAILED (REJECTED)")}");
            Console.WriteLine($"    Policy Errors:    {ep.SslPolicyErrors}");
            if (!string.IsNullOrEmpty(ep.ChainStatusDetails)) Console.WriteLine($"    Chain Errors:     {ep.ChainStatusDetails}");
            if (ep.CertValidationErrors.Count > 0)
            {
                foreach (var err in ep.CertValidationErrors) Console.WriteLine($"    [!] Issue:        {err}");
            }
            if (ep.SslMitmDetected)
            {
                Console.WriteLine($"    [!] MITM Alert:   {ep.MitmWarning}");
            }

            if (ep.CertificateChain.Count > 0)
            {
                Console.WriteLine("  * Certificate Chain Elements:");
                for (int i = 0; i < ep.CertificateChain.Count; i++)
                {
                    var cert = ep.CertificateChain[i];
                    // Tiers are numbered from 1. For a three-certificate chain this prints "1.
                    // Leaf (Server)", "2. Intermediate", "3. Root CA"; a single certificate is
                    // labelled Leaf.
                    string tierName = i == 0 ? "1. Leaf (Server)" : (i == ep.CertificateChain.Count - 1 ? $"{i + 1}. Root CA" : $"{i + 1}. Intermediate");
                    Console.WriteLine($"    [{tierName}]");
                    Console.WriteLine($"      Subject:        {cert.Subject}");
                    Console.WriteLine($"      Issuer:         {cert.Issuer}");
                    Console.WriteLine($"      Valid Dates:    {cert.ValidFrom} to {cert.ValidTo}");
                    Console.WriteLine($"      Thumbprint:     {cert.Thumbprint}");
                    Console.WriteLine($"      Signature:      {cert.SignatureAlgorithm}");
                }
            }

            // Nothing is printed for HTTP unless the HTTP check succeeded.
            if (ep.HttpSuccess)
            {
                Console.WriteLine($"  * HTTP Verification: HTTP {ep.HttpStatusCode} ({ep.HttpStatusDescription}) in {ep.HttpLatencyMs}ms");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Prints usage and the exit code meanings; the caller returns 0 straight after.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine("Usage: MTRPortalTroubleshooter.exe [options]");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  (no args)             Launch modern GUI desktop application");
            Console.WriteLine("  --cli                 Run diagnostics in command-line mode and print report");
            Console.WriteLine("  --cloud <Env>         Select cloud environment: Commercial (default), GCCHigh, DoD");
            Console.WriteLine("  --test-url <url>      Test a specific service URL/endpoint for DNS, TLS & Certs");
            Console.WriteLine("  --verbose-tls, -v     Show full certificate chain and cipher details in CLI");
            Console.WriteLine("  --verbose-audit       Print complete profile-by-profile file scan details");
            Console.WriteLine("  --repair              Run automated remediation (Time sync, DNS flush, Tasks)");
            Console.WriteLine("  --export-html <file>  Save rich interactive HTML diagnostic report");
            Console.WriteLine("  --export-json <file>  Save machine-readable JSON report");
            Console.WriteLine("  --export-zip <dir>    Create full Support ZIP package with logs and diagnostics");
            Console.WriteLine("  --help, -h            Show this help documentation");
            Console.WriteLine();
            Console.WriteLine("Exit Codes:");
            Console.WriteLine("  0 = Healthy (All checks passed)");
            Console.WriteLine("  1 = Warnings detected");
            Console.WriteLine("  2 = Critical failures / enrollment blockers detected");
            Console.WriteLine();
        }
    }
}
