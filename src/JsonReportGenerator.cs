/*
 * Turns a DiagnosticReport into an indented JSON document by appending one line at a time to a
 * StringBuilder, so key names, key order and nesting come only from the order of AppendLine calls
 * in GenerateJson. Most text values pass through EscapeJson before being placed between quotes.
 * Booleans are lowercased into JSON literals, and the skew and offset values are formatted with
 * the invariant culture. Each list is written by a loop that decides for every element whether a
 * comma follows it, which keeps the output valid for empty lists and for lists of any length. The
 * class keeps no state between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MTRTroubleshooter
{
    public class JsonReportGenerator
    {
        /// <summary>
        /// Writes the sections in a fixed order: metadata, systemInfo, networkInfo, ntpInfo,
        /// agentAudit, checks, then endpoints. report, its SystemInfo, NetworkInfo, NtpInfo and
        /// AgentAudit objects, and every list iterated here are dereferenced directly, so each must
        /// be non-null or a NullReferenceException is thrown. Null string properties are accepted
        /// because EscapeJson turns them into empty strings.
        /// </summary>
        public static string GenerateJson(DiagnosticReport report)
        {
            StringBuilder sb = new StringBuilder();
            // Indentation is two spaces per nesting level and only aids reading. The generatedAt
            // line below uses the round-trip "o" format specifier, which produces an ISO 8601
            // timestamp that JSON consumers can parse back.
            sb.AppendLine("{");

            // Report Metadata
            sb.AppendLine(string.Format("  \"generatedAt\": \"{0:o}\",", report.GeneratedAt));
            // Each value followed by another member in the same object carries a trailing comma
            // inside its format string. When reordering or inserting fields, those commas must
            // move with them.
            sb.AppendLine(string.Format("  \"cloudEnvironment\": \"{0}\",", EscapeJson(report.CloudEnvironment)));
            sb.AppendLine(string.Format("  \"overallStatus\": \"{0}\",", report.OverallStatus));
            // The counts are written unquoted, so consumers read them as JSON numbers rather than
            // strings.
            sb.AppendLine(string.Format("  \"passCount\": {0},", report.PassCount));
            sb.AppendLine(string.Format("  \"warningCount\": {0},", report.WarningCount));
            sb.AppendLine(string.Format("  \"failCount\": {0},", report.FailCount));

            // System Info
            sb.AppendLine("  \"systemInfo\": {");
            sb.AppendLine(string.Format("    \"machineName\": \"{0}\",", EscapeJson(report.SystemInfo.MachineName)));
            sb.AppendLine(string.Format("    \"osVersion\": \"{0}\",", EscapeJson(report.SystemInfo.OsVersion)));
            sb.AppendLine(string.Format("    \"osEdition\": \"{0}\",", EscapeJson(report.SystemInfo.OsEdition)));
            // bool.ToString returns "True" or "False". ToLower turns these into the JSON literals
            // true and false; without it the output would not parse.
            sb.AppendLine(string.Format("    \"is64Bit\": {0},", report.SystemInfo.Is64Bit.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"mtrAppVersion\": \"{0}\",", EscapeJson(report.SystemInfo.MtrAppVersion)));
            sb.AppendLine(string.Format("    \"mtrAgentVersion\": \"{0}\",", EscapeJson(report.SystemInfo.MtrAgentVersion)));
            sb.AppendLine(string.Format("    \"tpmVersion\": \"{0}\",", EscapeJson(report.SystemInfo.TpmVersion)));
            sb.AppendLine(string.Format("    \"tpmReady\": {0},", report.SystemInfo.TpmReady.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"azureAdJoined\": \"{0}\",", EscapeJson(report.SystemInfo.AzureAdJoined)));
            sb.AppendLine(string.Format("    \"workplaceJoined\": \"{0}\",", EscapeJson(report.SystemInfo.WorkplaceJoined)));
            sb.AppendLine(string.Format("    \"tenantId\": \"{0}\",", EscapeJson(report.SystemInfo.TenantId)));
            sb.AppendLine(string.Format("    \"deviceId\": \"{0}\",", EscapeJson(report.SystemInfo.DeviceId)));
            // The invariant culture keeps the decimal separator a period. For example, 1.5 with F2
            // becomes "1.50". Under a culture that uses a comma it would become "1,50", which a
            // JSON parser would read as two separate tokens.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "    \"clockSkewSeconds\": {0:F2},", report.SystemInfo.ClockSkewSeconds));
            sb.AppendLine(string.Format("    \"winHttpProxy\": \"{0}\",", EscapeJson(report.SystemInfo.WinHttpProxy)));
            sb.AppendLine(string.Format("    \"winInetProxy\": \"{0}\",", EscapeJson(report.SystemInfo.WinInetProxy)));
            // roomAccountUpn is the last member of systemInfo and has no trailing comma. A field
            // added after it needs a comma added here.
            sb.AppendLine(string.Format("    \"roomAccountUpn\": \"{0}\"", EscapeJson(report.SystemInfo.RoomAccountUpn)));
            sb.AppendLine("  },");

            // Network Info
            sb.AppendLine("  \"networkInfo\": {");
            sb.AppendLine(string.Format("    \"primaryAdapterName\": \"{0}\",", EscapeJson(report.NetworkInfo.PrimaryAdapterName)));
            sb.AppendLine(string.Format("    \"defaultGateway\": \"{0}\",", EscapeJson(report.NetworkInfo.DefaultGateway)));
            sb.AppendLine(string.Format("    \"gatewayReachable\": {0},", report.NetworkInfo.GatewayReachable.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"gatewayPingMs\": {0},", report.NetworkInfo.GatewayPingMs));
            sb.AppendLine(string.Format("    \"ncsiInternetReachable\": {0},", report.NetworkInfo.NcsiInternetReachable.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"ncsiStatusDetails\": \"{0}\",", EscapeJson(report.NetworkInfo.NcsiStatusDetails)));
            sb.AppendLine(string.Format("    \"dnsResolutionLatencyMs\": {0},", report.NetworkInfo.DnsResolutionLatencyMs));
            sb.AppendLine(string.Format("    \"schannelTls12Enabled\": {0},", report.NetworkInfo.SchannelTls12ClientEnabled.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"strongCryptoEnabled\": {0},", report.NetworkInfo.StrongCryptoEnabled.ToString().ToLower()));
            // firewallProfilesStatus closes networkInfo and so has no trailing comma.
            sb.AppendLine(string.Format("    \"firewallProfilesStatus\": \"{0}\"", EscapeJson(report.NetworkInfo.FirewallProfilesStatus)));
            sb.AppendLine("  },");

            // NTP Info
            sb.AppendLine("  \"ntpInfo\": {");
            sb.AppendLine(string.Format("    \"windowsTimeServiceStatus\": \"{0}\",", EscapeJson(report.NtpInfo.WindowsTimeServiceStatus)));
            sb.AppendLine(string.Format("    \"activeTimeSource\": \"{0}\",", EscapeJson(report.NtpInfo.ActiveTimeSource)));
            sb.AppendLine(string.Format("    \"configuredNtpServers\": \"{0}\",", EscapeJson(report.NtpInfo.ConfiguredNtpServers)));
            sb.AppendLine(string.Format("    \"lastSuccessfulSyncTime\": \"{0}\",", EscapeJson(report.NtpInfo.LastSuccessfulSyncTime)));
            sb.AppendLine(string.Format("    \"httpCloudTimeServer\": \"{0}\",", EscapeJson(report.NtpInfo.HttpCloudTimeServer)));
            // F3 rounds to three decimal places, so an offset of 0.12345 is written as 0.123. The
            // invariant culture is used for the same separator reason as clockSkewSeconds.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "    \"httpCloudTimeOffsetSeconds\": {0:F3},", report.NtpInfo.HttpCloudTimeOffsetSeconds));
            sb.AppendLine(string.Format("    \"primaryServerTested\": \"{0}\",", EscapeJson(report.NtpInfo.PrimaryServerTested)));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "    \"primaryOffsetSeconds\": {0:F3},", report.NtpInfo.PrimaryOffsetSeconds));
            sb.AppendLine(string.Format("    \"allUdp123Blocked\": {0},", report.NtpInfo.AllUdp123Blocked.ToString().ToLower()));
            sb.AppendLine("    \"serverResults\": [");
            // Each NTP server result becomes one object in the serverResults array, with its
            // fields in the order shown.
            for (int i = 0; i < report.NtpInfo.ServerResults.Count; i++)
            {
                NtpServerResult r = report.NtpInfo.ServerResults[i];
                sb.AppendLine("      {");
                sb.AppendLine(string.Format("        \"serverHost\": \"{0}\",", EscapeJson(r.ServerHost)));
                sb.AppendLine(string.Format("        \"resolvedIp\": \"{0}\",", EscapeJson(r.ResolvedIp)));
                sb.AppendLine(string.Format("        \"port\": {0},", r.Port));
                sb.AppendLine(string.Format("        \"success\": {0},", r.Success.ToString().ToLower()));
                sb.AppendLine(string.Format("        \"latencyMs\": {0},", r.LatencyMs));
                sb.AppendLine(string.Format("        \"stratum\": {0},", r.Stratum));
                sb.AppendLine(string.Format("        \"leapIndicator\": {0},", r.LeapIndicator));
                sb.AppendLine(string.Format("        \"serverTimeUtc\": \"{0}\",", EscapeJson(r.ServerTimeUtc)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "        \"calculatedOffsetSeconds\": {0:F3},", r.CalculatedOffsetSeconds));
                sb.AppendLine(string.Format("        \"socketErrorCode\": {0},", r.SocketErrorCode));
                sb.AppendLine(string.Format("        \"errorMessage\": \"{0}\"", EscapeJson(r.ErrorMessage)));
                sb.AppendLine(i < report.NtpInfo.ServerResults.Count - 1 ? "      }," : "      }");
            }
            sb.AppendLine("    ]");
            // ntpInfo ends with "}," because agentAudit follows it at the top level.
            sb.AppendLine("  },");

            // Agent Audit
            sb.AppendLine("  \"agentAudit\": {");
            sb.AppendLine(string.Format("    \"isOperating\": {0},", report.AgentAudit.IsOperating.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"isInstalled\": {0},", report.AgentAudit.IsInstalled.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"isCompletelyAbsent\": {0},", report.AgentAudit.IsCompletelyAbsent.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"operatingDetails\": \"{0}\",", EscapeJson(report.AgentAudit.OperatingDetails)));
            sb.AppendLine(string.Format("    \"msiInstalled\": {0},", report.AgentAudit.MsiInstalled.ToString().ToLower()));
            sb.AppendLine(string.Format("    \"msiDisplayName\": \"{0}\",", EscapeJson(report.AgentAudit.MsiDisplayName)));
            sb.AppendLine(string.Format("    \"msiVersion\": \"{0}\",", EscapeJson(report.AgentAudit.MsiVersion)));
            sb.AppendLine(string.Format("    \"summaryMessage\": \"{0}\",", EscapeJson(report.AgentAudit.SummaryMessage)));
            // Each string is escaped, wrapped in quotes, then joined with ", ". For example, a
            // list holding a and b yields [ "a", "b" ], and an empty list yields [  ], which is
            // still a valid empty array.
            sb.AppendLine("    \"runningProcessesFound\": [ " + string.Join(", ", report.AgentAudit.RunningProcessesFound.ConvertAll(s => "\"" + EscapeJson(s) + "\"").ToArray()) + " ],");
            sb.AppendLine("    \"servicesFound\": [ " + string.Join(", ", report.AgentAudit.ServicesFound.ConvertAll(s => "\"" + EscapeJson(s) + "\"").ToArray()) + " ],");
            sb.AppendLine("    \"registryEntriesFound\": [ " + string.Join(", ", report.AgentAudit.RegistryEntriesFound.ConvertAll(s => "\"" + EscapeJson(s) + "\"").ToArray()) + " ],");
            
            // Profile Locations Checked
            sb.AppendLine("    \"profileLocationsChecked\": [");
            // Uses the same last-element comma rule as serverResults, with its own index j.
            for (int j = 0; j < report.AgentAudit.ProfileLocationsChecked.Count; j++)
            {
                ProfileScanResult p = report.AgentAudit.ProfileLocationsChecked[j];
                sb.AppendLine("      {");
                sb.AppendLine(string.Format("        \"pathChecked\": \"{0}\",", EscapeJson(p.PathChecked)));
                sb.AppendLine(string.Format("        \"locationType\": \"{0}\",", EscapeJson(p.LocationType)));
                sb.AppendLine(string.Format("        \"profileName\": \"{0}\",", EscapeJson(p.ProfileName)));
                sb.AppendLine(string.Format("        \"exists\": {0},", p.Exists.ToString().ToLower()));
                sb.AppendLine(string.Format("        \"versionFound\": \"{0}\"", EscapeJson(p.VersionFound)));
                sb.AppendLine(j < report.AgentAudit.ProfileLocationsChecked.Count - 1 ? "      }," : "      }");
            }
            // This array closes with "]," because scheduledTasksFound follows inside agentAudit.
            sb.AppendLine("    ],");

            // Scheduled Tasks
            sb.AppendLine("    \"scheduledTasksFound\": [");
            // Each scheduled task becomes one object. The comma after each element is decided by k
            // against ScheduledTasksFound.Count.
            for (int k = 0; k < report.AgentAudit.ScheduledTasksFound.Count; k++)
            {
                TaskScanResult t = report.AgentAudit.ScheduledTasksFound[k];
                sb.AppendLine("      {");
                sb.AppendLine(string.Format("        \"taskPath\": \"{0}\",", EscapeJson(t.TaskPath)));
                sb.AppendLine(string.Format("        \"taskName\": \"{0}\",", EscapeJson(t.TaskName)));
                sb.AppendLine(string.Format("        \"state\": \"{0}\",", EscapeJson(t.State)));
                sb.AppendLine(string.Format("        \"runAsUser\": \"{0}\",", EscapeJson(t.RunAsUser)));
                sb.AppendLine(string.Format("        \"actionPath\": \"{0}\"", EscapeJson(t.ActionPath)));
                sb.AppendLine(k < report.AgentAudit.ScheduledTasksFound.Count - 1 ? "      }," : "      }");
            }
            sb.AppendLine("    ]");
            sb.AppendLine("  },");

            // Checks
            sb.AppendLine("  \"checks\": [");
            // Each check becomes one object. The free-text summary, details and remediation fields
            // go through EscapeJson, so line breaks inside them become \n escapes.
            for (int i = 0; i < report.Checks.Count; i++)
            {
                CheckResult c = report.Checks[i];
                sb.AppendLine("    {");
                sb.AppendLine(string.Format("      \"id\": \"{0}\",", EscapeJson(c.Id)));
                sb.AppendLine(string.Format("      \"category\": \"{0}\",", EscapeJson(c.Category)));
                sb.AppendLine(string.Format("      \"title\": \"{0}\",", EscapeJson(c.Title)));
                sb.AppendLine(string.Format("      \"status\": \"{0}\",", c.Status));
                sb.AppendLine(string.Format("      \"summary\": \"{0}\",", EscapeJson(c.Summary)));
                sb.AppendLine(string.Format("      \"details\": \"{0}\",", EscapeJson(c.Details)));
                sb.AppendLine(string.Format("      \"remediation\": \"{0}\"", EscapeJson(c.Remediation)));
                // The comma rule here depends only on the position within report.Checks. An empty
                // list produces "checks": [ followed directly by ].
                sb.AppendLine(i < report.Checks.Count - 1 ? "    }," : "    }");
            }
            sb.AppendLine("  ],");

            // Endpoints
            sb.AppendLine("  \"endpoints\": [");
            // Each endpoint object holds its DNS, TCP, TLS, certificate and HTTP results, followed
            // by a nested certificateChain array.
            for (int i = 0; i < report.Endpoints.Count; i++)
            {
                EndpointResult e = report.Endpoints[i];
                sb.AppendLine("    {");
                sb.AppendLine(string.Format("      \"host\": \"{0}\",", EscapeJson(e.Host)));
                sb.AppendLine(string.Format("      \"port\": {0},", e.Port));
                sb.AppendLine(string.Format("      \"description\": \"{0}\",", EscapeJson(e.Description)));
                sb.AppendLine(string.Format("      \"cloudEnvironment\": \"{0}\",", EscapeJson(e.CloudEnvironment)));
                sb.AppendLine(string.Format("      \"isRequired\": {0},", e.IsRequired.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"dnsSuccess\": {0},", e.DnsSuccess.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"resolvedIp\": \"{0}\",", EscapeJson(e.ResolvedIp)));
                sb.AppendLine(string.Format("      \"dnsLatencyMs\": {0},", e.DnsLatencyMs));
                sb.AppendLine(string.Format("      \"tcpSuccess\": {0},", e.TcpSuccess.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"latencyMs\": {0},", e.LatencyMs));
                sb.AppendLine(string.Format("      \"tlsSuccess\": {0},", e.TlsSuccess.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"tlsHandshakeFailed\": {0},", e.TlsHandshakeFailed.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"tlsHandshakeError\": \"{0}\",", EscapeJson(e.TlsHandshakeError)));
                sb.AppendLine(string.Format("      \"tlsProtocol\": \"{0}\",", EscapeJson(e.TlsProtocol)));
                sb.AppendLine(string.Format("      \"cipherAlgorithm\": \"{0}\",", EscapeJson(e.CipherAlgorithm)));
                sb.AppendLine(string.Format("      \"cipherStrength\": {0},", e.CipherStrength));
                sb.AppendLine(string.Format("      \"sslSuccess\": {0},", e.SslSuccess.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"certValidationPassed\": {0},", e.CertValidationPassed.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"sslPolicyErrors\": \"{0}\",", EscapeJson(e.SslPolicyErrors)));
                sb.AppendLine(string.Format("      \"chainStatusDetails\": \"{0}\",", EscapeJson(e.ChainStatusDetails)));
                sb.AppendLine(string.Format("      \"sslIssuer\": \"{0}\",", EscapeJson(e.SslIssuer)));
                sb.AppendLine(string.Format("      \"sslSubject\": \"{0}\",", EscapeJson(e.SslSubject)));
                sb.AppendLine(string.Format("      \"sslExpiration\": \"{0}\",", EscapeJson(e.SslExpiration)));
                sb.AppendLine(string.Format("      \"sslMitmDetected\": {0},", e.SslMitmDetected.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"mitmWarning\": \"{0}\",", EscapeJson(e.MitmWarning)));
                sb.AppendLine(string.Format("      \"httpSuccess\": {0},", e.HttpSuccess.ToString().ToLower()));
                sb.AppendLine(string.Format("      \"httpStatusCode\": {0},", e.HttpStatusCode));
                sb.AppendLine(string.Format("      \"httpStatusDescription\": \"{0}\",", EscapeJson(e.HttpStatusDescription)));
                // errorMessage keeps its trailing comma because certificateChain is written after
                // it in the same object.
                sb.AppendLine(string.Format("      \"errorMessage\": \"{0}\",", EscapeJson(e.ErrorMessage)));
                
                // Cert Chain array
                sb.AppendLine("      \"certificateChain\": [");
                for (int cIdx = 0; cIdx < e.CertificateChain.Count; cIdx++)
                {
                    CertificateInfo cert = e.CertificateChain[cIdx];
                    sb.AppendLine("        {");
                    sb.AppendLine(string.Format("          \"subject\": \"{0}\",", EscapeJson(cert.Subject)));
                    sb.AppendLine(string.Format("          \"issuer\": \"{0}\",", EscapeJson(cert.Issuer)));
                    sb.AppendLine(string.Format("          \"validFrom\": \"{0}\",", EscapeJson(cert.ValidFrom)));
                    sb.AppendLine(string.Format("          \"validTo\": \"{0}\",", EscapeJson(cert.ValidTo)));
                    sb.AppendLine(string.Format("          \"thumbprint\": \"{0}\",", EscapeJson(cert.Thumbprint)));
                    sb.AppendLine(string.Format("          \"signatureAlgorithm\": \"{0}\",", EscapeJson(cert.SignatureAlgorithm)));
                    // isRoot is the last certificate field, so it has no trailing comma. Its value
                    // is a lowercased boolean literal, not a quoted string.
                    sb.AppendLine(string.Format("          \"isRoot\": {0}", cert.IsRoot.ToString().ToLower()));
                    sb.AppendLine(cIdx < e.CertificateChain.Count - 1 ? "        }," : "        }");
                }
                // certificateChain is the last member of the endpoint object, so this closing
                // bracket has no comma.
                sb.AppendLine("      ]");
                sb.AppendLine(i < report.Endpoints.Count - 1 ? "    }," : "    }");
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");

            // AppendLine ends every line with Environment.NewLine, so the returned text ends with
            // a newline after the closing brace.
            return sb.ToString();
        }

        /// <summary>
        /// Escapes backslash, double quote, CR, LF and tab, and writes other control characters
        /// below 0x20 as \u escapes. Null and empty both come back as "", so a missing value is
        /// written as an empty JSON string rather than null.
        /// </summary>
        private static string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            // Backslashes must be doubled first. Otherwise the backslashes added by the later
            // replacements would be doubled again: a value containing a quote would become \\"
            // instead of \", and the quote would end the JSON string early.
            string escaped = val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\r", "\\r")
                      .Replace("\n", "\\n")
                      .Replace("\t", "\\t");
            return Regex.Replace(escaped, "[\\x00-\\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
        }
    }
}
