/*
 * Runs a fixed series of local and network health checks on a Windows room device and gathers
 * everything into one DiagnosticReport. RunAllDiagnostics calls the private Check methods one
 * after another on the same report. Each check fills its own part of the report and appends one
 * CheckResult carrying a status, a message, multi-line details and a hint. Evidence comes from the
 * registry, WMI, processes, services, the file system, and the parsed text output of child tools
 * such as netsh, schtasks, w32tm, dsregcmd and PowerShell. The checks also run live DNS, TCP, TLS,
 * SNTP and HTTP probes, each with a timeout. Most failures inside a check are swallowed, so the
 * checks after it still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Win32;

namespace MTRTroubleshooter
{
    /// <summary>
    /// The only instance state is the chosen cloud environment and the progress event. Every check
    /// writes into the report it is handed, so two calls to RunAllDiagnostics produce independent
    /// reports. Within one run, all checks share that single report. GetEndpointsForEnvironment,
    /// TestCustomUrl and TestSingleEndpoint are public and can also be called on their own, outside
    /// a full run.
    /// </summary>
    public class TroubleshooterEngine
    {
        /// <summary>
        /// The label names the step that is about to start. The percent is a fixed value written
        /// into RunAllDiagnostics for each step, not a measured amount of progress, and it reaches
        /// 100 only after the last check has finished.
        /// </summary>
        public delegate void ProgressUpdateHandler(string currentCheck, int percent);
        /// <summary>
        /// Handlers run synchronously on the thread that calls RunAllDiagnostics, before the
        /// matching check starts. A slow handler therefore delays the whole run by the time it
        /// takes.
        /// </summary>
        public event ProgressUpdateHandler OnProgress;
        
        // Selected cloud environment: "Commercial", "DoD", "GCCHigh"
        public string SelectedCloudEnvironment { get; set; }

        /// <summary>
        /// A null or empty argument falls back to "Commercial". Any other string is kept as given.
        /// Later code compares it with the exact, case-sensitive strings "DoD" and "GCCHigh", so a
        /// value such as "gcchigh" gets the Commercial endpoint list and the commercial time
        /// reference.
        /// </summary>
        public TroubleshooterEngine(string cloudEnv = "Commercial")
        {
            SelectedCloudEnvironment = string.IsNullOrEmpty(cloudEnv) ? "Commercial" : cloudEnv;
            
            try
            {
                // This sets the process-wide protocol mask that HttpWebRequest uses. It therefore
                // affects every web request in the process, not only the ones this engine makes.
                // If assigning the combined TLS 1.2 and 1.3 value throws, the catch falls back to
                // TLS 1.2 alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        /// <summary>
        /// Testing OnProgress for null first means a run with no subscribers simply skips the
        /// notification instead of throwing a NullReferenceException.
        /// </summary>
        private void ReportProgress(string check, int percent)
        {
            if (OnProgress != null)
            {
                OnProgress(check, percent);
            }
        }

        #region Master Diagnostics Runner

        /// <summary>
        /// Each check appends exactly one CheckResult, so a run that finishes holds ten results in
        /// the order the checks are called below. There is no try block at this level. An exception
        /// that escapes a check, such as one thrown outside that check's own try blocks, goes
        /// straight to the caller and no report is returned.
        /// </summary>
        public DiagnosticReport RunAllDiagnostics()
        {
            var report = new DiagnosticReport();
            // The timestamp is taken before any check runs, so it marks the start of the run in
            // UTC, not the end.
            report.GeneratedAt = DateTime.UtcNow;
            report.CloudEnvironment = this.SelectedCloudEnvironment;

            ReportProgress("Collecting System & OS Information...", 5);
            CheckSystemAndOS(report);

            ReportProgress("Analyzing Local Network Adapters, Gateway & NCSI...", 15);
            CheckNetworkInfrastructure(report);

            ReportProgress("Exhaustive Multi-Profile Audit for Teams Rooms Pro Agent...", 30);
            CheckAgentMultiProfileAudit(report);

            ReportProgress("Checking Teams Rooms App (Console)...", 45);
            CheckMtrApp(report);

            ReportProgress("Checking TPM 2.0 Hardware Security...", 55);
            CheckTpmHardware(report);

            ReportProgress("Testing NTP Servers (UDP 123) & Cloud Clock Sync...", 68);
            CheckNtpAndTimeSync(report);

            ReportProgress("Checking WinHTTP & WinINet Proxy...", 78);
            CheckProxyConfiguration(report);

            ReportProgress("Testing " + this.SelectedCloudEnvironment + " Cloud Endpoints & Deep TLS Handshake...", 88);
            CheckEndpointsAndCertificates(report);

            ReportProgress("Checking Entra ID & Intune MDM State...", 94);
            CheckEntraIdAndMdm(report);

            ReportProgress("Analyzing Agent Logs & Event Viewer...", 98);
            CheckLogsAndEvents(report);

            // CalculateCounts runs after the last check has been added, so its totals cover every
            // result in report.Checks.
            report.CalculateCounts();
            ReportProgress("Diagnostics Complete!", 100);
            return report;
        }

        #endregion

        #region System & OS

        /// <summary>
        /// Reads the product name, display version, build number and edition from the NT
        /// CurrentVersion key. It then checks two reboot-pending marker keys. It adds one
        /// OS_VERSION result, which passes only when the product name mentions Enterprise or IoT. A
        /// pending reboot adds a hint but never changes the status.
        /// </summary>
        private void CheckSystemAndOS(DiagnosticReport report)
        {
            var sys = report.SystemInfo;
            sys.MachineName = Environment.MachineName;
            // Is64BitOperatingSystem describes the operating system, not this process, so a 32-bit
            // build of this tool running on 64-bit Windows still reports 64.
            sys.Is64Bit = Environment.Is64BitOperatingSystem;

            // These defaults stay in place whenever the key or a value is missing. With none of
            // the values present, the version string becomes "Windows  (Build )", with a double
            // space.
            string productName = "Windows";
            string displayVersion = "";
            string currentBuild = "";
            string editionId = "";

            try
            {
                using (var ntKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (ntKey != null)
                    {
                        var pn = ntKey.GetValue("ProductName");
                        if (pn != null) productName = pn.ToString();
                        
                        var dv = ntKey.GetValue("DisplayVersion");
                        // ReleaseId is read only when DisplayVersion is absent. If neither exists,
                        // the display version stays empty.
                        if (dv == null) dv = ntKey.GetValue("ReleaseId");
                        if (dv != null) displayVersion = dv.ToString();

                        var cb = ntKey.GetValue("CurrentBuildNumber");
                        if (cb != null) currentBuild = cb.ToString();

                        var ei = ntKey.GetValue("EditionID");
                        if (ei != null) editionId = ei.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // When the registry read throws, the framework's version string plus the exception
                // message becomes the product name. The Enterprise/IoT test below then runs
                // against that text.
                productName = Environment.OSVersion.VersionString + " (" + ex.Message + ")";
            }

            // Example: "Windows 10 Enterprise", "22H2" and "19045" give "Windows 10 Enterprise
            // 22H2 (Build 19045)". Trim removes only the outer spaces, so an empty display version
            // still leaves a double space in the middle.
            sys.OsVersion = string.Format("{0} {1} (Build {2})", productName, displayVersion, currentBuild).Trim();
            sys.OsEdition = editionId;

            // Pending Reboot Check
            bool pendingReboot = false;
            try
            {
                // Only the existence of each key is tested, not its contents. Either key being
                // present marks a reboot as pending. An access error falls into the empty catch
                // and leaves the flag false.
                using (var rb1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                {
                    if (rb1 != null) pendingReboot = true;
                }
                using (var rb2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                {
                    if (rb2 != null) pendingReboot = true;
                }
            }
            catch {}

            // This is a case-insensitive substring test on the product name only; EditionID is not
            // consulted. "Windows 11 Enterprise" and "Windows 10 IoT Enterprise" both pass, while
            // "Windows 10 Pro" gets a Warning.
            bool isEnterprise = productName.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                productName.IndexOf("IoT", StringComparison.OrdinalIgnoreCase) >= 0;

            string hint = "";
            if (!isEnterprise)
            {
                hint = "Official Teams Rooms on Windows is supported on Windows 10/11 IoT Enterprise or Windows Enterprise. Pro editions may experience policy or auto-update issues.";
            }
            if (pendingReboot)
            {
                // The space separator is added only when the edition hint is already present. An
                // Enterprise device with a pending reboot therefore gets just the reboot sentence,
                // and its status is still Pass.
                hint += (hint.Length > 0 ? " " : "") + "A reboot is currently pending on this device. Restart the room system to ensure updates apply cleanly.";
            }

            var osRes = new CheckResult(
                "OS_VERSION",
                "System & OS",
                "Windows Operating System Edition",
                isEnterprise ? CheckStatus.Pass : CheckStatus.Warning,
                string.Format("{0} ({1}-bit)", sys.OsVersion, sys.Is64Bit ? "64" : "32"),
                string.Format("Edition: {0}\nPending Reboot: {1}", editionId, pendingReboot ? "YES (System restart recommended)" : "No"),
                hint
            );

            report.Checks.Add(osRes);
        }

        #endregion

        #region Network Infrastructure & Routing

        /// <summary>
        /// Lists the network adapters and then runs several independent probes: a gateway ping, an
        /// HTTP fetch of the connectivity-test page, a timed DNS lookup, Schannel and .NET crypto
        /// registry reads, and a netsh firewall query. Each probe sits in its own try, so one
        /// failing probe does not stop the rest. The status comes from the first matching rule:
        /// NCSI failure gives Fail, weak TLS settings give Warning, and a gateway that does not
        /// answer ping gives Warning.
        /// </summary>
        private void CheckNetworkInfrastructure(DiagnosticReport report)
        {
            var net = report.NetworkInfo;
            var detailsBuilder = new StringBuilder();

            try
            {
                NetworkInterface[] ifaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var iface in ifaces)
                {
                    // Only loopback interfaces are skipped. Tunnel and virtual adapters are kept
                    // and appear in net.Adapters.
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    
                    var adapter = new NetworkAdapterInfo();
                    adapter.Name = iface.Name;
                    adapter.Description = iface.Description;
                    adapter.Status = iface.OperationalStatus.ToString();
                    adapter.Type = iface.NetworkInterfaceType.ToString();
                    // Speed is reported in bits per second. Integer division by 1,000,000
                    // truncates, so 1,000,000,000 shows as "1,000 Mbps" and 54,000,000 as "54
                    // Mbps". A speed of zero or less shows as "Unknown".
                    adapter.Speed = iface.Speed > 0 ? string.Format("{0:N0} Mbps", iface.Speed / 1000000) : "Unknown";
                    // PhysicalAddress.ToString writes the hex digits with no separators between
                    // the bytes.
                    adapter.MacAddress = iface.GetPhysicalAddress().ToString();

                    IPInterfaceProperties ipProps = iface.GetIPProperties();
                    if (ipProps != null)
                    {
                        // Only IPv4 addresses are kept here and in the gateway and DNS loops
                        // below. IPv6 entries are ignored throughout.
                        foreach (UnicastIPAddressInformation ua in ipProps.UnicastAddresses)
                        {
                            if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                adapter.Ipv4Addresses.Add(ua.Address.ToString());
                            }
                        }
                        foreach (GatewayIPAddressInformation gw in ipProps.GatewayAddresses)
                        {
                            if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                adapter.GatewayAddresses.Add(gw.Address.ToString());
                                // "None" is the marker for unset. The first IPv4 gateway met in
                                // enumeration order becomes DefaultGateway, whatever the status of
                                // the adapter that carries it.
                                if (net.DefaultGateway == "None")
                                {
                                    net.DefaultGateway = gw.Address.ToString();
                                }
                            }
                        }
                        foreach (IPAddress dns in ipProps.DnsAddresses)
                        {
                            if (dns.AddressFamily == AddressFamily.InterNetwork)
                            {
                                adapter.DnsServers.Add(dns.ToString());
                            }
                        }
                    }

                    // The primary adapter is the first one that is Up and has at least one IPv4
                    // address. It is chosen independently of the gateway, so PrimaryAdapterName
                    // and DefaultGateway can come from different adapters.
                    if (iface.OperationalStatus == OperationalStatus.Up && adapter.Ipv4Addresses.Count > 0)
                    {
                        if (net.PrimaryAdapterName == "None")
                        {
                            net.PrimaryAdapterName = adapter.Name;
                        }
                    }

                    net.Adapters.Add(adapter);
                }
            }
            catch (Exception ex)
            {
                // The enumeration error is recorded in the details text. Adapters already added
                // before the failure stay in the list, and the probes below still run.
                detailsBuilder.AppendLine("Error enumerating network interfaces: " + ex.Message);
            }

            // Ping Gateway
            if (net.DefaultGateway != "None")
            {
                try
                {
                    using (var ping = new Ping())
                    {
                        // The ping waits up to 2000 ms. A timeout or any other non-success status
                        // leaves GatewayReachable not set to true and GatewayPingMs not set. Only
                        // an exception sets the flag explicitly to false.
                        var reply = ping.Send(net.DefaultGateway, 2000);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            net.GatewayReachable = true;
                            net.GatewayPingMs = reply.RoundtripTime;
                        }
                    }
                }
                catch { net.GatewayReachable = false; }
            }

            // NCSI (Network Connection Status Indicator) - http://www.msftconnecttest.com/connecttest.txt
            try
            {
                var sw = Stopwatch.StartNew();
                // HttpWebRequest follows redirects by default. A captive portal therefore usually
                // shows up as a page whose body differs from the expected text, not as an
                // exception.
                HttpWebRequest ncsiReq = (HttpWebRequest)WebRequest.Create("http://www.msftconnecttest.com/connecttest.txt");
                ncsiReq.Timeout = 5000;
                using (HttpWebResponse ncsiResp = (HttpWebResponse)ncsiReq.GetResponse())
                using (StreamReader sr = new StreamReader(ncsiResp.GetResponseStream(), Encoding.UTF8))
                {
                    string content = sr.ReadToEnd().Trim();
                    sw.Stop();
                    // The body must equal the expected text exactly after trimming, ignoring case.
                    // Any other body, including an empty one, is reported as a captive portal or
                    // redirect.
                    if (content.Equals("Microsoft Connect Test", StringComparison.OrdinalIgnoreCase))
                    {
                        net.NcsiInternetReachable = true;
                        net.NcsiStatusDetails = string.Format("Direct Internet Connected ({0}ms)", sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        net.NcsiInternetReachable = false;
                        net.NcsiStatusDetails = "Captive Portal / Redirect Detected (Payload mismatch)";
                    }
                }
            }
            catch (Exception ex)
            {
                // GetResponse throws WebException for DNS failures, timeouts and HTTP error
                // statuses, so all of those end up here as unreachable.
                net.NcsiInternetReachable = false;
                net.NcsiStatusDetails = "Unreachable (" + ex.Message + ")";
            }

            // DNS local test for portal.rooms.microsoft.com
            try
            {
                var swDns = Stopwatch.StartNew();
                // Only the elapsed time is kept; the resolved addresses are thrown away. A value
                // of -1 marks failure, and the details line turns it into "Failed". The OS
                // resolver may answer from its cache, so a small value does not prove that a
                // network round trip took place.
                Dns.GetHostAddresses("portal.rooms.microsoft.com");
                swDns.Stop();
                net.DnsResolutionLatencyMs = swDns.ElapsedMilliseconds;
            }
            catch { net.DnsResolutionLatencyMs = -1; }

            // Check Schannel registry keys for TLS 1.2 Client
            try
            {
                // A missing key or missing values leave both Schannel flags as they were. Only an
                // explicit DisabledByDefault of 1, or an explicit Enabled of 0, changes them.
                using (var schKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client"))
                {
                    if (schKey != null)
                    {
                        var disabledByDefault = schKey.GetValue("DisabledByDefault");
                        var enabled = schKey.GetValue("Enabled");
                        // If a value is not numeric, Convert.ToInt32 throws into the empty catch.
                        // That also skips the Enabled test for this key.
                        if (disabledByDefault != null && Convert.ToInt32(disabledByDefault) == 1)
                        {
                            net.SchannelTls12DisabledByDefault = true;
                        }
                        if (enabled != null && Convert.ToInt32(enabled) == 0)
                        {
                            net.SchannelTls12ClientEnabled = false;
                        }
                    }
                }
            }
            catch {}

            // Check .NET Framework strong crypto registry keys
            try
            {
                // Only an explicit SchUseStrongCrypto value of 0 under this key turns
                // StrongCryptoEnabled off. A missing value leaves it as it was.
                using (var dotnetKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319"))
                {
                    if (dotnetKey != null)
                    {
                        var strongCrypto = dotnetKey.GetValue("SchUseStrongCrypto");
                        if (strongCrypto != null && Convert.ToInt32(strongCrypto) == 0)
                        {
                            net.StrongCryptoEnabled = false;
                        }
                    }
                }
            }
            catch {}

            // Audit netsh advfirewall status
            try
            {
                // Standard output is read to the end before WaitForExit is called. That way a
                // child that fills the output pipe cannot block while this code waits for it. The
                // other child-process calls in this engine follow the same order.
                var procInfo = new ProcessStartInfo("netsh", "advfirewall show allprofiles state")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(procInfo))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Each CRLF becomes ", " so netsh's multi-line report fits into one field.
                    // Blank lines therefore turn into runs like ", , ".
                    net.FirewallProfilesStatus = output.Trim().Replace("\r\n", ", ");
                }
            }
            catch { net.FirewallProfilesStatus = "Could not query advfirewall"; }

            detailsBuilder.AppendLine("Primary Adapter: " + net.PrimaryAdapterName);
            detailsBuilder.AppendLine(string.Format("Default Gateway: {0} (Reachable: {1}, Latency: {2}ms)", net.DefaultGateway, net.GatewayReachable ? "Yes" : "No", net.GatewayPingMs));
            detailsBuilder.AppendLine("NCSI Internet Test: " + net.NcsiStatusDetails);
            // A DNS latency of -1 is shown as "Failed"; any non-negative value is shown in
            // milliseconds.
            detailsBuilder.AppendLine(string.Format("DNS Latency: {0}ms", net.DnsResolutionLatencyMs >= 0 ? net.DnsResolutionLatencyMs.ToString() : "Failed"));
            detailsBuilder.AppendLine("Schannel TLS 1.2 Enabled: " + net.SchannelTls12ClientEnabled);
            detailsBuilder.AppendLine(".NET Strong Crypto (SchUseStrongCrypto): " + net.StrongCryptoEnabled);
            detailsBuilder.AppendLine("\nActive Adapters List:");
            foreach (var ad in net.Adapters)
            {
                // Every non-loopback adapter was stored, but only those whose status text is
                // exactly "Up" are listed here.
                if (ad.Status == "Up")
                {
                    detailsBuilder.AppendLine(string.Format(" - [{0}] {1} (IP: {2}, GW: {3}, DNS: {4})", 
                        ad.Name, ad.Description, 
                        ad.Ipv4Addresses.Count > 0 ? string.Join(", ", ad.Ipv4Addresses.ToArray()) : "None",
                        ad.GatewayAddresses.Count > 0 ? string.Join(", ", ad.GatewayAddresses.ToArray()) : "None",
                        ad.DnsServers.Count > 0 ? string.Join(", ", ad.DnsServers.ToArray()) : "None"));
                }
            }

            var status = CheckStatus.Pass;
            var msg = string.Format("Active Adapter: {0}, Gateway Ping: {1}ms, Internet NCSI: {2}", net.PrimaryAdapterName, net.GatewayPingMs, net.NcsiInternetReachable ? "OK" : "Failed");
            var hint = "";

            if (!net.NcsiInternetReachable)
            {
                status = CheckStatus.Fail;
                msg = "Internet connectivity test (NCSI) failed! Device cannot reach public Microsoft services.";
                hint = "Verify physical cable / Wi-Fi, DHCP lease, and ensure the network does not require a captive portal login.";
            }
            else if (!net.SchannelTls12ClientEnabled || net.SchannelTls12DisabledByDefault || !net.StrongCryptoEnabled)
            {
                status = CheckStatus.Warning;
                msg = "TLS 1.2 or .NET Strong Cryptography is disabled in Windows registry!";
                hint = "Enable TLS 1.2 in Schannel and set SchUseStrongCrypto=1 in HKLM\\SOFTWARE\\Microsoft\\.NETFramework\\v4.0.30319.";
            }
            else if (!net.GatewayReachable && net.DefaultGateway != "None")
            {
                // A device with no IPv4 gateway skips this branch entirely and can still pass.
                status = CheckStatus.Warning;
                msg = "Default Gateway did not respond to ICMP ping (may be blocked by router).";
            }

            report.Checks.Add(new CheckResult(
                "NET_INFRASTRUCTURE",
                "Network & SSL",
                "Network Adapters, Gateway & Internet NCSI",
                status,
                msg,
                detailsBuilder.ToString(),
                hint
            ));
        }

        #endregion

        #region Exhaustive Multi-Profile Agent & Tasks Audit

        /// <summary>
        /// Searches for the management agent through several independent sources: running
        /// processes, services (by fixed name and by a registry scan), scheduled tasks (schtasks,
        /// then PowerShell), files under every user profile and several system folders, and
        /// uninstall and configuration registry keys. All evidence goes into report.AgentAudit.
        /// After collection, IsOperating and IsInstalled are recomputed from that evidence,
        /// replacing the values set along the way. The result is Pass when the agent is operating,
        /// Warning when it is installed or only leftovers are found, and Fail when nothing is
        /// found.
        /// </summary>
        private void CheckAgentMultiProfileAudit(DiagnosticReport report)
        {
            var audit = report.AgentAudit;
            var detailsBuilder = new StringBuilder();
            bool anyExecutablesFound = false;
            bool anyDeepStorageFound = false;
            // "Not Installed" is the marker for no version yet. Each source writes a version only
            // while the marker or an empty string is still there. The first version found wins, in
            // the order processes, then files on disk, then the registry AgentVersion value.
            string detectedPrimaryPath = "";
            string detectedPrimaryVersion = "Not Installed";

            // 1. Check running processes
            string[] agentProcessNames = new string[] {
                "ServicePortalAgent", "WinAgentSvc", "AdminAgent", "ManagedRoomsService",
                "ManagedRoomsLauncher", "ManagedRoomsUpdater", "RoomsAgent", "Microsoft.ManagedRooms.Service",
                "TeamsAdminAgent"
            };

            // GetProcessesByName matches the exact name without ".exe". A name with no running
            // process just returns an empty array.
            foreach (string procName in agentProcessNames)
            {
                try
                {
                    var procs = Process.GetProcessesByName(procName);
                    foreach (var p in procs)
                    {
                        string exePath = "";
                        string procVer = "";
                        try
                        {
                            // Reading MainModule can throw, for example for a process of a
                            // different bitness or one this account may not inspect. The empty
                            // catch then leaves the path and version blank, but the process is
                            // still recorded as found.
                            if (p.MainModule != null)
                            {
                                exePath = p.MainModule.FileName ?? "";
                                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                                {
                                    var fvi = FileVersionInfo.GetVersionInfo(exePath);
                                    procVer = fvi.FileVersion ?? "";
                                }
                            }
                        }
                        catch { }

                        // Example output: "ServicePortalAgent.exe (PID: 4120, v<version>,
                        // <path>)". The version part or the path part is left out when it is
                        // empty.
                        string desc = string.Format("{0}.exe (PID: {1}{2}{3})", 
                            p.ProcessName, p.Id, 
                            !string.IsNullOrEmpty(procVer) ? ", v" + procVer : "", 
                            !string.IsNullOrEmpty(exePath) ? ", " + exePath : "");
                        
                        audit.RunningProcessesFound.Add(desc);
                        // These flags are set early but are recomputed from the collected lists
                        // further down, so they only matter until then.
                        audit.IsOperating = true;
                        audit.IsInstalled = true;
                        
                        if (!string.IsNullOrEmpty(procVer))
                        {
                            if (string.IsNullOrEmpty(detectedPrimaryVersion) || detectedPrimaryVersion == "Not Installed")
                            {
                                detectedPrimaryVersion = procVer;
                                detectedPrimaryPath = exePath;
                            }
                        }
                    }
                }
                catch {}
            }

            // 2. Check registered Windows Services
            string[] agentServiceNames = new string[] {
                "ServicePortalAgent", "ManagedRoomsService", "WinDeviceAdminAgent",
                "WinAgentSvc", "AdminAgent", "TeamsAdminAgent", "RoomsAgent", "MTRService"
            };

            foreach (string svcName in agentServiceNames)
            {
                try
                {
                    // Creating a ServiceController does not check that the service exists. Reading
                    // Status does, and it throws for a service that is not installed. The empty
                    // catch skips that name.
                    using (var sc = new ServiceController(svcName))
                    {
                        string status = sc.Status.ToString();
                        // Entries take the form "DisplayName (Status)". Later code searches this
                        // text for "Running" to decide whether a service is active.
                        audit.ServicesFound.Add(string.Format("{0} ({1})", sc.DisplayName ?? svcName, status));
                        audit.IsInstalled = true;
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            audit.IsOperating = true;
                        }
                    }
                }
                catch {}
            }

            // Scan registry directly for rogue agent services or WinAgentSvc aliases
            try
            {
                // Every service key name is checked for four substrings, ignoring case. This
                // catches service names that are not in the fixed list above.
                using (var svcKeys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (svcKeys != null)
                    {
                        foreach (string sub in svcKeys.GetSubKeyNames())
                        {
                            if (sub.IndexOf("ManagedRoom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                sub.IndexOf("ServicePortal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                sub.IndexOf("WinAgentSvc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                sub.IndexOf("AdminAgent", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // The duplicate test looks for the key name inside the
                                // "DisplayName (Status)" strings already recorded, ignoring case.
                                // A match therefore depends on the key name appearing in the
                                // stored display text.
                                bool alreadyListed = false;
                                foreach (string sf in audit.ServicesFound)
                                {
                                    if (sf.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        alreadyListed = true; break;
                                    }
                                }
                                if (!alreadyListed)
                                {
                                    try
                                    {
                                        using (ServiceController subSc = new ServiceController(sub))
                                        {
                                            audit.ServicesFound.Add(string.Format("{0} ({1})", subSc.DisplayName ?? sub, subSc.Status));
                                            audit.IsInstalled = true;
                                            if (subSc.Status == ServiceControllerStatus.Running) audit.IsOperating = true;
                                        }
                                    }
                                    catch
                                    {
                                        // If the service cannot be opened through
                                        // ServiceController, the bare key name is still recorded
                                        // with a registry marker and counts as an installation.
                                        audit.ServicesFound.Add(sub + " (Configured in Registry)");
                                        audit.IsInstalled = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch {}

            // 3. Check Scheduled Tasks using schtasks /query
            string[] taskPathsToCheck = new string[] {
                "\\Microsoft\\ManagedRooms\\ManagedRoomsLauncher",
                "\\Microsoft\\ManagedRooms\\ManagedRoomsUpdater",
                "ManagedRoomsLauncher",
                "ManagedRoomsUpdater"
            };

            // Both the full folder paths and the bare names are queried, each in a separate
            // schtasks call. The task name is recorded exactly as it was queried.
            foreach (string tName in taskPathsToCheck)
            {
                try
                {
                    // With "/fo list /v", schtasks prints one "Label: value" line per property.
                    // The loop below picks out fields by their line prefix.
                    var procInfo = new ProcessStartInfo("schtasks", string.Format("/query /tn \"{0}\" /fo list /v", tName))
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(procInfo))
                    {
                        // A task that does not exist produces no "TaskName:" line on standard
                        // output, and the query result is ignored.
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();

                        if (!string.IsNullOrEmpty(output) && output.IndexOf("TaskName:", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var scan = new TaskScanResult();
                            scan.TaskName = tName;
                            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var l in lines)
                            {
                                string val = l.Trim();
                                if (val.StartsWith("Status:", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Each Substring offset equals the length of its prefix:
                                    // "Status:" is 7 characters; "Run As User:", "Task To Run:"
                                    // and "Last Result:" are 12; "Last Run Time:" is 14. Example:
                                    // "Status: Ready" gives "Ready". The labels are English text,
                                    // so output in another display language fills none of these
                                    // fields.
                                    scan.State = val.Substring(7).Trim();
                                }
                                else if (val.StartsWith("Run As User:", StringComparison.OrdinalIgnoreCase))
                                {
                                    scan.RunAsUser = val.Substring(12).Trim();
                                }
                                else if (val.StartsWith("Task To Run:", StringComparison.OrdinalIgnoreCase))
                                {
                                    scan.ActionPath = val.Substring(12).Trim();
                                }
                                else if (val.StartsWith("Last Run Time:", StringComparison.OrdinalIgnoreCase))
                                {
                                    scan.LastRunTime = val.Substring(14).Trim();
                                }
                                else if (val.StartsWith("Last Result:", StringComparison.OrdinalIgnoreCase))
                                {
                                    scan.LastExitCode = val.Substring(12).Trim();
                                }
                            }
                            // Deduplicate tasks based on full TaskName path
                            bool scanExists = false;
                            // Tasks are compared by the name used in the query. If both the
                            // full-path query and the bare-name query succeed for the same task,
                            // both entries are kept.
                            foreach (var existing in audit.ScheduledTasksFound)
                            {
                                if (string.Equals(existing.TaskName, scan.TaskName, StringComparison.OrdinalIgnoreCase))
                                {
                                    scanExists = true;
                                    break;
                                }
                            }
                            if (!scanExists)
                            {
                                audit.ScheduledTasksFound.Add(scan);
                                audit.IsInstalled = true;
                            }
                        }
                    }
                }
                catch {}
            }

            // 3.1 Comprehensive Scheduled Tasks scanning using PowerShell Get-ScheduledTask
            // Retrieves all tasks (enabled/disabled) matching ManagedRooms or agent names across any folder path.
            try
            {
                // PowerShell prints one line per matching task, with five fields joined by ";;;":
                // name, folder path, state, principal user ID and the action's executable. A task
                // with several actions makes the last field a list, which PowerShell joins with
                // spaces when it concatenates strings.
                string psArgs = "-NoProfile -NonInteractive -Command \"Get-ScheduledTask | Where-Object { $_.TaskPath -match 'ManagedRooms' -or $_.TaskName -match 'ManagedRooms|ServicePortal|AdminAgent|WinAgent' } | ForEach-Object { $_.TaskName + ';;;' + $_.TaskPath + ';;;' + $_.State + ';;;' + $_.Principal.UserId + ';;;' + $_.Actions.Execute }\"";
                var psInfo = new ProcessStartInfo("powershell", psArgs)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psInfo))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    
                    string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ln in lines)
                    {
                        string[] parts = ln.Split(new[] { ";;;" }, StringSplitOptions.None);
                        // Lines with fewer than four fields, such as blank lines or stray
                        // messages, are ignored. The fifth field, the action path, is optional.
                        if (parts.Length >= 4)
                        {
                            string tName = parts[0].Trim();
                            
                            // Check if this task is already registered in audit.ScheduledTasksFound
                            bool alreadyExists = false;
                            foreach (var existing in audit.ScheduledTasksFound)
                            {
                                // A task counts as already known when its name equals, or is the
                                // ending of, a name already recorded. So "ManagedRoomsLauncher"
                                // matches the schtasks entry
                                // "\Microsoft\ManagedRooms\ManagedRoomsLauncher" and is not added
                                // a second time.
                                if (string.Equals(existing.TaskName, tName, StringComparison.OrdinalIgnoreCase) ||
                                    existing.TaskName.EndsWith(tName, StringComparison.OrdinalIgnoreCase))
                                {
                                    alreadyExists = true;
                                    break;
                                }
                            }

                            if (!alreadyExists)
                            {
                                var scan = new TaskScanResult();
                                scan.TaskName = tName;
                                scan.TaskPath = parts[1].Trim();
                                scan.State = parts[2].Trim();
                                scan.RunAsUser = parts[3].Trim();
                                if (parts.Length > 4) scan.ActionPath = parts[4].Trim();
                                
                                audit.ScheduledTasksFound.Add(scan);
                                audit.IsInstalled = true;
                            }
                        }
                    }
                }
            }
            catch {}

            // 4. Scan File System across ALL user profiles and system folders
            var profilesToScan = new List<string>();
            
            // Detect all profiles dynamically
            try
            {
                // Every folder under C:\Users gets five agent subpaths, including shared profile
                // folders if present. The drive letter is fixed rather than taken from the
                // environment.
                string usersRoot = @"C:\Users";
                if (Directory.Exists(usersRoot))
                {
                    foreach (var userDir in Directory.GetDirectories(usersRoot))
                    {
                        profilesToScan.Add(Path.Combine(userDir, @"AppData\Local\ServicePortalAgent"));
                        profilesToScan.Add(Path.Combine(userDir, @"AppData\Local\Microsoft\ManagedRooms"));
                        profilesToScan.Add(Path.Combine(userDir, @"AppData\Roaming\Microsoft\ManagedRooms"));
                        profilesToScan.Add(Path.Combine(userDir, @"AppData\Local\Programs\ServicePortalAgent"));
                        profilesToScan.Add(Path.Combine(userDir, @"AppData\Local\AdminAgent"));
                    }
                }
            }
            catch {}

            // System profile and service profile locations
            profilesToScan.Add(@"C:\Windows\ServiceProfiles\LocalService\AppData\Local\ServicePortalAgent");
            // The fixed service-profile, program and data folders are added after the per-user
            // entries, so user profiles appear first in ProfileLocationsChecked.
            profilesToScan.Add(@"C:\Windows\ServiceProfiles\NetworkService\AppData\Local\ServicePortalAgent");
            profilesToScan.Add(@"C:\Windows\System32\config\systemprofile\AppData\Local\ServicePortalAgent");
            profilesToScan.Add(@"C:\Windows\SysWOW64\config\systemprofile\AppData\Local\ServicePortalAgent");
            profilesToScan.Add(@"C:\Program Files\Microsoft Managed Rooms");
            profilesToScan.Add(@"C:\Program Files (x86)\Microsoft Managed Rooms");
            profilesToScan.Add(@"C:\Program Files\AdminAgent");
            profilesToScan.Add(@"C:\Program Files (x86)\AdminAgent");
            profilesToScan.Add(@"C:\Program Files\Microsoft\ManagedRoomsAgent");
            profilesToScan.Add(@"C:\Program Files (x86)\Microsoft\ManagedRoomsAgent");
            profilesToScan.Add(@"C:\ProgramData\Microsoft\ManagedRooms");
            profilesToScan.Add(@"C:\ProgramData\ServicePortalAgent");
            profilesToScan.Add(@"C:\Rigel");

            // Every candidate path is recorded, whether or not it exists. Only folders that exist
            // are walked.
            foreach (var locPath in profilesToScan)
            {
                var result = new ProfileScanResult();
                result.PathChecked = locPath;
                
                try
                {
                    result.Exists = Directory.Exists(locPath);
                }
                catch
                {
                    result.Exists = false;
                }

                // Extract profile name from path if it's under Users or Service Profiles
                if (locPath.IndexOf(@"C:\Users", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.LocationType = "User Profile";
                    // Splitting on backslashes turns "C:\Users\<user>\AppData\..." into "C:",
                    // "Users", "<user>", ..., so index 2 is the profile folder. For
                    // "C:\Windows\ServiceProfiles\LocalService\..." index 3 is "LocalService".
                    string[] split = locPath.Split('\\');
                    if (split.Length > 2) result.ProfileName = split[2];
                }
                else if (locPath.IndexOf("ServiceProfiles", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.LocationType = "Service Profile";
                    string[] split = locPath.Split('\\');
                    if (split.Length > 3) result.ProfileName = split[3];
                }
                else
                {
                    result.LocationType = "System Folder";
                    result.ProfileName = "System";
                }

                // Existence alone sets anyDeepStorageFound, even for an empty folder.
                // anyExecutablesFound is shared across all locations, so once it has been set,
                // every later existing folder sets IsInstalled again.
                if (result.Exists)
                {
                    anyDeepStorageFound = true;
                    // A depth of 4 covers the folder itself plus four levels of subfolders beneath
                    // it.
                    SafeScanDirectoryFiles(locPath, 4, result, ref detectedPrimaryPath, ref detectedPrimaryVersion, ref anyExecutablesFound);
                    if (anyExecutablesFound)
                    {
                        audit.IsInstalled = true;
                    }
                }
                audit.ProfileLocationsChecked.Add(result);
            }

            // 5. Registry Uninstall & Native MDM Keys
            string[] uninstallKeys = new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            // Both the native and the WOW6432Node uninstall lists are read. Any entry whose
            // DisplayName contains one of the five phrases marks the MSI as installed. If several
            // entries match, the last one read supplies the name and version.
            foreach (string uKeyPath in uninstallKeys)
            {
                try
                {
                    using (var uKey = Registry.LocalMachine.OpenSubKey(uKeyPath))
                    {
                        if (uKey != null)
                        {
                            foreach (string subKeyName in uKey.GetSubKeyNames())
                            {
                                // The try wraps the whole loop, so an exception on one entry ends
                                // the scan of that uninstall list.
                                using (var subKey = uKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        var displayName = subKey.GetValue("DisplayName");
                                        if (displayName != null)
                                        {
                                            string dnStr = displayName.ToString();
                                            if (dnStr.IndexOf("Managed Rooms", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                dnStr.IndexOf("Teams Rooms Pro", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                dnStr.IndexOf("ServicePortal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                dnStr.IndexOf("Device Admin Agent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                dnStr.IndexOf("WinAgentSvc", StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                audit.MsiInstalled = true;
                                                audit.IsInstalled = true;
                                                audit.MsiDisplayName = dnStr;
                                                var dv = subKey.GetValue("DisplayVersion");
                                                if (dv != null) audit.MsiVersion = dv.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch {}
            }

            // Any of these keys existing counts as an installation, even when none of the three
            // values below is present.
            string[] mdmParamKeys = new string[] {
                @"SOFTWARE\Microsoft\ManagedRooms",
                @"SOFTWARE\Microsoft\ServicePortalAgent",
                @"SOFTWARE\Microsoft\AdminAgent",
                @"SOFTWARE\WOW6432Node\Microsoft\ManagedRooms",
                @"SOFTWARE\WOW6432Node\Microsoft\ServicePortalAgent"
            };

            foreach (string mKeyPath in mdmParamKeys)
            {
                try
                {
                    using (var mKey = Registry.LocalMachine.OpenSubKey(mKeyPath))
                    {
                        if (mKey != null)
                        {
                            // Example: "HKLM\SOFTWARE\Microsoft\ManagedRooms (DeviceId: <id>)
                            // (EnrollmentKey: Present) (v<version>)". Each bracketed part is added
                            // only when its value exists.
                            string regDesc = "HKLM\\" + mKeyPath;
                            var deviceId = mKey.GetValue("DeviceId");
                            var enrollKey = mKey.GetValue("EnrollmentKey");
                            var agentVer = mKey.GetValue("AgentVersion");
                            
                            // For EnrollmentKey only its presence is written; its value never goes
                            // into the report.
                            if (deviceId != null) regDesc += " (DeviceId: " + deviceId.ToString() + ")";
                            if (enrollKey != null) regDesc += " (EnrollmentKey: Present)";
                            if (agentVer != null) regDesc += " (v" + agentVer.ToString() + ")";

                            audit.RegistryEntriesFound.Add(regDesc);
                            audit.IsInstalled = true;
                            
                            // The registry AgentVersion is the last version source. It is used
                            // only when no process or file supplied a version.
                            if (agentVer != null)
                            {
                                if (string.IsNullOrEmpty(detectedPrimaryVersion) || detectedPrimaryVersion == "Not Installed")
                                {
                                    detectedPrimaryVersion = agentVer.ToString();
                                }
                            }
                        }
                    }
                }
                catch {}
            }

            // Determine logical state
            bool procsFound = audit.RunningProcessesFound.Count > 0;
            // A service counts as active when its recorded text contains "Running", ignoring case.
            // Entries added only from the registry carry no status word, so they never match.
            bool svcsFound = false;
            foreach(var svcStr in audit.ServicesFound) {
                if (svcStr.IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0) { svcsFound = true; break; }
            }
            // A task in the Ready state counts as well as one that is Running.
            bool tasksFound = false;
            foreach(var t in audit.ScheduledTasksFound) {
                if (t.State.IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0 || t.State.IndexOf("Ready", StringComparison.OrdinalIgnoreCase) >= 0) { tasksFound = true; break; }
            }

            // A Ready or Running task is not enough on its own; it also needs an agent executable
            // on disk or a registered MSI. Example: no process, services stopped, task Ready,
            // executable found, gives operating. The same case with no executable and no MSI gives
            // installed but not operating.
            audit.IsOperating = procsFound || svcsFound || (tasksFound && (anyExecutablesFound || audit.MsiInstalled));
            // Any single piece of evidence is enough for installed: an operating agent, an MSI, an
            // executable, a task, a service entry or a configuration key.
            audit.IsInstalled = audit.IsOperating || audit.MsiInstalled || anyExecutablesFound || 
                                audit.ScheduledTasksFound.Count > 0 || audit.ServicesFound.Count > 0 || 
                                audit.RegistryEntriesFound.Count > 0;
            // Absent means no evidence at all and no existing agent folder, not even an empty one.
            audit.IsCompletelyAbsent = !audit.IsInstalled && !anyDeepStorageFound;

            // The reported version is chosen in this order: the first version detected; otherwise
            // the MSI version, unless it is empty or "Not Found"; otherwise the literal
            // "Detected".
            string finalVer = (!string.IsNullOrEmpty(detectedPrimaryVersion) && detectedPrimaryVersion != "Not Installed") 
                ? detectedPrimaryVersion 
                : ((!string.IsNullOrEmpty(audit.MsiVersion) && audit.MsiVersion != "Not Found") ? audit.MsiVersion : "Detected");
                
            // An agent that is not installed keeps "Not Installed", which the dashboard reads.
            if (audit.IsInstalled) report.SystemInfo.MtrAgentVersion = finalVer;

            // The summary lines use fixed-width labels, so the values line up in a monospaced
            // view.
            detailsBuilder.AppendLine(string.Format("Processes Detected: {0}", audit.RunningProcessesFound.Count > 0 ? string.Join(", ", audit.RunningProcessesFound.ToArray()) : "None running"));
            detailsBuilder.AppendLine(string.Format("Services Detected:  {0}", audit.ServicesFound.Count > 0 ? string.Join(", ", audit.ServicesFound.ToArray()) : "None found"));
            detailsBuilder.AppendLine(string.Format("Scheduled Tasks:    {0} found", audit.ScheduledTasksFound.Count));
            detailsBuilder.AppendLine(string.Format("MSI Package:        {0}", audit.MsiInstalled ? string.Format("Installed ({0} v{1})", audit.MsiDisplayName, audit.MsiVersion) : "Not registered"));
            detailsBuilder.AppendLine(string.Format("Registry Config:    {0}", audit.RegistryEntriesFound.Count > 0 ? string.Join("; ", audit.RegistryEntriesFound.ToArray()) : "None found"));
            detailsBuilder.AppendLine(string.Format("Locations Audited:  {0} directory paths", audit.ProfileLocationsChecked.Count));

            if (audit.RunningProcessesFound.Count > 0)
            {
                detailsBuilder.AppendLine("\nActive Agent Processes:");
                foreach (var pr in audit.RunningProcessesFound) detailsBuilder.AppendLine(" * " + pr);
            }
            if (audit.ScheduledTasksFound.Count > 0)
            {
                detailsBuilder.AppendLine("\nScheduled Tasks Found:");
                foreach (var tc in audit.ScheduledTasksFound) detailsBuilder.AppendLine(string.Format(" * {0} [State: {1}, RunAs: {2}, Action: {3}]", tc.TaskName, tc.State, tc.RunAsUser, tc.ActionPath));
            }
            detailsBuilder.AppendLine("\nLocations Scanned:");
            foreach (var locRes in audit.ProfileLocationsChecked)
            {
                if (locRes.Exists)
                {
                    // Only existing locations are listed. The scanner stops recording file names
                    // at 50 per location, so "50 files" can stand for more.
                    detailsBuilder.AppendLine(string.Format(" [EXISTS] [{0}:{1}] {2} ({3} files{4})", locRes.LocationType, locRes.ProfileName, locRes.PathChecked, locRes.DetectedFiles.Count, !string.IsNullOrEmpty(locRes.VersionFound) ? ", v" + locRes.VersionFound : ""));
                }
            }

            CheckStatus checkStatus;
            string msg = "";
            string hint = "";

            // The branches are tested in order: operating gives Pass, installed gives Warning,
            // only leftover folders give Warning, and no evidence at all gives Fail.
            if (audit.IsOperating)
            {
                checkStatus = CheckStatus.Pass;
                // The source text names the strongest evidence: the first running process;
                // otherwise every recorded service, stopped or running; otherwise the first
                // recorded task.
                string source = procsFound ? "Active Process: " + audit.RunningProcessesFound[0] : 
                                svcsFound ? "Service Running: " + string.Join(", ", audit.ServicesFound.ToArray()) : 
                                "Task Scheduler Active: " + audit.ScheduledTasksFound[0].TaskName;
                msg = string.Format("Teams Rooms Pro Agent is INSTALLED & OPERATING (v{0} - {1})", finalVer, source);
                audit.OperatingDetails = source;
            }
            else if (audit.IsInstalled)
            {
                checkStatus = CheckStatus.Warning;
                msg = string.Format("Teams Rooms Pro Agent is INSTALLED (v{0}) but NOT currently running (Process / Service / Task idle or stopped).", finalVer);
                hint = "Start the scheduled task ('\\Microsoft\\ManagedRooms\\ManagedRoomsLauncher') or restart the Windows Service / device to launch ServicePortalAgent.";
            }
            else if (anyDeepStorageFound)
            {
                checkStatus = CheckStatus.Warning;
                msg = "Agent remnants or log files detected, but executable or scheduled task is missing.";
                hint = "Reinstall the Microsoft Teams Rooms Pro Management Agent MSI with your tenant enrollment key.";
            }
            else
            {
                checkStatus = CheckStatus.Fail;
                msg = "CONFIRMED ABSENT: Exhaustive scan across all user profiles, Task Scheduler, and Registry verified the agent does NOT exist anywhere.";
                hint = "To manage this room in the Teams Rooms Pro Management Portal, install the agent MSI with your tenant enrollment key: msiexec.exe /i ManagedRoomsAgent.msi ENROLLMENTKEY=\"<key>\" /qn.";
            }

            audit.SummaryMessage = msg;
            report.Checks.Add(new CheckResult(
                "AGENT_AUDIT",
                "Agent & Service",
                "Exhaustive Multi-Profile Agent & Tasks Audit",
                checkStatus,
                msg,
                detailsBuilder.ToString(),
                hint
            ));
        }

        /// <summary>
        /// Starts the walk at depth 0. Results build up in res, and in the three ref values that
        /// the caller shares across all locations.
        /// </summary>
        private static void SafeScanDirectoryFiles(string dir, int maxDepth, ProfileScanResult res, ref string detectedPrimaryPath, ref string detectedPrimaryVersion, ref bool anyExecutablesFound)
        {
            SafeScanDirectoryFilesInternal(dir, 0, maxDepth, res, ref detectedPrimaryPath, ref detectedPrimaryVersion, ref anyExecutablesFound);
        }

        /// <summary>
        /// Records up to 50 file names with agent-related extensions per location. For names
        /// containing a known agent executable name, it reads the file version. Every directory and
        /// file access is wrapped in a try with an empty catch, so an unreadable folder is skipped
        /// and the walk goes on with its siblings.
        /// </summary>
        private static void SafeScanDirectoryFilesInternal(string currentDir, int currentDepth, int maxDepth, ProfileScanResult res, ref string detectedPrimaryPath, ref string detectedPrimaryVersion, ref bool anyExecutablesFound)
        {
            if (currentDepth > maxDepth) return;

            try
            {
                if (!Directory.Exists(currentDir)) return;
            }
            catch { return; }

            try
            {
                string[] files = Directory.GetFiles(currentDir);
                foreach (var f in files)
                {
                    string fn = Path.GetFileName(f);
                    // Log, JSON and config files count towards DetectedFiles, but only the
                    // executable names below can set anyExecutablesFound.
                    if (fn.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || 
                        fn.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                        fn.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                        fn.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                        fn.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
                    {
                        // The cap of 50 applies across all depths of one location. Names past the
                        // cap are not stored, but they are still tested for agent executables.
                        if (res.DetectedFiles.Count < 50)
                        {
                            res.DetectedFiles.Add(fn);
                        }

                        // This is a substring test on the file name. "AdminAgent.exe" also matches
                        // "TeamsAdminAgent.exe", and "RoomsAgent.exe" matches any name that ends
                        // in it.
                        if (fn.IndexOf("ServicePortalAgent.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fn.IndexOf("ManagedRoomsLauncher.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fn.IndexOf("ManagedRoomsUpdater.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fn.IndexOf("ManagedRoomsService.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fn.IndexOf("AdminAgent.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fn.IndexOf("WinAgentSvc.exe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fn.IndexOf("RoomsAgent.exe", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            anyExecutablesFound = true;
                            try
                            {
                                var fvi = FileVersionInfo.GetVersionInfo(f);
                                if (!string.IsNullOrEmpty(fvi.FileVersion))
                                {
                                    // VersionFound is overwritten by each later executable in the
                                    // same location, so it ends up holding the last one seen. The
                                    // shared primary version keeps the first.
                                    res.VersionFound = fvi.FileVersion;
                                    if (string.IsNullOrEmpty(detectedPrimaryVersion) || detectedPrimaryVersion == "Not Installed")
                                    {
                                        detectedPrimaryVersion = fvi.FileVersion;
                                        detectedPrimaryPath = f;
                                    }
                                }
                            }
                            catch {}
                        }
                    }
                }
            }
            catch {}

            // At currentDepth equal to maxDepth the files are still read but subfolders are not.
            // The test at the top handles calls made with a depth already past the limit.
            if (currentDepth < maxDepth)
            {
                try
                {
                    string[] subDirs = Directory.GetDirectories(currentDir);
                    foreach (var subDir in subDirs)
                    {
                        SafeScanDirectoryFilesInternal(subDir, currentDepth + 1, maxDepth, res, ref detectedPrimaryPath, ref detectedPrimaryVersion, ref anyExecutablesFound);
                    }
                }
                catch {}
            }
        }

        #endregion

        #region Teams Rooms Console Application (MTR App UI)

        /// <summary>
        /// Combines three signals about the room console app: a running process, the room account
        /// read from its settings XML, and the AppX package version from PowerShell. Pass requires
        /// the process to be running. A running process with no package version found still passes.
        /// An installed package with no running process gives a Warning.
        /// </summary>
        private void CheckMtrApp(DiagnosticReport report)
        {
            string appVer = "Not Found";
            bool isRunning = false;
            string roomUpn = "Not Configured";

            // Check SkypeRoomConsole.exe running processes
            Process[] procs = Process.GetProcessesByName("SkypeRoomConsole");
            // The second process name is looked up only when the first one has no running process.
            if (procs.Length == 0)
            {
                procs = Process.GetProcessesByName("TeamsRoomConsole"); // Pro / New Teams app
            }
            isRunning = (procs != null && procs.Length > 0);

            // Scan SkypeSettings.xml
            string settingsPath = @"C:\Users\Skype\AppData\Local\Packages\Microsoft.SkypeRoomSystem_8wekyb3d8bbwe\LocalState\SkypeSettings.xml";
            // Only this one fixed settings path is read. If the file is missing, the account stays
            // "Not Configured".
            if (File.Exists(settingsPath))
            {
                try
                {
                    string xmlContent = File.ReadAllText(settingsPath);
                    // A regex is run on the raw text rather than an XML parser. The lazy (.*?)
                    // does not cross line breaks, so a value split over several lines is not
                    // matched, and XML-escaped characters are kept exactly as written.
                    var upnMatch = Regex.Match(xmlContent, @"<UserPrincipalName>(.*?)</UserPrincipalName>", RegexOptions.IgnoreCase);
                    if (upnMatch.Success)
                    {
                        roomUpn = upnMatch.Groups[1].Value;
                    }
                    else
                    {
                        // Fall back to the Skype sign-in address
                        var skypeMatch = Regex.Match(xmlContent, @"<SkypeSignInAddress>(.*?)</SkypeSignInAddress>", RegexOptions.IgnoreCase);
                        if (skypeMatch.Success)
                        {
                            roomUpn = skypeMatch.Groups[1].Value;
                        }
                    }
                }
                catch {}
            }

            // Scan AppX Package using PowerShell
            string verStr = GetMtrPackageVersion();
            // GetMtrPackageVersion returns an empty string on failure or when no package matches.
            // Several matching packages give several lines, which are kept together as one string.
            if (!string.IsNullOrEmpty(verStr))
            {
                appVer = verStr;
            }

            report.SystemInfo.MtrAppVersion = appVer;
            report.SystemInfo.RoomAccountUpn = roomUpn;

            CheckStatus status;
            string msg;
            string details = string.Format("Process Running: {0}\nVersion: {1}\nRoom UPN: {2}\nConfig File: {3}", 
                isRunning ? "Yes" : "No", appVer, roomUpn, File.Exists(settingsPath) ? "Found" : "Not Found");

            string hint = "";

            // Example: version found but process not running gives Warning with the
            // desktop-session hint. No version but process running gives Pass. Neither gives
            // Warning with the reinstall hint.
            if (appVer != "Not Found" || isRunning)
            {
                status = CheckStatus.Pass;
                msg = string.Format("Teams Rooms App installed (Version: {0}, Running: {1})", appVer, isRunning ? "Yes" : "No");
                if (!isRunning)
                {
                    status = CheckStatus.Warning;
                    hint = "SkypeRoomConsole process is not actively running. If you are in the Windows Admin desktop session, this is normal.";
                }
            }
            else
            {
                status = CheckStatus.Warning;
                msg = "Teams Rooms App (SkypeRoomSystem) package not detected";
                // This note is added to the details only in the branch where the package was not
                // found.
                details += "\nNote: If this is an administrative or staging workstation, MTR app is not required, but MTR Pro Agent can still be tested.";
                hint = "If this is a physical Teams Room device, reinstall the Teams Rooms on Windows application using the official deployment MSI.";
            }

            report.Checks.Add(new CheckResult(
                "MTR_APP",
                "Agent & Service",
                "Teams Rooms Console Application",
                status,
                msg,
                details,
                hint
            ));
        }

        #endregion

        #region TPM 2.0 Hardware Security Check via WMI

        /// <summary>
        /// Queries Win32_Tpm in the security WMI namespace and reads only the first instance.
        /// Reading this namespace normally needs administrator rights. When the query fails, the
        /// error text becomes the details and the check fails as not detected, because tpmPresent
        /// stays false.
        /// </summary>
        private void CheckTpmHardware(DiagnosticReport report)
        {
            bool tpmPresent = false;
            bool tpmReady = false;
            string tpmSpecVersion = "Not Detected";
            string tpmManufacturer = "Unknown";

            string wmiInfo = "";

            try
            {
                // Query hardware TPM via WMI: root\cimv2\security\microsofttpm
                using (var searcher = new ManagementObjectSearcher(@"root\cimv2\security\microsofttpm", "SELECT * FROM Win32_Tpm"))
                {
                    foreach (ManagementObject tpmObj in searcher.Get())
                    {
                        tpmPresent = true;

                        // The tests below look only at how this string begins. For example, "2.0,
                        // 0, 1.38" counts as version 2.0, while "1.2, 2, 3" does not.
                        var specVer = tpmObj["SpecVersion"];
                        if (specVer != null) tpmSpecVersion = specVer.ToString();

                        var isActivated = tpmObj["IsActivated_InitialValue"];
                        var isEnabled = tpmObj["IsEnabled_InitialValue"];
                        var manufId = tpmObj["ManufacturerIdTxt"];
                        
                        if (manufId != null) tpmManufacturer = manufId.ToString();

                        // A missing property counts as false. Ready requires both activated and
                        // enabled to be true.
                        bool isAct = isActivated != null && Convert.ToBoolean(isActivated);
                        bool isEnab = isEnabled != null && Convert.ToBoolean(isEnabled);
                        tpmReady = isAct && isEnab;

                        wmiInfo = string.Format(
                            "TPM Present: True\nSpecification Version: {0}\nActivated: {1}\nEnabled: {2}\nManufacturer: {3}",
                            tpmSpecVersion, isAct, isEnab, tpmManufacturer);

                        // The loop stops after the first TPM instance, so any further instances
                        // are ignored.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                wmiInfo = "WMI Error querying Win32_Tpm: " + ex.Message;
            }

            report.SystemInfo.TpmPresent = tpmPresent;
            report.SystemInfo.TpmReady = tpmReady;
            report.SystemInfo.TpmVersion = tpmSpecVersion;

            CheckStatus status;
            string msg;
            string hint = "";

            // Pass needs the TPM to be present, at version 2.0 and ready. A 1.2 TPM fails even
            // when ready, and a 2.0 TPM that is not ready gives a Warning. With no TPM, the
            // version stays "Not Detected", but the first two branches are skipped only because
            // tpmPresent is false.
            if (tpmPresent && tpmSpecVersion.StartsWith("2.0") && tpmReady)
            {
                status = CheckStatus.Pass;
                msg = string.Format("TPM 2.0 is Present, Enabled, and Ready ({0})", tpmManufacturer);
            }
            else if (tpmPresent && !tpmSpecVersion.StartsWith("2.0"))
            {
                status = CheckStatus.Fail;
                msg = string.Format("TPM is present but version is {0} (TPM 2.0 is REQUIRED for Pro Portal registration)", tpmSpecVersion);
                hint = "Microsoft Teams Rooms Pro Management portal requires hardware TPM 2.0 for Device Provisioning Service (DPS) attestation. Enable TPM 2.0 in device BIOS/UEFI.";
            }
            else if (tpmPresent && !tpmReady)
            {
                status = CheckStatus.Warning;
                msg = "TPM 2.0 is present but not fully activated or owned";
                hint = "Clear and initialize the TPM chip via Windows Security or UEFI firmware settings.";
            }
            else
            {
                status = CheckStatus.Fail;
                msg = "TPM (Trusted Platform Module) was NOT detected on this device";
                hint = "Enable TPM 2.0 / Intel PTT / AMD fTPM in the device BIOS/UEFI. Hardware TPM 2.0 is strictly required for Teams Rooms Pro Management enrollment.";
            }

            report.Checks.Add(new CheckResult(
                "TPM_SECURITY",
                "Hardware & Time",
                "TPM 2.0 Hardware Security Chip",
                status,
                msg,
                wmiInfo,
                hint
            ));
        }

        #endregion

        #region NTP / Time Synchronization — Multi-Server SNTP v3 UDP 123 and Cloud HTTP Reference

        /// <summary>
        /// Records the Windows Time service state and the output of w32tm's status and
        /// configuration queries. It then sends an SNTP request to each configured server plus
        /// three public fallbacks. Finally it reads the Date header from a sign-in endpoint over
        /// HTTPS. The skew stored in SystemInfo is the offset from the first NTP server that
        /// answered, or the HTTP offset when none did.
        /// </summary>
        private void CheckNtpAndTimeSync(DiagnosticReport report)
        {
            var ntp = report.NtpInfo;
            var detailsBuilder = new StringBuilder();

            // 1. Query Windows Time Service (w32time) status via System.ServiceProcess
            try
            {
                using (var sc = new ServiceController("w32time"))
                {
                    // Stores the status name, such as "Running" or "Stopped". A service that
                    // cannot be read throws from Status, and the error text is stored instead.
                    ntp.WindowsTimeServiceStatus = sc.Status.ToString();
                }
            }
            catch (Exception ex)
            {
                ntp.WindowsTimeServiceStatus = "Error: " + ex.Message;
            }

            // 2. Active Sync Status (query /status) and configured NTP server (query /configuration)
            try
            {
                var psi = new ProcessStartInfo("w32tm", "/query /status");
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (var proc = Process.Start(psi))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();

                    // The dot in (.+) does not match a newline, so the capture runs to the end of
                    // the line, and Trim removes the trailing carriage return. The labels are
                    // English, so localized w32tm output leaves these fields unset.
                    var srcMatch = Regex.Match(output, @"Source:\s*(.+)", RegexOptions.IgnoreCase);
                    if (srcMatch.Success) ntp.ActiveTimeSource = srcMatch.Groups[1].Value.Trim();

                    var syncMatch = Regex.Match(output, @"Last Successful Sync Time:\s*(.+)", RegexOptions.IgnoreCase);
                    if (syncMatch.Success) ntp.LastSuccessfulSyncTime = syncMatch.Groups[1].Value.Trim();
                }

                var confPsi = new ProcessStartInfo("w32tm", "/query /configuration");
                confPsi.RedirectStandardOutput = true;
                confPsi.UseShellExecute = false;
                confPsi.CreateNoWindow = true;
                using (var proc = Process.Start(confPsi))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();

                    // This picks up the NtpServer line of the configuration output, which can hold
                    // server names mixed with flags and source keywords. The filter below
                    // separates them.
                    var supMatch = Regex.Match(output, @"NtpServer:\s*(.+)", RegexOptions.IgnoreCase);
                    if (supMatch.Success) ntp.ConfiguredNtpServers = supMatch.Groups[1].Value.Trim();
                }
            }
            catch {}

            // 3. Query Multiple NTP Servers via raw UDP Port 123 Sockets (RFC 5905, Mode 3 Client Request)
            List<string> serversToTry = new List<string>();
            // The string "None" is treated as no configured servers.
            if (!string.IsNullOrEmpty(ntp.ConfiguredNtpServers) && ntp.ConfiguredNtpServers != "None")
            {
                // Example: "time.windows.com,0x9 (Local)" splits into "time.windows.com", "0x9"
                // and "(Local)". The brackets are trimmed off, "0x9" is dropped as a flag and
                // "Local" as a keyword, which leaves just the host.
                var parts = ntp.ConfiguredNtpServers.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    string cleanServer = p.Trim().Trim('(', ')', '[', ']');
                    int dummyNum;
                    // Purely numeric tokens without a dot, such as "123", are dropped. An IPv4
                    // address contains dots and is kept. Tokens of two characters or fewer are
                    // dropped as well.
                    bool wasNumeric = int.TryParse(cleanServer, out dummyNum);

                    // Filter out flags and source keywords from the w32tm configuration line.
                    if (!string.IsNullOrEmpty(cleanServer) && 
                        !cleanServer.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                        !cleanServer.Equals("Local", StringComparison.OrdinalIgnoreCase) &&
                        !cleanServer.Equals("Policy", StringComparison.OrdinalIgnoreCase) &&
                        !cleanServer.Equals("Free-running", StringComparison.OrdinalIgnoreCase) &&
                        cleanServer.Length > 2)
                    {
                        // Accepted host must contain a dot OR not be purely numeric
                        if (cleanServer.Contains(".") || !wasNumeric)
                        {
                            // List.Contains compares case-sensitively, so "Time.Windows.com" from
                            // the configuration and the fallback "time.windows.com" would both be
                            // queried.
                            if (!serversToTry.Contains(cleanServer)) serversToTry.Add(cleanServer);
                        }
                    }
                }
            }

            // Standard fallbacks
            if (!serversToTry.Contains("time.windows.com")) serversToTry.Add("time.windows.com");
            if (!serversToTry.Contains("time.google.com")) serversToTry.Add("time.google.com");
            if (!serversToTry.Contains("pool.ntp.org")) serversToTry.Add("pool.ntp.org");

            int failedUdp = 0;
            double ntpOffset = 0;
            bool primaryQuerySuccess = false;

            // Servers are queried one after another, each with its own DNS lookup and up to 3
            // seconds of waiting for a reply. When UDP 123 is blocked, this loop takes several
            // seconds per server.
            foreach (var srv in serversToTry)
            {
                var res = QuerySingleNtpServer(srv);
                ntp.ServerResults.Add(res);

                if (res.Success)
                {
                    // Only the first server that succeeds sets the offset and the primary server.
                    // Later successes are recorded in ServerResults but do not change them.
                    if (!primaryQuerySuccess)
                    {
                        primaryQuerySuccess = true;
                        ntpOffset = res.CalculatedOffsetSeconds;
                        ntp.PrimaryServerTested = res.ServerHost;
                        ntp.PrimaryOffsetSeconds = res.CalculatedOffsetSeconds;
                    }
                }
                else
                {
                    failedUdp++;
                }
            }

            // Blocked means every server failed, whether through a timeout or through DNS or other
            // errors. Example: three servers with three failures gives true; any single success
            // gives false.
            ntp.AllUdp123Blocked = (failedUdp == serversToTry.Count);
            
            // 4. Query HTTP HEAD Date Header from cloud endpoint as cloud time reference (HTTP/HTTPS always allowed)
            double httpOffset = 0;
            bool httpRefOk = false;
            // The exact environment names "DoD" and "GCCHigh" select the .us sign-in host. Every
            // other value uses the .com host.
            string cloudRef = (this.SelectedCloudEnvironment == "DoD" || this.SelectedCloudEnvironment == "GCCHigh") 
                              ? "https://login.microsoftonline.us" 
                              : "https://login.microsoftonline.com";
            
            ntp.HttpCloudTimeServer = cloudRef;
            try
            {
                var webReq = (HttpWebRequest)WebRequest.Create(cloudRef);
                webReq.Method = "HEAD";
                webReq.Timeout = 5000;
                // GetResponse throws for non-success HTTP statuses, so an error reply is not used
                // for the offset even if it carried a Date header. The empty catch leaves
                // httpRefOk false and httpOffset at 0.
                using (var webResp = (HttpWebResponse)webReq.GetResponse())
                {
                    string dateHeader = webResp.Headers["Date"];
                    if (!string.IsNullOrEmpty(dateHeader))
                    {
                        DateTime parsedDate;
                        // An HTTP Date header ends in GMT, so TryParse converts it to local time;
                        // ToUniversalTime brings it back to UTC. The header has one-second
                        // resolution, so the offset also includes up to a second of truncation
                        // plus the request latency.
                        if (DateTime.TryParse(dateHeader, out parsedDate))
                        {
                            // HTTP Date header is GMT/UTC
                            parsedDate = parsedDate.ToUniversalTime();
                            // A positive value means the local clock is ahead of the server. This
                            // is the same sign convention as the NTP offset.
                            httpOffset = (DateTime.UtcNow - parsedDate).TotalSeconds;
                            httpRefOk = true;
                            ntp.HttpCloudTimeOffsetSeconds = httpOffset;
                        }
                    }
                }
            }
            catch {}

            // Consolidate Report clock skew
            report.SystemInfo.ClockSkewSeconds = primaryQuerySuccess ? ntpOffset : httpOffset;

            // By this point the skew is settled: the NTP offset when any server answered,
            // otherwise the HTTP offset, which is 0 when the HTTP reference also failed.
            detailsBuilder.AppendLine(string.Format("Windows Time Service (w32time): {0}", ntp.WindowsTimeServiceStatus));
            detailsBuilder.AppendLine(string.Format("Active Time Source: {0}", ntp.ActiveTimeSource));
            detailsBuilder.AppendLine(string.Format("Configured NTP Server: {0}", ntp.ConfiguredNtpServers));
            detailsBuilder.AppendLine(string.Format("Last Successful Sync: {0}", ntp.LastSuccessfulSyncTime));
            detailsBuilder.AppendLine(string.Format("Local System UTC Time: {0}", DateTime.UtcNow.ToString("o")));
            detailsBuilder.AppendLine(string.Format("HTTP Cloud Time Reference ({0}): Offset {1:F2}s (Status: {2})", cloudRef, httpOffset, httpRefOk ? "Success" : "Failed"));
            
            detailsBuilder.AppendLine("\nNTP Servers Tested (UDP 123):");
            foreach (var res in ntp.ServerResults)
            {
                if (res.Success)
                {
                    detailsBuilder.AppendLine(string.Format(" [SUCCESS] {0} ({1}:123) - Latency: {2}ms, Stratum: {3}, Server UTC: {4}, Offset: {5:F3}s", 
                        res.ServerHost, res.ResolvedIp, res.LatencyMs, res.Stratum, res.ServerTimeUtc, res.CalculatedOffsetSeconds));
                }
                else
                {
                    detailsBuilder.AppendLine(string.Format(" [FAILED]  {0} ({1}:123) - Error: {2} (Socket Code: {3})", 
                        res.ServerHost, string.IsNullOrEmpty(res.ResolvedIp) ? "No IP" : res.ResolvedIp, res.ErrorMessage, res.SocketErrorCode));
                }
            }

            // Assess status
            var status = CheckStatus.Pass;
            // When no NTP server answered, the message names "HTTP Reference" as the source.
            var msg = string.Format("Clock is accurately synchronized (Offset: {0:F2}s, Primary NTP: {1})", report.SystemInfo.ClockSkewSeconds, string.IsNullOrEmpty(ntp.PrimaryServerTested) ? "HTTP Reference" : ntp.PrimaryServerTested);
            var hint = "";

            // A skew past 5 minutes from the HTTP reference is still critical when UDP 123 is blocked.
            if (ntp.AllUdp123Blocked && Math.Abs(report.SystemInfo.ClockSkewSeconds) <= 300)
            {
                // Worked cases: all NTP queries fail with an HTTP offset of 12 s gives this
                // Warning; an HTTP offset of 400 s gives the Fail below; NTP working with a 45 s
                // offset gives the minor Warning; an offset of 20 s passes. If NTP and HTTP both
                // fail, the skew is 0, so this Warning applies.
                status = CheckStatus.Warning;
                msg = string.Format("All UDP Port 123 NTP queries failed (Outbound UDP 123 blocked by firewall!). HTTP Cloud Offset: {0:F2}s.", httpOffset);
                hint = "Network firewall is blocking outbound UDP port 123. Configure firewall rules to allow UDP 123 outbound to time.windows.com or your internal NTP server so Windows Time can maintain sync.";
            }
            else if (Math.Abs(report.SystemInfo.ClockSkewSeconds) > 300) // > 5 mins
            {
                status = CheckStatus.Fail;
                msg = string.Format("CRITICAL CLOCK SKEW DETECTED! Clock offset is {0:F1}s (> 5 minutes difference)", report.SystemInfo.ClockSkewSeconds);
                hint = "Clock drift greater than 5 minutes causes Entra ID (Azure AD) and Pro Management token exchange to fail with AADSTS500133 errors. Run 'w32tm /resync /force' immediately.";
            }
            else if (Math.Abs(report.SystemInfo.ClockSkewSeconds) > 30)
            {
                status = CheckStatus.Warning;
                msg = string.Format("Minor clock offset detected: {0:F1} seconds", report.SystemInfo.ClockSkewSeconds);
                hint = "Resynchronize Windows Time using 'w32tm /resync /force'.";
            }

            report.Checks.Add(new CheckResult(
                "TIME_SYNC",
                "Hardware & Time",
                "NTP Server Queries & Clock Synchronization",
                status,
                msg,
                detailsBuilder.ToString(),
                hint
            ));
        }

        /// <summary>
        /// Sends one 48-byte SNTP client packet to the first resolved address on port 123 and reads
        /// one reply. Only the whole seconds of the server's transmit timestamp are used. The
        /// round-trip delay is not subtracted, so the offset includes up to a second of truncation
        /// plus the network delay. Every outcome is returned as a result object; nothing is thrown
        /// to the caller.
        /// </summary>
        private NtpServerResult QuerySingleNtpServer(string ntpHost)
        {
            var res = new NtpServerResult();
            res.ServerHost = ntpHost;

            try
            {
                // 1. DNS Resolution
                IPAddress[] addressList = Dns.GetHostAddresses(ntpHost);
                // An unknown host normally raises a SocketException instead, which is caught below
                // with its error code recorded.
                if (addressList.Length == 0)
                {
                    res.Success = false;
                    res.ErrorMessage = "DNS resolution returned no IP addresses for NTP host.";
                    return res;
                }
                // Only the first resolved address is contacted, and it is the one shown in the
                // report.
                res.ResolvedIp = addressList[0].ToString();

                using (var udp = new UdpClient())
                {
                    // Receive waits at most 3 seconds. When that expires, it throws a
                    // SocketException, which is handled below.
                    udp.Client.ReceiveTimeout = 3000;
                    udp.Client.SendTimeout = 3000;
                    // Connect on UDP sends nothing. It fixes the remote endpoint so Send can leave
                    // it out, and datagrams from other addresses are not delivered to Receive.
                    udp.Connect(addressList[0], 123);

                    // Construct NTP Mode 3 Client Request (48-byte packet)
                    byte[] request = new byte[48];
                    request[0] = 0x1B; // 00 011 011: LI=0, VN=3, Mode=3 (Client Request)

                    var sw = Stopwatch.StartNew();
                    udp.Send(request, 48); // Explicitly send exactly 48 bytes (SNTPv3)

                    // Receive overwrites this endpoint with the sender's address; the Any/0 value
                    // only gives it something to start from.
                    IPEndPoint remoteAnyEp = new IPEndPoint(IPAddress.Any, 0);
                    byte[] response = udp.Receive(ref remoteAnyEp);
                    sw.Stop();

                    res.LatencyMs = sw.ElapsedMilliseconds;

                    // Replies shorter than the 48-byte header are rejected. Stratum and leap
                    // indicator are stored but do not affect Success.
                    if (response != null && response.Length >= 48)
                    {
                        res.Success = true;
                        
                        // Parse Leap Indicator (bits 6-7 of byte 0)
                        res.LeapIndicator = (response[0] >> 6) & 0x03;
                        // Stratum (byte 1)
                        res.Stratum = response[1];
                        
                        // Parse Transmit Timestamp (seconds integer part: bytes 40, 41, 42, 43; big-endian unsigned int)
                        ulong secondsSince1900 = 
                            ((ulong)response[40] << 24) |
                            ((ulong)response[41] << 16) |
                            ((ulong)response[42] << 8) |
                            ((ulong)response[43]);

                        // NTP epoch is January 1, 1900 00:00:00 UTC
                        DateTime ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        // The four big-endian bytes give whole seconds since the 1900 epoch.
                        // AddSeconds turns them into a UTC DateTime.
                        DateTime serverUtcTime = ntpEpoch.AddSeconds(secondsSince1900);

                        res.ServerTimeUtc = serverUtcTime.ToString("o");
                        
                        // Calculate offset: (Local UTC Time) - (NTP Server UTC Time)
                        TimeSpan offset = DateTime.UtcNow - serverUtcTime;
                        // Local minus server: a local clock 2 s ahead gives +2, the same sign as
                        // the HTTP offset, which is why the two can stand in for each other as
                        // ClockSkewSeconds.
                        res.CalculatedOffsetSeconds = offset.TotalSeconds;
                    }
                    else
                    {
                        res.Success = false;
                        res.ErrorMessage = "Truncated NTP response received from server.";
                    }
                }
            }
            catch (SocketException sockEx)
            {
                res.Success = false;
                // The socket error code is shown in the failure line of the details, next to the
                // message.
                res.SocketErrorCode = sockEx.ErrorCode;
                if (sockEx.ErrorCode == 10060) // WSAETIMEDOUT
                {
                    res.ErrorMessage = "Timed out waiting for UDP 123 response (Socket Error 10060 WSAETIMEDOUT). Outbound UDP 123 is likely blocked by firewall.";
                }
                else
                {
                    res.ErrorMessage = string.Format("Socket Error {0}: {1}", sockEx.ErrorCode, sockEx.Message);
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.ErrorMessage = ex.Message;
            }

            return res;
        }

        #endregion

        #region Proxy WinHTTP / WinINet Configuration Inspection

        /// <summary>
        /// Records the raw netsh WinHTTP proxy report and the machine-level WinINet proxy from
        /// HKLM, then classifies them by text search. Only one combination produces a Warning:
        /// WinHTTP is direct while WinINet has a proxy or PAC. A configured WinHTTP proxy still
        /// passes, with a hint about SSL interception.
        /// </summary>
        private void CheckProxyConfiguration(DiagnosticReport report)
        {
            string winhttpProxy = "DIRECT";
            string wininetProxy = "DIRECT";

            // 1. Query WinHTTP Proxy using netsh winhttp show proxy
            try
            {
                var psi = new ProcessStartInfo("netsh", "winhttp show proxy")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    // The whole netsh text is kept. The classification below searches it for the
                    // English phrases "Direct access" and "Proxy Server".
                    winhttpProxy = output.Trim();
                }
            }
            catch (Exception ex)
            {
                winhttpProxy = "Error querying netsh: " + ex.Message;
            }

            // 2. Query WinINet Proxy from Registry
            try
            {
                // Only the machine-wide key is read, so per-user proxy settings are not seen here.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key != null)
                    {
                        var proxyEnable = key.GetValue("ProxyEnable");
                        var proxyServer = key.GetValue("ProxyServer");
                        var autoConfig = key.GetValue("AutoConfigURL");

                        // A manual proxy takes priority over a PAC URL, and a ProxyEnable value
                        // other than 1 ignores ProxyServer. Example: ProxyEnable=0 with
                        // AutoConfigURL set gives "PAC: <url>"; neither set gives "DIRECT".
                        int enabled = proxyEnable != null ? Convert.ToInt32(proxyEnable) : 0;
                        if (enabled == 1 && proxyServer != null)
                        {
                            wininetProxy = "Server: " + proxyServer.ToString();
                        }
                        else if (autoConfig != null && !string.IsNullOrEmpty(autoConfig.ToString()))
                        {
                            wininetProxy = "PAC: " + autoConfig.ToString();
                        }
                    }
                }
            }
            catch {}

            report.SystemInfo.WinHttpProxy = winhttpProxy;
            report.SystemInfo.WinInetProxy = wininetProxy;

            string detailsMsg = string.Format(
                "WinHTTP Proxy Configuration (Used by Services):\n{0}\n\nWinINet Proxy Configuration (Machine Level):\n{1}",
                winhttpProxy, wininetProxy);

            // Evaluate status
            bool winhttpDirect = winhttpProxy.IndexOf("Direct access", StringComparison.OrdinalIgnoreCase) >= 0;
            // Any WinINet value other than the "DIRECT" default, PAC included, counts as proxied.
            bool wininetProxied = wininetProxy != "DIRECT";

            CheckStatus proxyStatus = CheckStatus.Pass;
            string msg = "WinHTTP and WinINet proxy settings inspected";
            string hint = "";

            // If netsh failed, the stored text has neither phrase, so neither of the first two
            // branches matches and the result is reported as a direct connection with a Pass
            // status.
            if (!winhttpDirect && winhttpProxy.IndexOf("Proxy Server", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                msg = "WinHTTP Proxy is configured for system services";
                hint = "Ensure the configured proxy does NOT perform SSL interception on Teams Rooms Pro endpoints and allows port 443 outbound without authentication.";
            }
            else if (winhttpDirect && wininetProxied)
            {
                proxyStatus = CheckStatus.Warning;
                msg = "WinINet proxy is configured, but WinHTTP is DIRECT";
                hint = "Teams Rooms Pro Agent runs under the LocalService account and uses WinHTTP proxy settings. If your network requires a proxy, import it to WinHTTP using: 'netsh winhttp import proxy source=ie'.";
            }
            else
            {
                msg = "Direct internet connection configured (No WinHTTP proxy)";
            }

            report.Checks.Add(new CheckResult(
                "PROXY_CONFIG",
                "Network & SSL",
                "WinHTTP & WinINet Proxy Configuration",
                proxyStatus,
                msg,
                detailsMsg,
                hint
            ));
        }

        #endregion

        #region Cloud Endpoints & Deep TLS Handshake Inspection

        /// <summary>
        /// Builds a new list on each call from a fixed host table for the environment; every entry
        /// uses port 443. Any name other than "DoD" or "GCCHigh" gets the Commercial table of 12
        /// hosts, five of them optional. DoD lists 6 hosts and GCCHigh 8, all required. IsRequired
        /// decides whether a DNS or TCP failure counts towards the required-failure total.
        /// </summary>
        public List<EndpointResult> GetEndpointsForEnvironment(string cloudEnv)
        {
            var list = new List<EndpointResult>();

            if (cloudEnv == "DoD")
            {
                list.Add(new EndpointResult { Host = "devices.dod.teams.microsoft.us", Port = 443, Description = "DoD Teams Rooms Pro Management Portal", CloudEnvironment = "DoD", IsRequired = true });
                list.Add(new EndpointResult { Host = "mmrdodiot.azure-devices.us", Port = 443, Description = "DoD Azure IoT Hub Endpoint", CloudEnvironment = "DoD", IsRequired = true });
                list.Add(new EndpointResult { Host = "global.azure-devices-provisioning.net", Port = 443, Description = "Azure DPS Device Provisioning Service", CloudEnvironment = "DoD", IsRequired = true });
                list.Add(new EndpointResult { Host = "login.microsoftonline.us", Port = 443, Description = "DoD Entra ID Authentication", CloudEnvironment = "DoD", IsRequired = true });
                list.Add(new EndpointResult { Host = "dod-graph.microsoft.us", Port = 443, Description = "DoD Microsoft Graph API", CloudEnvironment = "DoD", IsRequired = true });
                list.Add(new EndpointResult { Host = "enterpriseregistration.windows.net", Port = 443, Description = "Entra ID Device Registration Endpoint", CloudEnvironment = "DoD", IsRequired = true });
            }
            else if (cloudEnv == "GCCHigh")
            {
                list.Add(new EndpointResult { Host = "portal.rooms.microsoft.com", Port = 443, Description = "Teams Rooms Pro Management Portal", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "agent.rooms.microsoft.com", Port = 443, Description = "Pro Management Agent Core Endpoint", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "global.azure-devices-provisioning.net", Port = 443, Description = "Azure DPS Device Provisioning Service", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "mmrdodiot.azure-devices.us", Port = 443, Description = "Azure IoT Hub - US Gov / GCC-High", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "gj3ftstorage.blob.core.windows.net", Port = 443, Description = "Agent Packages & Storage Blob", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "login.microsoftonline.us", Port = 443, Description = "Microsoft Entra ID US Gov Authentication", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "graph.microsoft.us", Port = 443, Description = "Microsoft Graph US Gov API", CloudEnvironment = "GCCHigh", IsRequired = true });
                list.Add(new EndpointResult { Host = "enterpriseregistration.windows.net", Port = 443, Description = "Entra ID Device Registration Endpoint", CloudEnvironment = "GCCHigh", IsRequired = true });
            }
            else // Commercial Default
            {
                list.Add(new EndpointResult { Host = "agent.rooms.microsoft.com", Port = 443, Description = "Pro Management Agent Core Endpoint", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "portal.rooms.microsoft.com", Port = 443, Description = "Teams Rooms Pro Management Portal", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "global.azure-devices-provisioning.net", Port = 443, Description = "Azure DPS Device Provisioning Service", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "mmrprodnoamiot.azure-devices.net", Port = 443, Description = "Azure IoT Hub - Americas Region", CloudEnvironment = "Commercial", IsRequired = false });
                list.Add(new EndpointResult { Host = "mmrprodemeaiot.azure-devices.net", Port = 443, Description = "Azure IoT Hub - EMEA Region", CloudEnvironment = "Commercial", IsRequired = false });
                list.Add(new EndpointResult { Host = "mmrprodapaciot.azure-devices.net", Port = 443, Description = "Azure IoT Hub - APAC Region", CloudEnvironment = "Commercial", IsRequired = false });
                list.Add(new EndpointResult { Host = "gj3ftstorage.blob.core.windows.net", Port = 443, Description = "Agent Packages & Storage Blob", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "login.microsoftonline.com", Port = 443, Description = "Microsoft Entra ID Authentication", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "graph.microsoft.com", Port = 443, Description = "Microsoft Graph Management API", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "enterpriseregistration.windows.net", Port = 443, Description = "Entra ID Device Registration Endpoint", CloudEnvironment = "Commercial", IsRequired = true });
                list.Add(new EndpointResult { Host = "teams.microsoft.com", Port = 443, Description = "Microsoft Teams Service Endpoint", CloudEnvironment = "Commercial", IsRequired = false });
                list.Add(new EndpointResult { Host = "config.edge.skype.com", Port = 443, Description = "MTR Configuration & Policy Service", CloudEnvironment = "Commercial", IsRequired = false });
            }

            return list;
        }

        /// <summary>
        /// Tests each endpoint in turn, adds every result to report.Endpoints, and counts four
        /// kinds of failure. The status reports the most specific problem first: interception, then
        /// TLS failure, then certificate errors, then required reachability. Optional endpoints can
        /// still trigger the first three.
        /// </summary>
        private void CheckEndpointsAndCertificates(DiagnosticReport report)
        {
            var endpointsToTest = GetEndpointsForEnvironment(this.SelectedCloudEnvironment);

            int failedRequired = 0;
            int failedMitm = 0;
            int failedTls = 0;
            int failedCert = 0;

            foreach (var ep in endpointsToTest)
            {
                TestSingleEndpoint(ep);
                report.Endpoints.Add(ep);

                if (ep.IsRequired)
                {
                    if (!ep.DnsSuccess || !ep.TcpSuccess) failedRequired++;
                }
                if (ep.TlsHandshakeFailed) failedTls++;
                if (ep.SslMitmDetected) failedMitm++;
                // Certificate failures count only when TCP connected, so endpoints that stopped at
                // DNS or TCP are not counted here as well.
                if (!ep.CertValidationPassed && ep.TcpSuccess) failedCert++;
            }

            CheckStatus status;
            string msg;
            string details = string.Format(
                "Cloud Environment: {0}\nTested {1} Microsoft cloud endpoints.\nRequired Reachability Failures: {2}\nTLS Handshake Failures: {3}\nCertificate Validation Errors: {4}\nSSL MITM Interception Detected: {5}",
                this.SelectedCloudEnvironment, report.Endpoints.Count, failedRequired, failedTls, failedCert, failedMitm);

            string hint = "";

            if (failedMitm > 0)
            {
                status = CheckStatus.Fail;
                msg = string.Format("CRITICAL: SSL Break-and-Inspect (MITM) detected on {0} endpoint(s)!", failedMitm);
                hint = "Teams Rooms Pro Management agent strictly REJECTS intercepted certificates. Add an SSL bypass / exclusion rule on your firewall/proxy (e.g. Zscaler, Fortinet, Palo Alto) for *.rooms.microsoft.com and *.azure-devices.net.";
            }
            else if (failedTls > 0)
            {
                status = CheckStatus.Fail;
                msg = string.Format("TLS Handshake FAILED on {0} endpoint(s)!", failedTls);
                hint = "Inspect firewall SSL rules or cipher suite restrictions. Verify that TLS 1.2 is supported and not blocked by intermediate network devices.";
            }
            else if (failedCert > 0)
            {
                status = CheckStatus.Fail;
                msg = string.Format("Certificate validation failed on {0} endpoint(s)!", failedCert);
                hint = "Check system clock and verify that local trusted root authorities are up to date via Windows Update.";
            }
            else if (failedRequired > 0)
            {
                status = CheckStatus.Fail;
                msg = string.Format("{0} required cloud endpoint(s) failed DNS or TCP connection!", failedRequired);
                hint = "Check firewall outbound rules on TCP port 443. Ensure DNS resolution and routing to Microsoft cloud endpoints are operational.";
            }
            else
            {
                status = CheckStatus.Pass;
                // The count in this message is every endpoint tested, optional ones included.
                msg = string.Format("All {0} required cloud endpoints are reachable on Port 443 with valid Microsoft SSL certs ({1})", endpointsToTest.Count, this.SelectedCloudEnvironment);
            }

            report.Checks.Add(new CheckResult(
                "CLOUD_CONNECTIVITY",
                "Network & SSL",
                "Teams Rooms Pro Cloud Endpoints & Deep TLS Handshake",
                status,
                msg,
                details,
                hint
            ));
        }

        public EndpointResult TestCustomUrl(string inputUrl, string environment = "Custom")
        {
            var res = new EndpointResult();
            res.CloudEnvironment = environment;
            res.Description = "Custom User Specified Endpoint";

            // Parse host and port from input
            string cleanInput = inputUrl.Trim();
            if (cleanInput.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || cleanInput.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Uri uri = new Uri(cleanInput);
                    res.Host = uri.Host;
                    res.Port = uri.Port;
                }
                catch
                {
                    // Fallback string parse
                    res.Host = cleanInput;
                    res.Port = 443;
                }
            }
            else if (cleanInput.Contains(":"))
            {
                // The input is split on every colon and only the first two parts are used, so
                // "host:8443:x" connects to port 8443.
                string[] parts = cleanInput.Split(':');
                res.Host = parts[0].Trim();
                int p;
                res.Port = int.TryParse(parts[1].Trim(), out p) ? p : 443;
            }
            else
            {
                res.Host = cleanInput;
                res.Port = 443;
            }

            TestSingleEndpoint(res);
            return res;
        }

        /// <summary>
        /// Fills res in place in four stages: DNS lookup, a TCP connect with a 5-second wait, a TLS
        /// handshake that records the certificate chain and signs of interception, and an HTTPS
        /// HEAD request. A DNS or TCP failure returns early with ErrorMessage set. A TLS failure
        /// sets TlsHandshakeFailed and skips the HEAD request. The validation callback returns true
        /// for every certificate, so validity is recorded rather than enforced.
        /// </summary>
        public void TestSingleEndpoint(EndpointResult res)
        {
            // 1. DNS Resolution Test
            try
            {
                var swDns = Stopwatch.StartNew();
                // The lookup is timed and every address is stored. The TCP connect below resolves
                // the host again by name instead of using ResolvedIp.
                IPAddress[] addresses = Dns.GetHostAddresses(res.Host);
                swDns.Stop();
                res.DnsLatencyMs = swDns.ElapsedMilliseconds;

                if (addresses.Length > 0)
                {
                    res.DnsSuccess = true;
                    res.ResolvedIp = addresses[0].ToString();
                    foreach (var ip in addresses)
                    {
                        res.AllResolvedIps.Add(ip.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                res.DnsSuccess = false;
                res.ErrorMessage = "DNS Resolution Failed: " + ex.Message;
                return;
            }

            // 2. TCP Connect Test
            TcpClient tcp = null;
            try
            {
                tcp = new TcpClient();
                var swTcp = Stopwatch.StartNew();
                
                var asyncConnect = tcp.BeginConnect(res.Host, res.Port, null, null);
                // Any connect that has not finished successfully within 5 seconds, including one
                // that fails quickly, takes the else branch, whose message reports a timeout.
                bool success = asyncConnect.AsyncWaitHandle.WaitOne(5000, false);
                swTcp.Stop();

                if (success && tcp.Connected)
                {
                    // EndConnect completes the asynchronous call. LatencyMs covers only the TCP
                    // connect.
                    tcp.EndConnect(asyncConnect);
                    res.TcpSuccess = true;
                    res.LatencyMs = swTcp.ElapsedMilliseconds;
                }
                else
                {
                    res.TcpSuccess = false;
                    res.ErrorMessage = "TCP Connection timed out after 5000ms";
                    // Closing the client here also abandons a connect that is still pending.
                    if (tcp != null) { tcp.Close(); tcp = null; }
                    return;
                }
            }
            catch (Exception ex)
            {
                res.TcpSuccess = false;
                res.ErrorMessage = "TCP Socket Error: " + ex.Message;
                if (tcp != null) { tcp.Close(); tcp = null; }
                return;
            }

            // 3. Deep SSL/TLS Handshake Inspection
            try
            {
                // TLS runs over the socket that is already connected, so its failures are reported
                // separately from the connect stage above.
                NetworkStream netStream = tcp.GetStream();
                // Like the connect, each handshake read is bounded, so a server that accepts the
                // connection but never answers cannot hold the test forever.
                netStream.ReadTimeout = 5000;
                
                // With false, disposing the SslStream also disposes the network stream. The
                // finally block closes the TcpClient in either case.
                bool leaveInner = false;
                // Runs inside AuthenticateAsClient, before it returns. It copies the policy errors
                // and every chain element, turns the error flags into readable messages, runs the
                // interception heuristics, and returns true so the handshake finishes whatever it
                // found.
                RemoteCertificateValidationCallback validateCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    res.SslPolicyErrors = sslPolicyErrors.ToString();
                    
                    // Parse Certificate chain elements regardless of validity
                    if (chain != null && chain.ChainElements != null)
                    {
                        foreach (var element in chain.ChainElements)
                        {
                            var x509cert = element.Certificate;
                            var cInfo = new CertificateInfo();
                            cInfo.Subject = x509cert.Subject;
                            cInfo.Issuer = x509cert.Issuer;
                            cInfo.ValidFrom = x509cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss UTC");
                            cInfo.ValidTo = x509cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss UTC");
                            cInfo.Thumbprint = x509cert.Thumbprint;
                            cInfo.SerialNumber = x509cert.SerialNumber;
                            cInfo.SignatureAlgorithm = x509cert.SignatureAlgorithm.FriendlyName;
                            // Both flags compare subject and issuer names only; the signature is
                            // not checked.
                            cInfo.IsSelfSigned = (x509cert.Subject == x509cert.Issuer);
                            cInfo.IsRoot = (x509cert.Subject == x509cert.Issuer);

                            // Extract Subject Alternative Names (SANs)
                            try
                            {
                                foreach (X509Extension ext in x509cert.Extensions)
                                {
                                    // Format(false) prints the entries on one line separated by ",
                                    // ". The "DNS Name=" label is removed from each, and other
                                    // entry types keep their own prefixes.
                                    if (ext.Oid != null && ext.Oid.Value == "2.5.29.17") // SAN oid
                                    {
                                        var sanExtension = new AsnEncodedData(ext.Oid, ext.RawData);
                                        string sanStr = sanExtension.Format(false);
                                        var names = sanStr.Split(new[] { ", ", "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                        foreach (var n in names)
                                        {
                                            cInfo.SubjectAlternativeNames.Add(n.Trim().Replace("DNS Name=", ""));
                                        }
                                    }
                                }
                            }
                            catch {}

                            res.CertificateChain.Add(cInfo);
                        }
                        
                        var statusMessages = new List<string>();
                        // Only statuses other than NoError are kept, joined with "; ", for example
                        // "UntrustedRoot: <text>". An empty string means the chain reported no
                        // problems.
                        foreach (var status in chain.ChainStatus)
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                statusMessages.Add(status.Status.ToString() + ": " + status.StatusInformation.Trim());
                            }
                        }
                        res.ChainStatusDetails = string.Join("; ", statusMessages.ToArray());
                    }

                    // Each policy error flag that is set adds its own message, so a single
                    // certificate can produce up to three entries.
                    if (sslPolicyErrors == SslPolicyErrors.None)
                    {
                        res.CertValidationPassed = true;
                    }
                    else
                    {
                        res.CertValidationPassed = false;
                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                        {
                            res.CertValidationErrors.Add(string.Format("Host Mismatch: Server certificate does not match requested host '{0}'.", res.Host));
                        }
                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                        {
                            res.CertValidationErrors.Add("Certificate Not Available: Server failed to present an SSL certificate.");
                        }
                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                        {
                            res.CertValidationErrors.Add("Chain Errors: " + (string.IsNullOrEmpty(res.ChainStatusDetails) ? "Untrusted or invalid certificate chain." : res.ChainStatusDetails));
                        }
                    }

                    // Specific Pro Management and Microsoft Rooms CA Inspections / MITM Detection.
                    // The issuer is needed now: the handshake has not finished setting it yet.
                    if (certificate != null) res.SslIssuer = certificate.Issuer;
                    // This must run after SslIssuer and the chain list are filled, because it
                    // reads both.
                    InspectMitmCertificate(res);

                    return true;
                };

                using (var sslStream = new SslStream(netStream, leaveInner, validateCallback))
                {
                    bool authenticated = false;
                    try
                    {
                        // Offers TLS 1.2 and 1.3, with no client certificates and no revocation
                        // check. The host name is sent as the target name and is used for the
                        // name-mismatch test.
                        var m365Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                        sslStream.AuthenticateAsClient(res.Host, null, m365Protocols, false);
                        authenticated = true;
                    }
                    catch (Exception authEx)
                    {
                        // Fallback: TLS 1.2 only
                        if (authEx is System.NotSupportedException || authEx is ArgumentException || authEx.Message.IndexOf("algorithm", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The TLS 1.2-only retry runs only for NotSupportedException,
                            // ArgumentException, or a message that mentions "algorithm". Any other
                            // failure, or a failed retry, rethrows the original exception to the
                            // outer catch blocks.
                            try
                            {
                                sslStream.AuthenticateAsClient(res.Host, null, SslProtocols.Tls12, false);
                                authenticated = true;
                            }
                            catch {}
                        }
                        
                        if (!authenticated)
                        {
                            throw;
                        }
                    }

                    // These two flags mean the handshake completed, not that the certificate was
                    // valid. CertValidationPassed holds that separately.
                    res.TlsSuccess = true;
                    res.SslSuccess = true;
                    
                    res.TlsProtocol = sslStream.SslProtocol.ToString();
                    res.CipherAlgorithm = sslStream.CipherAlgorithm.ToString();
                    res.CipherStrength = sslStream.CipherStrength;
                    res.HashAlgorithm = sslStream.HashAlgorithm.ToString();
                    res.KeyExchangeAlgorithm = sslStream.KeyExchangeAlgorithm.ToString();

                    // These replace the issuer set in the callback with the same certificate's
                    // value, and add its subject and expiry. GetExpirationDateString returns the
                    // expiry as local-time text.
                    if (sslStream.RemoteCertificate != null)
                    {
                        res.SslIssuer = sslStream.RemoteCertificate.Issuer;
                        res.SslSubject = sslStream.RemoteCertificate.Subject;
                        res.SslExpiration = sslStream.RemoteCertificate.GetExpirationDateString();
                    }
                }
            }
            catch (AuthenticationException authEx)
            {
                // A handshake the server or client rejected ends here. The same text goes into
                // ErrorMessage so lists that show only that field still explain the failure.
                res.TlsHandshakeFailed = true;
                res.TlsHandshakeError = "TLS Handshake Failed: " + authEx.Message;
                res.ErrorMessage = res.TlsHandshakeError;
            }
            catch (System.IO.IOException ioEx)
            {
                // Also catches a peer that closes or resets the connection during the handshake,
                // and a read that runs past the 5-second ReadTimeout.
                res.TlsHandshakeFailed = true;
                res.TlsHandshakeError = "TLS Transport Error (Remote host closed connection during handshake): " + ioEx.Message;
                res.ErrorMessage = res.TlsHandshakeError;
            }
            catch (Exception ex)
            {
                res.TlsHandshakeFailed = true;
                res.TlsHandshakeError = "TLS Error: " + ex.Message;
                res.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs after every handshake attempt, so the HEAD request below opens a connection
                // of its own.
                if (tcp != null) { tcp.Close(); tcp = null; }
            }

            // 4. HTTP HEAD probe as secondary validation
            try
            {
                // Skipped when TLS failed, since an HTTPS request to the same host and port would
                // meet the same handshake.
                if (res.TcpSuccess && !res.TlsHandshakeFailed)
                {
                    string httpUrl = string.Format("https://{0}:{1}/", res.Host, res.Port);
                    var webReq = (HttpWebRequest)WebRequest.Create(httpUrl);
                    webReq.Method = "HEAD";
                    webReq.Timeout = 5000;
                    webReq.AllowAutoRedirect = false; // don't follow redirects so we can see immediate response

                    var swHttp = Stopwatch.StartNew();
                    using (var resp = (HttpWebResponse)webReq.GetResponse())
                    {
                        swHttp.Stop();
                        res.HttpSuccess = true;
                        res.HttpStatusCode = (int)resp.StatusCode;
                        res.HttpStatusDescription = resp.StatusDescription;
                        res.HttpLatencyMs = swHttp.ElapsedMilliseconds;
                    }
                }
            }
            catch (WebException webEx)
            {
                // Any HTTP response (e.g. 404 or 403 Forbidden from root) counts as socket reachability
                if (webEx.Response is HttpWebResponse)
                {
                    var errorResp = (HttpWebResponse)webEx.Response;
                    res.HttpSuccess = true; // Socket reachable
                    res.HttpStatusCode = (int)errorResp.StatusCode;
                    res.HttpStatusDescription = errorResp.StatusDescription;
                }
            }
            catch {}
        }

        /// <summary>
        /// Builds one lower-case string from the leaf issuer and every chain element's issuer and
        /// subject, then applies three tests in order, stopping at the first match. The tests are a
        /// list of vendor name fragments, a whole-word "cisco" outside "san francisco", and the
        /// absence of all five recognised issuer names. A match sets SslMitmDetected, MitmWarning
        /// and one CertValidationErrors entry. Only names are compared, never trust status.
        /// </summary>
        private void InspectMitmCertificate(EndpointResult res)
        {
            string combinedCertInfo = res.SslIssuer.ToLowerInvariant();
            if (res.CertificateChain.Count > 0)
            {
                foreach (var c in res.CertificateChain)
                {
                    combinedCertInfo += " " + c.Issuer.ToLowerInvariant() + " " + c.Subject.ToLowerInvariant();
                }
            }

            // List of corporate/MITM SSL proxy signatures
            string[] mitmSignatures = new string[] {
                "zscaler", "palo alto", "pan-os", "fortinet", "bluecoat", "cisco umbrella", 
                "cisco systems", "cisco ironport", "forcepoint", "checkpoint", "sophos", 
                "untangle", "cyberoam", "netskope", "broadcom", "symantec web security"
            };

            // Matches are substring tests, so a fragment can match anywhere in any subject or
            // issuer of the chain. The first fragment in list order that matches provides the
            // warning text.
            foreach (string sig in mitmSignatures)
            {
                if (combinedCertInfo.Contains(sig))
                {
                    res.SslMitmDetected = true;
                    res.MitmWarning = string.Format("Interception Proxy Detected: {0}", sig.ToUpper());
                    res.CertValidationErrors.Add("SSL Break-and-Inspect proxy detected: " + sig.ToUpper());
                    return;
                }
            }

            // Check Cisco separately to prevent matching "San Francisco"
            if (Regex.IsMatch(combinedCertInfo, @"\bcisco\b", RegexOptions.IgnoreCase) && !combinedCertInfo.Contains("san francisco"))
            {
                res.SslMitmDetected = true;
                res.MitmWarning = "Interception Proxy Detected: CISCO";
                res.CertValidationErrors.Add("SSL Break-and-Inspect proxy detected: CISCO");
                return;
            }

            // If issuer is completely unrecognized, flag as potential enterprise interceptor
            bool hasKnownMsRoot = combinedCertInfo.Contains("digicert") || 
                                  combinedCertInfo.Contains("microsoft") || 
                                  combinedCertInfo.Contains("cybertrust") || 
                                  combinedCertInfo.Contains("baltimore") || 
                                  combinedCertInfo.Contains("globalsign");

            // Example: a chain naming none of the five recognised names, such as a private company
            // CA, is flagged. One of them appearing anywhere in the chain clears this test. An
            // empty leaf issuer skips the flag.
            if (!hasKnownMsRoot && !string.IsNullOrEmpty(res.SslIssuer))
            {
                res.SslMitmDetected = true;
                res.MitmWarning = "Non-Microsoft Public CA Detected (Possible Enterprise MITM): " + res.SslIssuer;
                res.CertValidationErrors.Add("Non-Microsoft root authority detected on Microsoft endpoint: " + res.SslIssuer);
            }
        }

        #endregion

        #region Entra ID & Intune MDM Audit

        /// <summary>
        /// Runs dsregcmd /status, pulls four fields out of its text with regexes, then looks for an
        /// MDM enrollment in the registry. Only the join state decides the status: Pass when
        /// AzureAdJoined or WorkplaceJoined reads YES, otherwise Warning. MDM enrollment is shown
        /// in the details but does not change the status.
        /// </summary>
        private void CheckEntraIdAndMdm(DiagnosticReport report)
        {
            // Parse dsregcmd /status output
            string aadJoined = "NO";
            string workplaceJoined = "NO";
            string tenantId = "None";
            string deviceId = "None";
            string rawOutput = "";

            try
            {
                var psi = new ProcessStartInfo("dsregcmd", "/status")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    rawOutput = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();

                    // Parse AAD Joined
                    var aadMatch = Regex.Match(rawOutput, @"AzureAdJoined\s*:\s*(\w+)", RegexOptions.IgnoreCase);
                    // \w+ stops at the first non-word character, so "YES" or "NO" is captured and
                    // upper-cased. Only the first occurrence of each label is used.
                    if (aadMatch.Success) aadJoined = aadMatch.Groups[1].Value.ToUpper();

                    var workMatch = Regex.Match(rawOutput, @"WorkplaceJoined\s*:\s*(\w+)", RegexOptions.IgnoreCase);
                    if (workMatch.Success) workplaceJoined = workMatch.Groups[1].Value.ToUpper();

                    // The capture accepts only hex digits and hyphens, the GUID form, so a value
                    // in any other shape leaves "None".
                    var tenantMatch = Regex.Match(rawOutput, @"TenantId\s*:\s*([a-f0-9\-]+)", RegexOptions.IgnoreCase);
                    if (tenantMatch.Success) tenantId = tenantMatch.Groups[1].Value;

                    var deviceMatch = Regex.Match(rawOutput, @"DeviceId\s*:\s*([a-f0-9\-]+)", RegexOptions.IgnoreCase);
                    if (deviceMatch.Success) deviceId = deviceMatch.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
                // On failure, the join fields keep their "NO" and "None" defaults and the check
                // warns that the device is not joined.
                rawOutput = "Error executing dsregcmd: " + ex.Message;
            }

            report.SystemInfo.AzureAdJoined = aadJoined;
            report.SystemInfo.WorkplaceJoined = workplaceJoined;
            report.SystemInfo.TenantId = tenantId;
            report.SystemInfo.DeviceId = deviceId;

            // Check Intune MDM Enrollment in Registry
            bool mdmEnrolled = false;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                {
                    if (key != null)
                    {
                        foreach (string subKeyName in key.GetSubKeyNames())
                        {
                            using (var subKey = key.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    var providerID = subKey.GetValue("ProviderID");
                                    // An enrollment counts when its ProviderID contains "DM
                                    // Server", ignoring case. The first match stops the scan.
                                    if (providerID != null && providerID.ToString().IndexOf("DM Server", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        mdmEnrolled = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch {}

            CheckStatus status;
            string msg;
            string details = string.Format(
                "AzureAdJoined: {0}\nWorkplaceJoined: {1}\nTenant ID: {2}\nDevice ID: {3}\nIntune MDM Enrolled: {4}",
                aadJoined, workplaceJoined, tenantId, deviceId, mdmEnrolled ? "Yes" : "No");

            string hint = "";

            // The comparison is against upper-cased captures, so "yes" in any case passes.
            if (aadJoined == "YES" || workplaceJoined == "YES")
            {
                status = CheckStatus.Pass;
                msg = string.Format("Device is registered with Entra ID (AzureAdJoined: {0}, WorkplaceJoined: {1})", aadJoined, workplaceJoined);
            }
            else
            {
                status = CheckStatus.Warning;
                msg = "Device is not Entra ID (Azure AD) joined or workplace joined";
                hint = "While Teams Rooms Pro Management can enroll devices with hardware TPM, Entra ID join or workplace join is strongly recommended for seamless Intune MDM management and conditional access compliance.";
            }

            report.Checks.Add(new CheckResult(
                "ENTRA_MDM",
                "Identity & Cloud",
                "Microsoft Entra ID & Intune MDM State",
                status,
                msg,
                details,
                hint
            ));
        }

        #endregion

        #region Local Logs & Event Viewer Analysis

        /// <summary>
        /// Finds one agent log file, keeps its last 150 lines in report.AgentLogLines, and collects
        /// lines containing error keywords. It then looks at the newest 300 entries of the
        /// Application event log for agent or console sources. Any error from either source makes
        /// the result a Warning.
        /// </summary>
        private void CheckLogsAndEvents(DiagnosticReport report)
        {
            var errors = new List<string>();

            // 1. Agent Log File Discovery (check multiple locations dynamically)
            string logFile = null;
            
            // Default known paths
            var defaultPaths = new List<string>();
            defaultPaths.Add(@"C:\Windows\ServiceProfiles\LocalService\AppData\Local\ServicePortalAgent\Logs\ServicePortalAgent.log");
            defaultPaths.Add(@"C:\Windows\ServiceProfiles\LocalService\AppData\Local\ServicePortalAgent\logs\ServicePortalAgent.log");
            defaultPaths.Add(@"C:\Windows\System32\config\systemprofile\AppData\Local\ServicePortalAgent\Logs\ServicePortalAgent.log");
            defaultPaths.Add(@"C:\ProgramData\Microsoft\ManagedRooms\Logs\ManagedRooms.log");
            defaultPaths.Add(@"C:\ProgramData\ServicePortalAgent\Logs\ServicePortalAgent.log");
            defaultPaths.Add(@"C:\Program Files\AdminAgent\Logs\AdminAgent.log");

            // The first file that exists, in this fixed order, is used.
            foreach (var p in defaultPaths)
            {
                try
                {
                    if (File.Exists(p))
                    {
                        logFile = p;
                        break;
                    }
                }
                catch {}
            }

            // If not found in defaults, scan directories safely (max depth 3 to prevent UnauthorizedAccessException and very long recursive walks)
            if (logFile == null)
            {
                string[] searchDirs = new string[]
                {
                    @"C:\Windows\ServiceProfiles\LocalService\AppData\Local\ServicePortalAgent",
                    @"C:\Windows\System32\config\systemprofile\AppData\Local\ServicePortalAgent",
                    @"C:\ProgramData\Microsoft\ManagedRooms",
                    @"C:\ProgramData\ServicePortalAgent",
                    @"C:\Program Files\AdminAgent"
                };

                foreach (var dir in searchDirs)
                {
                    // Depth 3 covers each folder plus three levels below it. The first .log file
                    // found is used, whatever its name.
                    logFile = FindFirstLogFileSafe(dir, 3);
                    if (logFile != null) break;
                }
            }

            // File.Exists returns false for null, so a search that found nothing takes the else
            // branch.
            if (File.Exists(logFile))
            {
                try
                {
                    // Read last 150 lines cleanly
                    var tail = ReadLastLines(logFile, 150);
                    foreach (var line in tail)
                    {
                        report.AgentLogLines.Add(line);
                        // Whole lines are tested for the four keywords, ignoring case. For
                        // example, a line reading "0 errors" matches "ERROR" and is collected.
                        if (line.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("FATAL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("EXCEPTION", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("DPS FAILED", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            errors.Add(line.Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    report.AgentLogLines.Add("Could not read agent log: " + ex.Message);
                }
            }
            else
            {
                report.AgentLogLines.Add("No ServicePortalAgent log file found at expected path.");
            }

            // 2. Windows Event Log - Application Log
            try
            {
                using (var appLog = new EventLog("Application"))
                {
                    int count = 0;
                    // Walks backwards from the newest entry and counts every entry examined, not
                    // just the matches. At most 300 entries are read, whatever their source.
                    for (int i = appLog.Entries.Count - 1; i >= 0 && count < 300; i--)
                    {
                        count++;
                        var entry = appLog.Entries[i];
                        if (entry.Source.IndexOf("ManagedRoom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            entry.Source.IndexOf("ServicePortal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            entry.Source.IndexOf("SkypeRoom", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string evMsg = string.Format("[{0}] [{1}] {2}: {3}", 
                                entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss"), 
                                entry.EntryType, entry.Source, entry.Message);
                            
                            report.EventLogEntries.Add(evMsg);
                            
                            // Event errors are added only while the total collected so far,
                            // log-file errors included, is below five. Log-file lines have no such
                            // cap.
                            if (entry.EntryType == EventLogEntryType.Error && errors.Count < 5)
                            {
                                errors.Add("EventLog Error: " + entry.Message);
                            }
                        }
                    }
                }
            }
            catch {}

            CheckStatus status;
            string msg;
            string details = string.Format("Agent Log Lines Captured: {0}\nEvent Log Entries Captured: {1}\nRecent Errors Found: {2}", 
                report.AgentLogLines.Count, report.EventLogEntries.Count, errors.Count);

            string hint = "";
            if (errors.Count > 0)
            {
                status = CheckStatus.Warning;
                msg = string.Format("Found {0} error(s) in recent agent logs or Event Viewer", errors.Count);
                // Only the first three errors are shown. Log-file errors come first because they
                // were collected before the event entries.
                details += "\n\nRecent Errors Sample:\n" + string.Join("\n", errors.GetRange(0, Math.Min(errors.Count, 3)).ToArray());
                hint = "Inspect the full log in the 'Agent Logs' tab. Common errors include DPS provisioning 401/403 (licensing or clock skew) or TLS handshake failures.";
            }
            else
            {
                status = CheckStatus.Pass;
                msg = "No recent fatal errors detected in Agent Logs or Event Viewer";
            }

            report.Checks.Add(new CheckResult(
                "LOGS_DIAGNOSTICS",
                "Logs & Events",
                "Agent Diagnostics & Windows Event Log",
                status,
                msg,
                details,
                hint
            ));
        }

        /// <summary>
        /// Returns the trimmed standard output of a PowerShell package query, or "" if the process
        /// cannot start. Get-AppxPackage without -AllUsers lists packages for the account running
        /// this process. No match prints nothing, so the caller keeps "Not Found".
        /// </summary>
        private string GetMtrPackageVersion()
        {
            try
            {
                var psi = new ProcessStartInfo("powershell", "-NoProfile -Command \"(Get-AppxPackage -Name *SkypeRoomSystem*).Version\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                {
                    string outp = proc.StandardOutput.ReadToEnd().Trim();
                    proc.WaitForExit();
                    return outp;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// A depth-first search that checks a folder's own *.log files before its subfolders and
        /// returns the first path found, or null when there is none.
        /// </summary>
        private static string FindFirstLogFileSafe(string currentDir, int maxDepth)
        {
            return FindFirstLogFileSafeInternal(currentDir, 0, maxDepth);
        }

        private static string FindFirstLogFileSafeInternal(string currentDir, int currentDepth, int maxDepth)
        {
            if (currentDepth > maxDepth) return null;

            try
            {
                if (!Directory.Exists(currentDir)) return null;
            }
            catch { return null; }

            // Scan for .log files in current directory first
            try
            {
                // With a three-character extension in the pattern, Directory.GetFiles also matches
                // longer extensions that start with it, such as ".logx".
                string[] logs = Directory.GetFiles(currentDir, "*.log");
                if (logs != null && logs.Length > 0)
                {
                    // This is the first name the file system lists, which is not necessarily the
                    // newest log.
                    return logs[0];
                }
            }
            catch {}

            // Recurse into sub-directories up to maxDepth
            if (currentDepth < maxDepth)
            {
                try
                {
                    string[] subDirs = Directory.GetDirectories(currentDir);
                    foreach (var subDir in subDirs)
                    {
                        string found = FindFirstLogFileSafeInternal(subDir, currentDepth + 1, maxDepth);
                        if (found != null) return found;
                    }
                }
                catch {}
            }

            return null;
        }

        /// <summary>
        /// Reads the file once, keeping at most twice the requested count in memory. Example with
        /// count 150: at 301 lines the oldest 150 are dropped, leaving 151, and at the end the last
        /// 150 are returned. FileShare.ReadWrite allows reading a log that another process still
        /// has open for writing. On an I/O error, the lines read so far are returned, which can be
        /// more than count.
        /// </summary>
        private string[] ReadLastLines(string path, int count)
        {
            var lines = new List<string>();
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        lines.Add(line);
                        // Trimming in blocks of count keeps removals rare, instead of shifting the
                        // whole list after every new line.
                        if (lines.Count > count * 2)
                        {
                            lines.RemoveRange(0, count);
                        }
                    }
                }
                if (lines.Count > count)
                {
                    return lines.GetRange(lines.Count - count, count).ToArray();
                }
            }
            catch {}
            return lines.ToArray();
        }

        #endregion
    }
}
