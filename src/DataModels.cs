/*
 * Holds the data gathered by a network and room-system diagnostic run. Each class has a
 * constructor that seeds lists and most strings with empty values or readable placeholders, so a
 * caller can append to lists or print fields without null checks. DiagnosticReport owns one
 * instance of each aggregate record, plus lists of check results, endpoint probes and log lines.
 * Its CalculateCounts tallies the check statuses into three counters, and OverallStatus reads only
 * those counters. CalculateCounts must therefore run after Checks is filled and before
 * OverallStatus is read.
 */
using System;
using System.Collections.Generic;

namespace MTRTroubleshooter
{
    /// <summary>
    /// Represents details of an X.509 TLS/SSL certificate in the connection chain.
    /// </summary>
    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string Thumbprint { get; set; }
        public string SerialNumber { get; set; }
        public string SignatureAlgorithm { get; set; }
        public bool IsSelfSigned { get; set; }
        public bool IsRoot { get; set; }
        public List<string> SubjectAlternativeNames { get; set; }

        /// <summary>
        /// Every string starts empty and the alternative-name list starts as an empty list rather
        /// than null, so a certificate with no such names still shows an empty list; IsSelfSigned
        /// and IsRoot keep their default of false.
        /// </summary>
        public CertificateInfo()
        {
            Subject = string.Empty;
            Issuer = string.Empty;
            ValidFrom = string.Empty;
            ValidTo = string.Empty;
            Thumbprint = string.Empty;
            SerialNumber = string.Empty;
            SignatureAlgorithm = string.Empty;
            SubjectAlternativeNames = new List<string>();
        }
    }

    /// <summary>
    /// Represents network interface adapter details and capabilities.
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string Speed { get; set; }
        public string MacAddress { get; set; }
        public List<string> Ipv4Addresses { get; set; }
        public List<string> GatewayAddresses { get; set; }
        public List<string> DnsServers { get; set; }
        public bool DhcpEnabled { get; set; }

        /// <summary>
        /// Status, Type and Speed start as "Unknown" rather than empty, so an adapter whose
        /// properties were never filled still shows a readable placeholder; the three address lists
        /// start empty, and DhcpEnabled stays false.
        /// </summary>
        public NetworkAdapterInfo()
        {
            Name = string.Empty;
            Description = string.Empty;
            Status = "Unknown";
            Type = "Unknown";
            Speed = "Unknown";
            MacAddress = string.Empty;
            Ipv4Addresses = new List<string>();
            GatewayAddresses = new List<string>();
            DnsServers = new List<string>();
        }
    }

    /// <summary>
    /// Aggregated diagnostic information about Windows network connectivity.
    /// </summary>
    public class NetworkDiagnosticInfo
    {
        public List<NetworkAdapterInfo> Adapters { get; set; }
        public string PrimaryAdapterName { get; set; }
        public string DefaultGateway { get; set; }
        public bool GatewayReachable { get; set; }
        /// <summary>
        /// Holds -1 until a measurement is stored; a duration cannot be negative, so -1 separates
        /// "not measured" from a 0 ms reply, and readers should test for a negative value before
        /// printing milliseconds.
        /// </summary>
        public long GatewayPingMs { get; set; }
        public bool NcsiInternetReachable { get; set; }
        public string NcsiStatusDetails { get; set; }
        public long DnsResolutionLatencyMs { get; set; }
        public bool SchannelTls12ClientEnabled { get; set; }
        public bool SchannelTls12DisabledByDefault { get; set; }
        public bool StrongCryptoEnabled { get; set; }
        public string FirewallProfilesStatus { get; set; }

        /// <summary>
        /// The three TLS flags start in the permissive state (TLS 1.2 client on, not disabled by
        /// default, strong crypto on), so if nothing overwrites them the report shows no TLS
        /// restriction; both reachability flags start false, so nothing reads as reachable until
        /// set.
        /// </summary>
        public NetworkDiagnosticInfo()
        {
            Adapters = new List<NetworkAdapterInfo>();
            PrimaryAdapterName = "None";
            DefaultGateway = "None";
            GatewayReachable = false;
            GatewayPingMs = -1;
            NcsiInternetReachable = false;
            NcsiStatusDetails = "Not Tested";
            // Uses the same -1 "not measured" marker as GatewayPingMs.
            DnsResolutionLatencyMs = -1;
            SchannelTls12ClientEnabled = true;
            SchannelTls12DisabledByDefault = false;
            StrongCryptoEnabled = true;
            FirewallProfilesStatus = "Unknown";
        }
    }

    /// <summary>
    /// Detailed result of a single NTP server query.
    /// </summary>
    public class NtpServerResult
    {
        public string ServerHost { get; set; }
        public string ResolvedIp { get; set; }
        public int Port { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// LatencyMs, Stratum, LeapIndicator, CalculatedOffsetSeconds and SocketErrorCode are not
        /// set by the constructor and stay 0 until filled, so a zero alone cannot tell a failed
        /// query from a measured zero; read Success first.
        /// </summary>
        public long LatencyMs { get; set; }
        public int Stratum { get; set; }
        public int LeapIndicator { get; set; }
        public string ServerTimeUtc { get; set; }
        public double CalculatedOffsetSeconds { get; set; }
        public int SocketErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Port starts at 123, the standard NTP UDP port, and every string starts empty; Success
        /// stays false until a query result is stored.
        /// </summary>
        public NtpServerResult()
        {
            Port = 123;
            ServerHost = string.Empty;
            ResolvedIp = string.Empty;
            ServerTimeUtc = string.Empty;
            ErrorMessage = string.Empty;
        }
    }

    /// <summary>
    /// Aggregated diagnostic results regarding Windows Time service state and NTP checks.
    /// </summary>
    public class NtpDiagnosticInfo
    {
        public string WindowsTimeServiceStatus { get; set; }
        public string ActiveTimeSource { get; set; }
        public string ConfiguredNtpServers { get; set; }
        public string LastSuccessfulSyncTime { get; set; }
        public string HttpCloudTimeServer { get; set; }
        /// <summary>
        /// Not set by the constructor, so it reads 0.0 until filled; a zero offset here does not by
        /// itself prove a comparison took place.
        /// </summary>
        public double HttpCloudTimeOffsetSeconds { get; set; }
        public List<NtpServerResult> ServerResults { get; set; }
        public string PrimaryServerTested { get; set; }
        public double PrimaryOffsetSeconds { get; set; }
        /// <summary>
        /// Starts false, so a fresh record never claims that UDP 123 is blocked.
        /// </summary>
        public bool AllUdp123Blocked { get; set; }

        public NtpDiagnosticInfo()
        {
            WindowsTimeServiceStatus = "Unknown";
            ActiveTimeSource = "Unknown";
            ConfiguredNtpServers = "None";
            LastSuccessfulSyncTime = "Never";
            // Unlike the other strings, this defaults to a concrete host name rather than a
            // placeholder.
            HttpCloudTimeServer = "login.microsoftonline.com";
            ServerResults = new List<NtpServerResult>();
            PrimaryServerTested = "None";
        }
    }

    /// <summary>
    /// Represents scanning results for an individual profile folder or local application data directory.
    /// </summary>
    public class ProfileScanResult
    {
        public string PathChecked { get; set; }
        public string LocationType { get; set; }
        public string ProfileName { get; set; }
        /// <summary>
        /// Starts false, so an unscanned location reads as missing.
        /// </summary>
        public bool Exists { get; set; }
        public List<string> DetectedFiles { get; set; }
        public string VersionFound { get; set; }

        public ProfileScanResult()
        {
            PathChecked = string.Empty;
            // Defaults to "Profile"; any other location kind must be set explicitly.
            LocationType = "Profile";
            ProfileName = string.Empty;
            DetectedFiles = new List<string>();
            VersionFound = string.Empty;
        }
    }

    /// <summary>
    /// Represents details of a Windows Scheduled Task matching MTR or Teams keywords.
    /// </summary>
    public class TaskScanResult
    {
        public string TaskPath { get; set; }
        public string TaskName { get; set; }
        public string State { get; set; }
        public string RunAsUser { get; set; }
        public string ActionPath { get; set; }
        public string LastRunTime { get; set; }
        public string LastExitCode { get; set; }

        public TaskScanResult()
        {
            TaskPath = string.Empty;
            TaskName = string.Empty;
            // State starts as "Unknown" while every other string starts empty, so a task whose
            // state was never read is still labelled.
            State = "Unknown";
            RunAsUser = string.Empty;
            ActionPath = string.Empty;
            LastRunTime = string.Empty;
            LastExitCode = string.Empty;
        }
    }

    /// <summary>
    /// Deep forensic audit results searching for any traces of MTR Teams Rooms Agent placements.
    /// </summary>
    public class AgentExhaustiveAudit
    {
        public List<ProfileScanResult> ProfileLocationsChecked { get; set; }
        public List<TaskScanResult> ScheduledTasksFound { get; set; }
        public bool MsiInstalled { get; set; }
        public string MsiDisplayName { get; set; }
        public string MsiVersion { get; set; }
        public List<string> ServicesFound { get; set; }
        public List<string> RunningProcessesFound { get; set; }
        public List<string> RegistryEntriesFound { get; set; }
        /// <summary>
        /// All three status flags start false, IsCompletelyAbsent included, so a fresh audit claims
        /// neither presence nor absence until one of them is set.
        /// </summary>
        public bool IsOperating { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsCompletelyAbsent { get; set; }
        public string OperatingDetails { get; set; }
        public string SummaryMessage { get; set; }

        public AgentExhaustiveAudit()
        {
            ProfileLocationsChecked = new List<ProfileScanResult>();
            ScheduledTasksFound = new List<TaskScanResult>();
            MsiDisplayName = "Not Found";
            MsiVersion = "Not Found";
            ServicesFound = new List<string>();
            RunningProcessesFound = new List<string>();
            RegistryEntriesFound = new List<string>();
            IsOperating = false;
            IsInstalled = false;
            IsCompletelyAbsent = false;
            OperatingDetails = string.Empty;
            SummaryMessage = string.Empty;
        }
    }

    /// <summary>
    /// Outcome of one diagnostic check: identity, category, title, status, and the text shown for
    /// summary, details and remediation.
    /// </summary>
    public class CheckResult
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public CheckStatus Status { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }
        public string Remediation { get; set; }

        /// <summary>
        /// Leaves Id, Category and Title null while the three text fields start empty, and sets the
        /// status to Info, so a default result does not count toward any total in CalculateCounts.
        /// </summary>
        public CheckResult()
        {
            Status = CheckStatus.Info;
            Summary = string.Empty;
            Details = string.Empty;
            Remediation = string.Empty;
        }

        /// <summary>
        /// Details and remediation default to "", so a short result needs only five arguments; all
        /// values are stored as given, and a null passed in stays null.
        /// </summary>
        public CheckResult(string id, string category, string title, CheckStatus status, string summary, string details = "", string remediation = "")
        {
            Id = id;
            Category = category;
            Title = title;
            Status = status;
            Summary = summary;
            Details = details;
            Remediation = remediation;
        }
    }

    /// <summary>
    /// Results of probing one host and port, stage by stage: DNS, TCP, TLS handshake, certificate
    /// validation and HTTP.
    /// </summary>
    public class EndpointResult
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Description { get; set; }
        public string CloudEnvironment { get; set; }
        public bool IsRequired { get; set; }
        public bool DnsSuccess { get; set; }
        public string ResolvedIp { get; set; }
        public List<string> AllResolvedIps { get; set; }
        public long DnsLatencyMs { get; set; }
        public bool TcpSuccess { get; set; }
        public long LatencyMs { get; set; }
        public bool TlsSuccess { get; set; }
        /// <summary>
        /// Kept separate from TlsSuccess because both start false, so a fresh result reads as
        /// neither passed nor failed until the TLS stage records one or the other.
        /// </summary>
        public bool TlsHandshakeFailed { get; set; }
        public string TlsHandshakeError { get; set; }
        public string TlsProtocol { get; set; }
        public string CipherAlgorithm { get; set; }
        public int CipherStrength { get; set; }
        public string HashAlgorithm { get; set; }
        public string KeyExchangeAlgorithm { get; set; }
        public bool SslSuccess { get; set; }
        public bool CertValidationPassed { get; set; }
        public string SslPolicyErrors { get; set; }
        public string ChainStatusDetails { get; set; }
        public List<string> CertValidationErrors { get; set; }
        public string SslIssuer { get; set; }
        public string SslSubject { get; set; }
        public string SslExpiration { get; set; }
        public bool SslMitmDetected { get; set; }
        public string MitmWarning { get; set; }
        public List<CertificateInfo> CertificateChain { get; set; }
        public bool HttpSuccess { get; set; }
        public int HttpStatusCode { get; set; }
        public string HttpStatusDescription { get; set; }
        public long HttpLatencyMs { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Port starts at 443 and IsRequired at true; Host and Description stay null. Latency
        /// fields start at 0, not the -1 marker used in NetworkDiagnosticInfo, so check the stage's
        /// success flag before trusting a latency.
        /// </summary>
        public EndpointResult()
        {
            Port = 443;
            CloudEnvironment = "Commercial";
            IsRequired = true;
            ResolvedIp = string.Empty;
            AllResolvedIps = new List<string>();
            TlsProtocol = "Unknown";
            CipherAlgorithm = "Unknown";
            HashAlgorithm = "Unknown";
            KeyExchangeAlgorithm = "Unknown";
            // The default "None" means a fresh result reads as having no policy errors even before
            // any validation ran.
            SslPolicyErrors = "None";
            ChainStatusDetails = string.Empty;
            CertValidationErrors = new List<string>();
            SslIssuer = string.Empty;
            SslSubject = string.Empty;
            SslExpiration = string.Empty;
            MitmWarning = string.Empty;
            CertificateChain = new List<CertificateInfo>();
            ErrorMessage = string.Empty;
            HttpStatusDescription = string.Empty;
        }
    }

    public class SystemInfo
    {
        public string MachineName { get; set; }
        public string OsVersion { get; set; }
        public string OsEdition { get; set; }
        public bool Is64Bit { get; set; }
        public string MtrAppVersion { get; set; }
        public string MtrAgentVersion { get; set; }
        public string TpmVersion { get; set; }
        public bool TpmPresent { get; set; }
        public bool TpmReady { get; set; }
        public string AzureAdJoined { get; set; }
        public string WorkplaceJoined { get; set; }
        public string TenantId { get; set; }
        public string DeviceId { get; set; }
        public double ClockSkewSeconds { get; set; }
        public string WinHttpProxy { get; set; }
        public string WinInetProxy { get; set; }
        public string RoomAccountUpn { get; set; }

        /// <summary>
        /// Reads the machine name, OS version string and OS bitness from Environment when the
        /// object is built, so these reflect the running machine with no further call; TpmPresent,
        /// TpmReady and ClockSkewSeconds keep their defaults of false and 0.
        /// </summary>
        public SystemInfo()
        {
            MachineName = Environment.MachineName;
            OsVersion = Environment.OSVersion.VersionString;
            OsEdition = "Unknown";
            Is64Bit = Environment.Is64BitOperatingSystem;
            MtrAppVersion = "Not Installed";
            MtrAgentVersion = "Not Installed";
            TpmVersion = "Not Detected";
            AzureAdJoined = "Unknown";
            WorkplaceJoined = "Unknown";
            TenantId = "None";
            DeviceId = "None";
            // Both proxy fields default to "DIRECT", so a report where no proxy was recorded reads
            // as direct access.
            WinHttpProxy = "DIRECT";
            WinInetProxy = "DIRECT";
            RoomAccountUpn = "Not Configured";
        }
    }

    public class DiagnosticReport
    {
        public DateTime GeneratedAt { get; set; }
        public string CloudEnvironment { get; set; }
        public SystemInfo SystemInfo { get; set; }
        public NetworkDiagnosticInfo NetworkInfo { get; set; }
        public NtpDiagnosticInfo NtpInfo { get; set; }
        public AgentExhaustiveAudit AgentAudit { get; set; }
        public List<CheckResult> Checks { get; set; }
        public List<EndpointResult> Endpoints { get; set; }
        public List<string> AgentLogLines { get; set; }
        public List<string> EventLogEntries { get; set; }
        public int PassCount { get; set; }
        public int WarningCount { get; set; }
        public int FailCount { get; set; }

        /// <summary>
        /// Computed on every read from the counters alone, not from Checks, so it is stale until
        /// CalculateCounts has run. Fail outranks Warning: with FailCount 0 and WarningCount 2 it
        /// returns Warning, and with all counters at zero (including an empty Checks list) it
        /// returns Pass.
        /// </summary>
        public CheckStatus OverallStatus
        {
            get
            {
                if (FailCount > 0) return CheckStatus.Fail;
                if (WarningCount > 0) return CheckStatus.Warning;
                return CheckStatus.Pass;
            }
        }

        public DiagnosticReport()
        {
            // Stamped in UTC at construction, so it records when the report object was created,
            // not when it was completed.
            GeneratedAt = DateTime.UtcNow;
            CloudEnvironment = "Commercial";
            SystemInfo = new SystemInfo();
            NetworkInfo = new NetworkDiagnosticInfo();
            NtpInfo = new NtpDiagnosticInfo();
            AgentAudit = new AgentExhaustiveAudit();
            Checks = new List<CheckResult>();
            Endpoints = new List<EndpointResult>();
            AgentLogLines = new List<string>();
            EventLogEntries = new List<string>();
        }

        /// <summary>
        /// Resets all three counters before counting, so repeated calls give the same totals.
        /// Statuses other than Pass, Warning and Fail, such as Info, are not counted, so the three
        /// totals can add up to less than Checks.Count. For example, Pass, Info, Fail, Fail gives
        /// 1, 0 and 2, and OverallStatus then returns Fail.
        /// </summary>
        public void CalculateCounts()
        {
            PassCount = 0;
            WarningCount = 0;
            FailCount = 0;
            // Checks is set by the constructor, but if it is later replaced with null this foreach
            // throws a NullReferenceException.
            foreach (var check in Checks)
            {
                if (check.Status == CheckStatus.Pass) PassCount++;
                else if (check.Status == CheckStatus.Warning) WarningCount++;
                else if (check.Status == CheckStatus.Fail) FailCount++;
            }
        }
    }
}
