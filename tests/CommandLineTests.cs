/*
 * Runs the built program once per command-line mode through Sandbox.Exe and checks its exit code
 * and printed text: help, full diagnostics, the verbose agent audit, cloud selection, exports,
 * repair and URL inspection. Each test first seeds the sandbox with registry values, files in the
 * working directory or state files the Windows tools read, then asserts on the output those inputs
 * produce. Some tests first start local servers: a UDP responder on port 123, an openssl TLS
 * server and a listener that never answers. The helpers at the end create these servers, wait for
 * them and release them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace MTRTroubleshooter.Tests
{
    /// <summary>The command line, run as a user runs it: the built exe under mono, any argument.</summary>
    public class CommandLineTests
    {
        /// <summary>
        /// The ten check titles a full run prints; the JSON export and the window's check list hold
        /// the same count of checks in a bare sandbox.
        /// </summary>
        private static readonly string[] CheckTitles =
        {
            "Windows Operating System Edition", "Network Adapters, Gateway & Internet NCSI",
            "Exhaustive Multi-Profile Agent & Tasks Audit", "Teams Rooms Console Application",
            "TPM 2.0 Hardware Security Chip", "NTP Server Queries & Clock Synchronization",
            "WinHTTP & WinINet Proxy Configuration", "Teams Rooms Pro Cloud Endpoints & Deep TLS Handshake",
            "Microsoft Entra ID & Intune MDM State", "Agent Diagnostics & Windows Event Log"
        };

        [Fact]
        public void HelpPrintsUsageAndExitCodes()
        {
            using (var run = new Sandbox())
            {
                var (code, output) = run.Exe("--help");
                Assert.Equal(0, code);
                Assert.Contains("Usage: MTRPortalTroubleshooter.exe [options]", output);
                Assert.Contains("2 = Critical failures / enrollment blockers detected", output);
                // Help returns before any diagnostics start.
                Assert.DoesNotContain("Running Diagnostics", output);
            }
        }

        [Fact]
        public void DiagnosticsReportEveryCheckAndFindTheAgentInTheRegistry()
        {
            using (var run = new Sandbox())
            {
                var (code, output) = run.Exe("--cli");
                // A bare sandbox ends with 2, which the help text gives as the code for critical
                // failures or enrollment blockers.
                Assert.Equal(2, code);
                foreach (var title in CheckTitles) Assert.Contains(title, output);
                Assert.Contains("Agent Audit: CONFIRMED ABSENT", output);
                // With no agent log file and no event entries the logs check passes; two errors
                // make it warn in AgentLogErrorsAndEventLogErrorsMakeTheLogsCheckWarn.
                Assert.Contains("[PASS] Agent Diagnostics & Windows Event Log", output);
                // The per-location detail stays hidden unless --audit is given.
                Assert.DoesNotContain("Locations Scanned Detail:", output);

                // An Uninstall entry under HKLM with a DisplayName and DisplayVersion is enough
                // for the audit to count the agent as installed, and the version shown comes from
                // DisplayVersion.
                run.RegistryValues(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5A7F1E0C}", "DisplayName", "Managed Rooms Agent", "DisplayVersion", "1.2.3");
                (code, output) = run.Exe("--cli");
                Assert.Contains("WARN - INSTALLED BUT IDLE: Teams Rooms Pro Agent is INSTALLED (v1.2.3)", output);
                Assert.Contains("MSI Package Status:  Managed Rooms Agent v1.2.3", output);
                Assert.DoesNotContain("CONFIRMED ABSENT", output);
            }
        }

        [Fact]
        public void VerboseAuditListsTheScannedLocationsOfAnAbsentAgent()
        {
            using (var run = new Sandbox())
            {
                var (_, output) = run.Exe("--cli", "--audit");
                Assert.Contains("Agent Audit: CONFIRMED ABSENT", output);
                Assert.Contains("Locations Scanned Detail:", output);
                // C:\Rigel is one of the scanned locations; no file of that name exists in the
                // sandbox's working directory, so it shows as not existing.
                Assert.Contains(@"[Does not exist]   C:\Rigel (System Folder)", output);
            }
        }

        /// <summary>
        /// An unknown cloud name such as Mars gets the same 12 endpoints and .com reference as the
        /// default list in the window tests.
        /// </summary>
        [Theory]
        [InlineData("GCCHigh", 8, "https://login.microsoftonline.us", "graph.microsoft.us")]
        [InlineData("DoD", 6, "https://login.microsoftonline.us", "devices.dod.teams.microsoft.us")]
        [InlineData("Mars", 12, "https://login.microsoftonline.com", "graph.microsoft.com")]
        public void CloudOptionPicksTheEndpointsAndTimeReference(string cloud, int endpoints, string timeReference, string host)
        {
            using (var run = new Sandbox())
            {
                var (_, output) = run.Exe("--cli", "--cloud", cloud);
                // Only text from the endpoint heading onward is searched, so bullet lines in
                // earlier sections are not counted; if the heading is missing, IndexOf gives -1
                // and Substring throws.
                string endpointSection = output.Substring(output.IndexOf("CLOUD ENDPOINTS & DEEP TLS HANDSHAKE", StringComparison.Ordinal));
                // Each endpoint prints as one line that starts with two spaces, an asterisk and a
                // space; for DoD there are 6 such lines.
                Assert.Equal(endpoints, Regex.Matches(endpointSection, @"^  \* ", RegexOptions.Multiline).Count);
                // The trailing space stops a host from matching as the prefix of a longer name.
                Assert.Contains("  * " + host + " ", endpointSection);
                Assert.Contains("HTTP Cloud Reference:   " + timeReference + " ", output);
            }
        }

        [Fact]
        public void ExportsWriteHtmlJsonAndSupportZip()
        {
            using (var run = new Sandbox())
            {
                // Relative export paths resolve against the working directory, which Exe sets to
                // the sandbox folder, as the saved-path line shows.
                var (code, output) = run.Exe("--cli", "--export-html", "r.html", "--export-json", "r.json", "--export-zip", "support");
                Assert.Equal(2, code);
                Assert.Contains("HTML Report saved to: " + Path.Combine(run.Dir, "r.html"), output);
                string html = File.ReadAllText(Path.Combine(run.Dir, "r.html"));
                Assert.Contains("Teams Rooms Pro Portal Registration Report", html);
                // Each filter button shows as many rows as its count says.
                var buttons = Regex.Matches(html, @"filterChecks\('(\w+)'\)"">\w+ \((\d+)\)");
                Assert.Equal(4, buttons.Count);
                // The all button is not compared with any data-status count.
                foreach (Match button in buttons)
                    if (button.Groups[1].Value != "all")
                        Assert.Equal(button.Groups[2].Value, Regex.Matches(html, "data-status=\"" + button.Groups[1].Value + "\"").Count.ToString());

                // JavaScriptSerializer turns a JSON object into a Dictionary<string, object> and
                // an array into object[], hence the casts.
                var json = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(run.Dir, "r.json")));
                Assert.Equal("Fail", json["overallStatus"]);
                Assert.Equal(10, ((object[])json["checks"]).Length);

                // Single fails unless exactly one MTR_Support_*.zip was written to the support
                // folder.
                string zip = Directory.GetFiles(Path.Combine(run.Dir, "support"), "MTR_Support_*.zip").Single();
                Assert.Contains("Support ZIP Package created at: " + zip, output);
                using (var archive = ZipFile.OpenRead(zip))
                {
                    Assert.Contains(archive.Entries, e => e.Name.EndsWith(".html"));
                    Assert.Contains(archive.Entries, e => e.Name.EndsWith(".json"));
                }
            }
        }

        [Fact]
        public void ExportFailuresAreReportedAndTheRunGoesOn()
        {
            using (var run = new Sandbox())
            {
                // A file named taken occupies the folder name the ZIP needs, so the ZIP fails,
                // while the JSON export given after it is still written and the exit code stays 2.
                run.Write("taken", "a file, not a folder");
                var (code, output) = run.Exe("--cli", "--export-zip", "taken", "--export-json", "r.json");
                Assert.Equal(2, code);
                Assert.Contains("[!] Failed to create Support ZIP:", output);
                Assert.True(File.Exists(Path.Combine(run.Dir, "r.json")));
            }
        }

        [Fact]
        public void RepairResyncsFlushesAndStartsTheAgentTasks()
        {
            using (var run = new Sandbox())
            {
                // A task state file in Ready state; starting the agent tasks rewrites it to
                // Running.
                run.StateFile(@"tasks/ManagedRoomsLauncher", "Ready");
                var (_, output) = run.Exe("--repair");
                Assert.Contains("[Time Sync] OK", output);
                Assert.Contains("[DNS Cache] OK", output);
                // Mono has no service control manager; the tasks are started all the same.
                Assert.Contains("[Agent & Tasks] Notice: ServicePortalAgent service could not be restarted", output);
                Assert.Equal("Running", File.ReadAllText(Path.Combine(run.State, "tasks", "ManagedRoomsLauncher")).Trim());
                // After its repairs, --repair goes on to a diagnostic run.
                Assert.Contains("Running Diagnostics", output);
            }
        }

        [Fact]
        public void ToolOutputsFeedTheAuditIdentityAndProxyChecks()
        {
            using (var run = new Sandbox())
            {
                run.StateFile(@"tasks/ManagedRoomsLauncher", "Ready");
                // Text in dsregcmd's layout; the AzureAdJoined line drives the Entra check.
                run.StateFile("dsregcmd", "             AzureAdJoined : YES\n                  TenantId : 72f988bf-86f1-41af-91ab-2d7cd011db47\n");
                run.StateFile("winhttp-proxy", "proxy.example:8080");
                var (_, output) = run.Exe("--cli");
                // The one task file gives one detected task, listed under \Microsoft\ManagedRooms
                // with the state read from the file.
                Assert.Contains("Scheduled Tasks:     1 MTR/Agent tasks detected", output);
                Assert.Contains("WARN - INSTALLED BUT IDLE", output);
                Assert.Contains(@"* \Microsoft\ManagedRooms\ManagedRoomsLauncher [State: Ready, RunAs: SYSTEM]", output);
                Assert.Contains("[PASS] Microsoft Entra ID & Intune MDM State: Device is registered with Entra ID (AzureAdJoined: YES", output);
                Assert.Contains("WinHTTP Proxy is configured for system services", output);
            }
        }

        [Fact]
        public void AgentLogErrorsAndEventLogErrorsMakeTheLogsCheckWarn()
        {
            using (var run = new Sandbox())
            {
                // The backslashed name is a single file in the working directory, where the
                // program finds this Windows path in the sandbox; its ERROR line plus the event
                // entry below are the two errors counted.
                run.Write(@"C:\ProgramData\Microsoft\ManagedRooms\Logs\ManagedRooms.log", "INFO agent started\nERROR DPS provisioning returned 401\n");
                // Sandbox points Mono's event log into its own folder, so the source and entry go
                // away with the sandbox.
                if (!EventLog.SourceExists("ManagedRoomsAgent")) EventLog.CreateEventSource("ManagedRoomsAgent", "Application");
                EventLog.WriteEntry("ManagedRoomsAgent", "Enrollment failed", EventLogEntryType.Error);
                var (_, output) = run.Exe("--cli");
                Assert.Contains("[WARN] Agent Diagnostics & Windows Event Log: Found 2 error(s) in recent agent logs or Event Viewer", output);
            }
        }

        [Fact]
        public void NtpBreakdownShowsTheConfiguredServerAndRejectsTruncatedReplies()
        {
            using (var run = new Sandbox())
            {
                // The ntp-server state file names the server the program queries; loopback is
                // where NtpResponder answers.
                run.StateFile("ntp-server", "127.0.0.1");
                // A 48-byte reply, the size of a basic NTP packet; the byte at index 1 is what the
                // output reports as the stratum.
                var reply = new byte[48];
                reply[0] = 0x24;
                reply[1] = 2;
                // Seconds since 1 January 1900, the NTP epoch, for a clock 20 seconds behind.
                uint seconds = (uint)(DateTime.UtcNow.AddSeconds(-20) - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // Stores the seconds big-endian in the transmit timestamp at offset 40: i = 0
                // shifts by 24 and writes the top byte to 40, and i = 3 shifts by 0 and writes the
                // low byte to 43. The fraction bytes stay zero.
                for (int i = 0; i < 4; i++) reply[40 + i] = (byte)(seconds >> (24 - 8 * i));

                string output;
                // Disposing the responder frees port 123 before the next responder binds it.
                using (NtpResponder(reply)) output = run.Exe("--cli").Output;
                Assert.Contains("Configured NTP Server:  127.0.0.1 (Local)", output);
                var line = Regex.Match(output, @"\[✓\] 127\.0\.0\.1 .*Stratum 2, Latency \d+ms, Offset (\d+\.\d{3})s");
                Assert.True(line.Success, output);
                // The reply is 20 s behind the clock, so the offset is about 20; the range 19 to
                // 23 leaves room for latency and run time.
                Assert.InRange(double.Parse(line.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 19, 23);

                // 20 bytes is shorter than the 48-byte packet, so the reply must be rejected.
                using (NtpResponder(new byte[20])) output = run.Exe("--cli").Output;
                Assert.Contains("[✗] 127.0.0.1", output);
                Assert.Contains("Truncated NTP response", output);
            }
        }

        [Fact]
        public void CustomUrlInspectionShowsTheTlsDetailsOfAnUntrustedServer()
        {
            using (var run = new Sandbox())
            {
                // A self-signed certificate for CN=localhost, valid two days, written to the
                // sandbox folder; with no trusted issuer, validation fails with UntrustedRoot.
                Openssl(run, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost");
                int port = FreePort();
                // With -www, s_server answers each connection over TLS; it keeps running until
                // Kill in the finally block.
                using (var server = Process.Start(new ProcessStartInfo("openssl", $"s_server -quiet -accept 127.0.0.1:{port} -cert cert.pem -key key.pem -www") { WorkingDirectory = run.Dir, UseShellExecute = false, RedirectStandardInput = true }))
                {
                    try
                    {
                        // The program must not try to connect before openssl listens.
                        WaitForPort(port);
                        // Both targets are inspected in one run; .invalid is a reserved name that
                        // never resolves, which gives the DNS failure asserted last.
                        var (code, output) = run.Exe("--test-url", $"https://localhost:{port}", "--url", "no-such-host.invalid");
                        Assert.Equal(2, code);
                        Assert.Contains("DNS Resolution:   SUCCESS", output);
                        Assert.Contains($"TCP Port {port}:     OPEN / CONNECTED", output);
                        Assert.Contains("TLS Handshake:    SUCCESS", output);
                        Assert.Matches(@"Protocol:\s+Tls1[23]", output);
                        Assert.Contains("Cipher Suite:", output);
                        Assert.Contains("Cert Validation:  FAILED (REJECTED)", output);
                        Assert.Contains("Chain Errors:     UntrustedRoot", output);
                        Assert.Contains("Subject:        CN=localhost", output);
                        Assert.Contains("MITM Alert:   Non-Microsoft Public CA Detected (Possible Enterprise MITM): CN=localhost", output);
                        Assert.Contains("Target Host: no-such-host.invalid:443", output);
                        Assert.Contains("DNS Resolution:   FAILED", output);
                        Assert.DoesNotContain("Running Diagnostics", output);
                    }
                    finally { server.Kill(); }
                }

                // A server that takes the connection and never answers fails the handshake in time.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                // Start queues connections without accepting or writing, so TCP connects but no
                // TLS reply ever comes; the run must report a failed handshake rather than hang
                // past Exe's two-minute limit.
                silent.Start();
                try
                {
                    var (_, output) = run.Exe("--test-url", "https://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
                    Assert.Contains("TLS Handshake:    FAILED", output);
                }
                finally { silent.Stop(); }
            }
        }

        /// <summary>
        /// Answers every datagram on loopback port 123 with the same reply bytes, on a background
        /// thread. Disposing the returned UdpClient makes Receive throw, and the empty catch ends
        /// the thread.
        /// </summary>
        private static IDisposable NtpResponder(byte[] reply)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        // Receive fills in the sender's endpoint, so the reply goes back to the
                        // program's socket.
                        udp.Receive(ref from);
                        udp.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return udp;
        }

        private static void Openssl(Sandbox run, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = run.Dir, UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to the end before WaitForExit, so that a full pipe cannot
                // block openssl.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; stopping the listener leaves it for
            // openssl.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 tries 100 ms apart, about 10 seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                // A successful connection proves the server listens; it is closed at once.
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("the TLS server did not start");
        }
    }
}
