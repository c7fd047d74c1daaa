/*
 * Renders a DiagnosticReport as one self-contained HTML page with an inline stylesheet, a header
 * carrying an overall status, a grid of summary cards, detail tables for checks, NTP servers, the
 * agent audit and cloud endpoints, an optional log block and a small filter script. GenerateHtml
 * walks the report from top to bottom and appends each fragment to a single StringBuilder, so
 * sections appear in the order the appends run. Text fields such as names, summaries, paths and
 * error messages are passed through EscapeHtml before insertion, while counts, formatted numbers
 * and fixed labels are appended directly. Only the checks table is interactive: each of its rows
 * carries a data-status attribute that the embedded filterChecks script compares against the
 * clicked button's key.
 */
using System;
using System.Text;

namespace MTRTroubleshooter
{
    /// <summary>
    /// Keeps no fields; the public entry point is static and builds its output in a local builder,
    /// so separate calls share no state.
    /// </summary>
    public class HtmlReportGenerator
    {
        /// <summary>
        /// Returns the finished page as a string and writes nothing itself. SystemInfo, AgentAudit,
        /// NetworkInfo, NtpInfo and every list read below are dereferenced without null checks, so
        /// they must all be set before the call, even when the lists are empty.
        /// </summary>
        public static string GenerateHtml(DiagnosticReport report)
        {
            StringBuilder b = new StringBuilder();

            // Failures outrank warnings and only zero of both gives the healthy state; for example
            // FailCount 0 with WarningCount 2 selects the middle color here and the warnings text
            // on the next line. The color is used by the banner rule in the stylesheet, and the
            // text by the banner div in the header.
            string statusColor = report.FailCount > 0 ? "#D83B01" : (report.WarningCount > 0 ? "#FF8C00" : "#107C41");
            string statusText = report.FailCount > 0 ? "REGISTRATION BLOCKERS DETECTED" : (report.WarningCount > 0 ? "WARNINGS DETECTED - ATTENTION NEEDED" : "ALL CHECKS PASSED - HEALTHY");

            b.AppendLine("<!DOCTYPE html>");
            b.AppendLine("<html lang=\"en\">");
            b.AppendLine("<head>");
            b.AppendLine("  <meta charset=\"UTF-8\">");
            b.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            // The machine name is escaped here and again in the header, since the same value
            // appears in both places.
            b.AppendLine("  <title>Teams Rooms Pro Portal Registration Report - " + EscapeHtml(report.SystemInfo.MachineName) + "</title>");
            // Styles are inlined so the page renders without external files; the custom properties
            // declared in :root are what the var(--pass), var(--warn) and var(--fail) values
            // written into inline style attributes further down resolve to.
            b.AppendLine("  <style>");
            b.AppendLine("    :root {");
            b.AppendLine("      --primary: #464EB8;");
            b.AppendLine("      --primary-dark: #33399B;");
            b.AppendLine("      --bg: #F5F5F7;");
            b.AppendLine("      --card-bg: #FFFFFF;");
            b.AppendLine("      --text: #242424;");
            b.AppendLine("      --text-muted: #616161;");
            b.AppendLine("      --border: #E0E0E0;");
            b.AppendLine("      --pass: #107C41;");
            b.AppendLine("      --pass-bg: #DFF6DD;");
            b.AppendLine("      --warn: #D83B01;");
            b.AppendLine("      --warn-bg: #FFF4CE;");
            b.AppendLine("      --fail: #C42B1C;");
            b.AppendLine("      --fail-bg: #FDE7E9;");
            b.AppendLine("    }");
            b.AppendLine("    * { box-sizing: border-box; margin: 0; padding: 0; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; }");
            b.AppendLine("    body { background-color: var(--bg); color: var(--text); line-height: 1.5; padding: 24px; }");
            b.AppendLine("    .container { max-width: 1250px; margin: 0 auto; }");
            b.AppendLine("    .header { background: linear-gradient(135deg, #464EB8 0%, #2B3187 100%); color: white; border-radius: 12px; padding: 28px; box-shadow: 0 4px 12px rgba(0,0,0,0.1); margin-bottom: 24px; }");
            b.AppendLine("    .header h1 { font-size: 26px; font-weight: 600; margin-bottom: 8px; }");
            b.AppendLine("    .header p { opacity: 0.9; font-size: 14px; }");
            // This is the only stylesheet rule built from a computed value: statusColor is
            // concatenated into the CSS text, so the banner text color follows the overall
            // severity.
            b.AppendLine("    .status-banner { display: inline-flex; align-items: center; gap: 8px; padding: 6px 14px; border-radius: 20px; font-weight: 600; font-size: 14px; margin-top: 14px; background: white; color: " + statusColor + "; }");
            // auto-fit with a 220px minimum lets the five cards wrap into as many columns as the
            // container width allows.
            b.AppendLine("    .kpi-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 16px; margin-bottom: 24px; }");
            b.AppendLine("    .kpi-card { background: var(--card-bg); border-radius: 10px; padding: 18px; border: 1px solid var(--border); box-shadow: 0 2px 4px rgba(0,0,0,0.03); }");
            b.AppendLine("    .kpi-title { font-size: 12px; font-weight: 600; text-transform: uppercase; color: var(--text-muted); margin-bottom: 6px; }");
            b.AppendLine("    .kpi-value { font-size: 19px; font-weight: 700; color: var(--text); }");
            b.AppendLine("    .kpi-sub { font-size: 12px; color: var(--text-muted); margin-top: 4px; }");
            b.AppendLine("    .section-card { background: var(--card-bg); border-radius: 10px; padding: 22px; border: 1px solid var(--border); box-shadow: 0 2px 4px rgba(0,0,0,0.03); margin-bottom: 24px; }");
            b.AppendLine("    .section-title { font-size: 18px; font-weight: 600; margin-bottom: 16px; display: flex; justify-content: space-between; align-items: center; }");
            b.AppendLine("    table { width: 100%; border-collapse: collapse; margin-top: 8px; font-size: 13px; }");
            b.AppendLine("    th { background: #F8F9FA; text-align: left; padding: 10px 12px; font-weight: 600; color: var(--text-muted); border-bottom: 2px solid var(--border); }");
            b.AppendLine("    td { padding: 12px; border-bottom: 1px solid var(--border); vertical-align: top; }");
            b.AppendLine("    tr:last-child td { border-bottom: none; }");
            b.AppendLine("    .badge { display: inline-block; padding: 3px 8px; border-radius: 12px; font-size: 11px; font-weight: 600; }");
            b.AppendLine("    .badge-pass { background: var(--pass-bg); color: var(--pass); }");
            b.AppendLine("    .badge-warn { background: var(--warn-bg); color: var(--warn); }");
            b.AppendLine("    .badge-fail { background: var(--fail-bg); color: var(--fail); }");
            b.AppendLine("    .remediation-box { background: #FFF9E6; border-left: 4px solid #FF8C00; padding: 10px 14px; border-radius: 4px; margin-top: 6px; font-size: 12px; color: #444; }");
            b.AppendLine("    .remediation-box strong { color: #8A3700; }");
            // pre-wrap keeps the line breaks that AppendLine writes after each log line, and
            // max-height with overflow makes a long log scroll rather than stretch the page.
            b.AppendLine("    .code-block { background: #1E1E1E; color: #D4D4D4; padding: 14px; border-radius: 6px; font-family: Consolas, monospace; font-size: 12px; overflow-x: auto; max-height: 250px; white-space: pre-wrap; }");
            b.AppendLine("    .cert-chain-box { background: #F8F9FA; border: 1px solid var(--border); border-radius: 6px; padding: 8px 12px; margin-top: 6px; font-size: 11px; }");
            b.AppendLine("    .filter-btn { background: #EDEDED; border: none; padding: 6px 12px; border-radius: 4px; font-size: 12px; cursor: pointer; margin-right: 6px; }");
            b.AppendLine("    .filter-btn.active { background: var(--primary); color: white; }");
            b.AppendLine("  </style>");
            b.AppendLine("</head>");
            b.AppendLine("<body>");
            b.AppendLine("<div class=\"container\">");

            // Header
            b.AppendLine("  <div class=\"header\">");
            b.AppendLine("    <h1>Microsoft Teams Rooms Pro Management - Diagnostics Report</h1>");
            // GeneratedAt is formatted with a fixed pattern and followed by the literal word UTC;
            // no conversion happens here, so the value must already be in UTC for the label to
            // hold.
            b.AppendLine("    <p>Device: <strong>" + EscapeHtml(report.SystemInfo.MachineName) + "</strong> | Environment: <strong>" + EscapeHtml(report.CloudEnvironment) + "</strong> | Generated: " + report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss") + " UTC | OS: " + EscapeHtml(report.SystemInfo.OsVersion) + "</p>");
            b.AppendLine("    <div class=\"status-banner\">● " + statusText + "</div>");
            b.AppendLine("  </div>");

            // KPI Grid
            b.AppendLine("  <div class=\"kpi-grid\">");

            // 1. Agent Status KPI
            b.AppendLine("    <div class=\"kpi-card\">");
            // Agent state is picked in this order: operating, then installed, then completely
            // absent, otherwise remnants. The audit verdict further down uses the same order, so
            // the card and the verdict always agree.
            string agentStat = report.AgentAudit.IsOperating ? "Operating" : (report.AgentAudit.IsInstalled ? "Installed" : (report.AgentAudit.IsCompletelyAbsent ? "Absent" : "Remnants"));
            // Colors follow the same branches: absent maps to the fail color, while
            // installed-but-idle and remnants both map to the warning color.
            string agentColor = report.AgentAudit.IsOperating ? "var(--pass)" : (report.AgentAudit.IsInstalled ? "var(--warn)" : (report.AgentAudit.IsCompletelyAbsent ? "var(--fail)" : "var(--warn)"));
            b.AppendLine("      <div class=\"kpi-value\" style=\"color: " + agentColor + "\">" + agentStat + "</div>");
            // The subtitle counts the profile locations scanned, which are the rows of the
            // location table in the audit section.
            b.AppendLine("      <div class=\"kpi-sub\">" + report.AgentAudit.ProfileLocationsChecked.Count + " locations audited</div>");
            b.AppendLine("    </div>");

            // 2. Network / NCSI
            b.AppendLine("    <div class=\"kpi-card\">");
            b.AppendLine("      <div class=\"kpi-title\">Network & Gateway</div>");
            // The single NCSI flag drives both the value color and its label, and the OK/Fail text
            // on the next line as well.
            b.AppendLine("      <div class=\"kpi-value\" style=\"color: " + (report.NetworkInfo.NcsiInternetReachable ? "var(--pass)" : "var(--fail)") + "\">" + (report.NetworkInfo.NcsiInternetReachable ? "Connected" : "No Internet") + "</div>");
            // GatewayPingMs is appended with its default string form, without any formatting.
            b.AppendLine("      <div class=\"kpi-sub\">GW: " + report.NetworkInfo.GatewayPingMs + "ms | NCSI: " + (report.NetworkInfo.NcsiInternetReachable ? "OK" : "Fail") + "</div>");
            b.AppendLine("    </div>");

            // 3. NTP Time
            b.AppendLine("    <div class=\"kpi-card\">");
            b.AppendLine("      <div class=\"kpi-title\">NTP Clock Sync</div>");
            // Skew of less than 30 seconds in either direction passes; for example -31.5 is shown
            // as "-31.50s Offset" in the fail color, while 29.99 passes. F2 uses the current
            // culture's decimal separator.
            double offset = report.SystemInfo.ClockSkewSeconds;
            b.AppendLine("      <div class=\"kpi-value\" style=\"color: " + (Math.Abs(offset) < 30 ? "var(--pass)" : "var(--fail)") + "\">" + offset.ToString("F2") + "s Offset</div>");
            // This label reflects only AllUdp123Blocked and does not depend on the offset value
            // shown above it.
            b.AppendLine("      <div class=\"kpi-sub\">" + (report.NtpInfo.AllUdp123Blocked ? "UDP 123 Blocked" : "UDP 123 Synced") + "</div>");
            b.AppendLine("    </div>");

            // 4. Cloud Endpoints / TLS
            b.AppendLine("    <div class=\"kpi-card\">");
            b.AppendLine("      <div class=\"kpi-title\">Cloud Endpoints & TLS</div>");
            // reqFails counts only required endpoints whose TCP connect failed; tlsFails counts
            // any endpoint with a failed handshake, required or not. An endpoint that fails both
            // is counted twice. For example, one required endpoint blocked plus one optional
            // endpoint with a handshake failure gives "2 Errors".
            int reqFails = 0, tlsFails = 0;
            foreach (var ep in report.Endpoints) {
                if (!ep.TcpSuccess && ep.IsRequired) reqFails++;
                if (ep.TlsHandshakeFailed) tlsFails++;
            }
            b.AppendLine("      <div class=\"kpi-value\" style=\"color: " + (reqFails == 0 && tlsFails == 0 ? "var(--pass)" : "var(--fail)") + "\">" + (reqFails == 0 && tlsFails == 0 ? "100% Reachable" : (reqFails + tlsFails) + " Errors") + "</div>");
            // CloudEnvironment is appended here directly, unlike the header, where it goes through
            // EscapeHtml.
            b.AppendLine("      <div class=\"kpi-sub\">" + report.Endpoints.Count + " Endpoints Inspected (" + report.CloudEnvironment + ")</div>");
            b.AppendLine("    </div>");

            // 5. Score
            b.AppendLine("    <div class=\"kpi-card\">");
            b.AppendLine("      <div class=\"kpi-title\">Diagnostic Score</div>");
            // The score is passes over all checks, so warnings as well as failures lower it; 7
            // passes out of 10 checks shows "7 / 10".
            b.AppendLine("      <div class=\"kpi-value\">" + report.PassCount + " / " + report.Checks.Count + "</div>");
            b.AppendLine("      <div class=\"kpi-sub\">Pass: " + report.PassCount + " | Warn: " + report.WarningCount + " | Fail: " + report.FailCount + "</div>");
            b.AppendLine("    </div>");

            b.AppendLine("  </div>");

            // 1. Interactive Checks Table
            b.AppendLine("  <div class=\"section-card\">");
            b.AppendLine("    <div class=\"section-title\">");
            b.AppendLine("      <span>Diagnostic Checks & Remediation</span>");
            b.AppendLine("      <div>");
            // Button counts come from the report's counters rather than from counting rows, so
            // they match the filtered rows only when those counters agree with Checks. The keys
            // passed to filterChecks must equal the lower-cased status names written into
            // data-status below.
            b.AppendLine("        <button class=\"filter-btn active\" onclick=\"filterChecks('all')\">All (" + report.Checks.Count + ")</button>");
            b.AppendLine("        <button class=\"filter-btn\" onclick=\"filterChecks('fail')\">Failures (" + report.FailCount + ")</button>");
            b.AppendLine("        <button class=\"filter-btn\" onclick=\"filterChecks('warning')\">Warnings (" + report.WarningCount + ")</button>");
            b.AppendLine("        <button class=\"filter-btn\" onclick=\"filterChecks('pass')\">Passed (" + report.PassCount + ")</button>");
            b.AppendLine("      </div>");
            b.AppendLine("    </div>");
            // The id checks-table is what the script's row selector targets; renaming it requires
            // the same change in the script.
            b.AppendLine("    <table id=\"checks-table\">");
            b.AppendLine("      <thead>");
            b.AppendLine("        <tr>");
            b.AppendLine("          <th style=\"width: 100px;\">Status</th>");
            b.AppendLine("          <th style=\"width: 140px;\">Category</th>");
            b.AppendLine("          <th style=\"width: 220px;\">Check</th>");
            b.AppendLine("          <th>Summary & Recommended Action</th>");
            b.AppendLine("        </tr>");
            b.AppendLine("      </thead>");
            b.AppendLine("      <tbody>");

            foreach (var check in report.Checks)
            {
                // Pass and Warning get their own badge classes, and any other status value falls
                // through to the fail badge.
                string badgeClass = check.Status == CheckStatus.Pass ? "badge-pass" : (check.Status == CheckStatus.Warning ? "badge-warn" : "badge-fail");
                // The enum name is lower-cased for the data-status attribute, so Warning becomes
                // "warning" and matches the Warnings button key.
                string statusStr = check.Status.ToString().ToLower();

                b.AppendLine("        <tr data-status=\"" + statusStr + "\">");
                // The badge text is the same enum name upper-cased.
                b.AppendLine("          <td><span class=\"badge " + badgeClass + "\">" + check.Status.ToString().ToUpper() + "</span></td>");
                b.AppendLine("          <td><strong>" + EscapeHtml(check.Category) + "</strong></td>");
                b.AppendLine("          <td><strong>" + EscapeHtml(check.Title) + "</strong></td>");
                b.AppendLine("          <td>");
                b.AppendLine("            <div>" + EscapeHtml(check.Summary) + "</div>");
                // Details and Remediation are optional; when either is null or empty, its div is
                // left out entirely, so no empty box appears.
                if (!string.IsNullOrEmpty(check.Details)) {
                    // pre-wrap preserves any newlines inside the Details text after escaping.
                    b.AppendLine("            <div style=\"font-size: 11px; color: var(--text-muted); margin-top: 4px; white-space: pre-wrap;\">" + EscapeHtml(check.Details) + "</div>");
                }
                if (!string.IsNullOrEmpty(check.Remediation)) {
                    b.AppendLine("            <div class=\"remediation-box\"><strong>Action Required:</strong> " + EscapeHtml(check.Remediation) + "</div>");
                }
                b.AppendLine("          </td>");
                b.AppendLine("        </tr>");
            }

            b.AppendLine("      </tbody>");
            b.AppendLine("    </table>");
            b.AppendLine("  </div>");

            // 2. NTP Server Details Query Logs Table
            b.AppendLine("  <div class=\"section-card\">");
            b.AppendLine("    <div class=\"section-title\">NTP Server Queries & Clock Synchronization Details (UDP 123)</div>");
            // The HTTP reference offset uses two decimals, like the clock-skew card, while
            // per-server offsets below use three.
            b.AppendLine("    <p style=\"font-size: 13px; color: var(--text-muted); margin-bottom: 12px;\">Windows Time Service Status: <strong>" + EscapeHtml(report.NtpInfo.WindowsTimeServiceStatus) + "</strong> | Source: <strong>" + EscapeHtml(report.NtpInfo.ActiveTimeSource) + "</strong> | Configured NTP: <strong>" + EscapeHtml(report.NtpInfo.ConfiguredNtpServers) + "</strong> | HTTP Cloud Reference: <strong>" + report.NtpInfo.HttpCloudTimeOffsetSeconds.ToString("F2") + "s</strong></p>");
            b.AppendLine("    <table>");
            b.AppendLine("      <thead>");
            b.AppendLine("        <tr>");
            b.AppendLine("          <th>NTP Server Host</th>");
            b.AppendLine("          <th>Resolved IP</th>");
            b.AppendLine("          <th>Status & Latency</th>");
            b.AppendLine("          <th>Stratum / Leap</th>");
            b.AppendLine("          <th>Calculated Offset / Error Code</th>");
            b.AppendLine("        </tr>");
            b.AppendLine("      </thead>");
            b.AppendLine("      <tbody>");
            // One row per queried server. When Success is false, the latency, stratum and offset
            // cells are replaced by FAILED, N/A and the socket error code with its escaped
            // message.
            foreach (var srv in report.NtpInfo.ServerResults)
            {
                b.AppendLine("        <tr>");
                b.AppendLine("          <td><strong>" + EscapeHtml(srv.ServerHost) + "</strong></td>");
                b.AppendLine("          <td>" + EscapeHtml(srv.ResolvedIp) + "</td>");
                b.AppendLine("          <td>" + (srv.Success ? "<span class=\"badge badge-pass\">OK (" + srv.LatencyMs + "ms)</span>" : "<span class=\"badge badge-fail\">FAILED</span>") + "</td>");
                b.AppendLine("          <td>" + (srv.Success ? "Stratum " + srv.Stratum + " (Leap: " + srv.LeapIndicator + ")" : "N/A") + "</td>");
                // A successful offset is shown with three decimals, for example 0.0123 as "0.012
                // seconds".
                b.AppendLine("          <td>" + (srv.Success ? srv.CalculatedOffsetSeconds.ToString("F3") + " seconds" : "<span style=\"color: var(--fail);\">Socket Error " + srv.SocketErrorCode + ": " + EscapeHtml(srv.ErrorMessage) + "</span>") + "</td>");
                b.AppendLine("        </tr>");
            }
            b.AppendLine("      </tbody>");
            b.AppendLine("    </table>");
            b.AppendLine("  </div>");

            // 3. Profile Scan Results Table
            b.AppendLine("  <div class=\"section-card\">");
            b.AppendLine("    <div class=\"section-title\">Exhaustive Multi-Profile Agent & Scheduled Tasks Audit</div>");
            // The verdict text repeats the agent-state order used by the KPI card, followed by the
            // audit's own summary message, escaped.
            b.AppendLine("    <p style=\"font-size: 13px; color: var(--text-muted); margin-bottom: 12px;\">Verdict: <strong>" + (report.AgentAudit.IsOperating ? "INSTALLED & OPERATING" : (report.AgentAudit.IsInstalled ? "INSTALLED (IDLE)" : (report.AgentAudit.IsCompletelyAbsent ? "CONFIRMED ABSENT" : "REMNANTS DETECTED"))) + "</strong> | " + EscapeHtml(report.AgentAudit.SummaryMessage) + "</p>");
            
            // The process, service and scheduled-task blocks are each written only when their list
            // has at least one entry, so an empty list adds no heading.
            if (report.AgentAudit.RunningProcessesFound.Count > 0) {
                b.AppendLine("    <div style=\"margin-bottom: 12px;\"><strong>Active Agent Processes in Memory:</strong>");
                b.AppendLine("      <ul>");
                foreach (string proc in report.AgentAudit.RunningProcessesFound) {
                    b.AppendLine("        <li><span class=\"badge badge-pass\">ACTIVE</span> <code>" + EscapeHtml(proc) + "</code></li>");
                }
                b.AppendLine("      </ul></div>");
            }

            if (report.AgentAudit.ServicesFound.Count > 0) {
                b.AppendLine("    <div style=\"margin-bottom: 12px;\"><strong>Windows Services:</strong>");
                b.AppendLine("      <ul>");
                foreach (string svc in report.AgentAudit.ServicesFound) {
                    // A service entry gets the pass badge when its text contains "Running"
                    // anywhere, ignoring case; for example "Svc (running)" is marked pass and "Svc
                    // (Stopped)" gets the warning badge.
                    string svcBadge = svc.IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0 ? "badge badge-pass" : "badge badge-warn";
                    b.AppendLine("        <li><span class=\"" + svcBadge + "\">SERVICE</span> " + EscapeHtml(svc) + "</li>");
                }
                b.AppendLine("      </ul></div>");
            }

            if (report.AgentAudit.ScheduledTasksFound.Count > 0) {
                b.AppendLine("    <div style=\"margin-bottom: 12px;\"><strong>Scheduled Tasks Detected in Task Scheduler:</strong>");
                // The nested task table picks up the same table, th and td rules as the main
                // tables.
                b.AppendLine("      <table><thead><tr><th>Task Name</th><th>State</th><th>Run As</th><th>Action</th></tr></thead><tbody>");
                foreach (var t in report.AgentAudit.ScheduledTasksFound) {
                    b.AppendLine("        <tr><td>" + EscapeHtml(t.TaskName) + "</td><td>" + EscapeHtml(t.State) + "</td><td>" + EscapeHtml(t.RunAsUser) + "</td><td>" + EscapeHtml(t.ActionPath) + "</td></tr>");
                }
                b.AppendLine("      </tbody></table>");
                b.AppendLine("    </div>");
            }

            b.AppendLine("    <table>");
            b.AppendLine("      <thead>");
            b.AppendLine("        <tr>");
            b.AppendLine("          <th>Location Type</th>");
            b.AppendLine("          <th>Profile / Scope</th>");
            b.AppendLine("          <th>File System Path Checked</th>");
            b.AppendLine("          <th>Status</th>");
            b.AppendLine("        </tr>");
            b.AppendLine("      </thead>");
            b.AppendLine("      <tbody>");
            foreach (var scan in report.AgentAudit.ProfileLocationsChecked)
            {
                // A missing path shows CLEAN. An existing path shows INSTALLED when it has a
                // version string or when the agent is operating, and EXISTS otherwise. Because
                // IsOperating is report-wide, an operating agent marks every existing location as
                // INSTALLED. For example, an existing folder with no version and 4 detected files
                // on an idle agent shows "EXISTS (4 files)".
                string statusBadge = scan.Exists ? (!string.IsNullOrEmpty(scan.VersionFound) || report.AgentAudit.IsOperating ? "<span class=\"badge badge-pass\">INSTALLED (" + scan.DetectedFiles.Count + " files)</span>" : "<span class=\"badge badge-warn\">EXISTS (" + scan.DetectedFiles.Count + " files)</span>") : "<span class=\"badge badge-info\">CLEAN</span>";
                b.AppendLine("        <tr>");
                b.AppendLine("          <td>" + EscapeHtml(scan.LocationType) + "</td>");
                b.AppendLine("          <td><strong>" + EscapeHtml(scan.ProfileName) + "</strong></td>");
                b.AppendLine("          <td><code>" + EscapeHtml(scan.PathChecked) + "</code></td>");
                b.AppendLine("          <td>" + statusBadge + "</td>");
                b.AppendLine("        </tr>");
            }
            b.AppendLine("      </tbody>");
            b.AppendLine("    </table>");
            b.AppendLine("  </div>");

            // 4. Cloud Endpoints & Deep TLS Handshake Inspection
            b.AppendLine("  <div class=\"section-card\">");
            b.AppendLine("    <div class=\"section-title\">Teams Rooms Pro Cloud Endpoints & Deep TLS Handshake Inspection (" + EscapeHtml(report.CloudEnvironment) + ")</div>");
            b.AppendLine("    <p style=\"font-size: 13px; color: var(--text-muted); margin-bottom: 12px;\">Verifies TCP 443 connectivity, tests TLS protocol negotiation (TLS 1.2 / TLS 1.3), cipher strength, and evaluates complete certificate chain trust.</p>");
            b.AppendLine("    <table>");
            b.AppendLine("      <thead>");
            b.AppendLine("        <tr>");
            b.AppendLine("          <th>Endpoint & Purpose</th>");
            b.AppendLine("          <th>DNS & TCP 443</th>");
            b.AppendLine("          <th>TLS Protocol & Cipher</th>");
            b.AppendLine("          <th>Certificate Validation & Chain</th>");
            b.AppendLine("          <th>HTTP Response</th>");
            b.AppendLine("        </tr>");
            b.AppendLine("      </thead>");
            b.AppendLine("      <tbody>");
            // Each endpoint row has five cells: host and purpose, DNS and TCP, TLS, certificate
            // and HTTP. The cells are filled by independent branches, so one failure does not hide
            // the others.
            foreach (var ep in report.Endpoints)
            {
                b.AppendLine("        <tr>");
                b.AppendLine("          <td><strong>" + EscapeHtml(ep.Host) + "</strong><br><small style=\"color: var(--text-muted);\">" + EscapeHtml(ep.Description) + "</small></td>");
                b.AppendLine("          <td>");
                // A DNS failure replaces the IP with a badge; the TCP line below is still written
                // from its own flag.
                b.AppendLine("            IP: " + (ep.DnsSuccess ? EscapeHtml(ep.ResolvedIp) : "<span class=\"badge badge-fail\">DNS FAIL</span>") + "<br>");
                b.AppendLine("            TCP: " + (ep.TcpSuccess ? "<span class=\"badge badge-pass\">OK (" + ep.LatencyMs + "ms)</span>" : "<span class=\"badge badge-fail\">BLOCKED</span>"));
                b.AppendLine("          </td>");
                b.AppendLine("          <td>");
                // A handshake failure takes priority over TlsSuccess; when neither flag is set,
                // the cell shows N/A.
                if (ep.TlsHandshakeFailed)
                {
                    b.AppendLine("            <span class=\"badge badge-fail\">HANDSHAKE FAILED</span><br>");
                    b.AppendLine("            <small style=\"color: var(--fail);\">" + EscapeHtml(ep.TlsHandshakeError) + "</small>");
                }
                else if (ep.TlsSuccess)
                {
                    b.AppendLine("            <span class=\"badge badge-pass\">" + EscapeHtml(ep.TlsProtocol) + "</span><br>");
                    // CipherStrength is appended as a number followed by "b".
                    b.AppendLine("            <small style=\"color: var(--text-muted);\">" + EscapeHtml(ep.CipherAlgorithm) + " (" + ep.CipherStrength + "b)</small>");
                }
                else
                {
                    b.AppendLine("            <span class=\"badge badge-fail\">N/A</span>");
                }
                b.AppendLine("          </td>");
                b.AppendLine("          <td>");
                // The certificate status is chosen in this order: MITM, valid, failed. The failed
                // branch runs only when there is an ErrorMessage or at least one validation error,
                // and it lists only the validation errors, not ErrorMessage. When none of the
                // three conditions holds, no status badge is written.
                if (ep.SslMitmDetected)
                {
                    b.AppendLine("            <span class=\"badge badge-fail\">MITM INSPECTION DETECTED</span><br>");
                    b.AppendLine("            <small style=\"color: var(--fail); font-weight: 600;\">" + EscapeHtml(ep.MitmWarning) + "</small><br>");
                }
                else if (ep.CertValidationPassed)
                {
                    b.AppendLine("            <span class=\"badge badge-pass\">CERTIFICATE VALID</span><br>");
                }
                else if (!string.IsNullOrEmpty(ep.ErrorMessage) || ep.CertValidationErrors.Count > 0)
                {
                    b.AppendLine("            <span class=\"badge badge-fail\">VALIDATION FAILED</span><br>");
                    foreach (var err in ep.CertValidationErrors) {
                        b.AppendLine("            <small style=\"color: var(--fail);\">• " + EscapeHtml(err) + "</small><br>");
                    }
                }

                // The issuer line and the chain box are written whatever status branch ran above,
                // as long as they have data.
                if (!string.IsNullOrEmpty(ep.SslIssuer))
                {
                    b.AppendLine("            <small style=\"color: var(--text-muted);\">Issuer: " + EscapeHtml(ep.SslIssuer) + "</small>");
                }

                if (ep.CertificateChain.Count > 0)
                {
                    b.AppendLine("            <div class=\"cert-chain-box\"><strong>Certificate Chain (" + ep.CertificateChain.Count + " tiers):</strong><br>");
                    for (int i = 0; i < ep.CertificateChain.Count; i++)
                    {
                        var c = ep.CertificateChain[i];
                        // Tiers are named by position only: index 0 is Leaf, the last index is
                        // Root CA, and any other index is Intermediate CA. A one-certificate chain
                        // shows just Leaf because the first test wins, and a two-certificate chain
                        // shows Leaf then Root CA. The chain is therefore expected to be ordered
                        // leaf first.
                        string tierName = (i == 0) ? "Leaf" : ((i == ep.CertificateChain.Count - 1) ? "Root CA" : "Intermediate CA");
                        // ValidTo is appended with its default string form, so its format follows
                        // its type and the current culture.
                        b.AppendLine("              <div>[" + tierName + "] " + EscapeHtml(c.Subject) + " (Expires: " + c.ValidTo + ")</div>");
                    }
                    b.AppendLine("            </div>");
                }

                b.AppendLine("          </td>");
                b.AppendLine("          <td>");
                // Without an HTTP success, only a warning badge is shown, and the status code and
                // latency are omitted.
                if (ep.HttpSuccess)
                {
                    b.AppendLine("            <span class=\"badge badge-pass\">HTTP " + ep.HttpStatusCode + "</span><br>");
                    b.AppendLine("            <small style=\"color: var(--text-muted);\">" + EscapeHtml(ep.HttpStatusDescription) + " (" + ep.HttpLatencyMs + "ms)</small>");
                }
                else
                {
                    b.AppendLine("            <span class=\"badge badge-warn\">No HTTP Resp</span>");
                }
                b.AppendLine("          </td>");
                b.AppendLine("        </tr>");
            }
            b.AppendLine("      </tbody>");
            b.AppendLine("    </table>");
            b.AppendLine("  </div>");

            // 5. Event Logs
            if (report.EventLogEntries.Count > 0 || report.AgentLogLines.Count > 0)
            {
                b.AppendLine("  <div class=\"section-card\">");
                b.AppendLine("    <div class=\"section-title\">Recent Agent & Event Logs</div>");
                b.AppendLine("    <div class=\"code-block\">");
                foreach (var line in report.EventLogEntries) {
                    // Each line is escaped and ends with AppendLine's newline, which the
                    // code-block's pre-wrap renders as a separate line.
                    b.AppendLine(EscapeHtml(line));
                }
                foreach (var line in report.AgentLogLines) {
                    b.AppendLine(EscapeHtml(line));
                }
                b.AppendLine("    </div>");
                b.AppendLine("  </div>");
            }

            // Javascript for table filter
            b.AppendLine("  <script>");
            // Filters rows by comparing the button key with each row's data-status, and treats
            // 'all' as a match for every row.
            b.AppendLine("    function filterChecks(status) {");
            b.AppendLine("      var rows = document.querySelectorAll('#checks-table tbody tr');");
            b.AppendLine("      var buttons = document.querySelectorAll('.filter-btn');");
            // All buttons lose the active class first, and then the clicked element gets it, so
            // exactly one button stays highlighted.
            b.AppendLine("      buttons.forEach(function(b) { b.classList.remove('active'); });");
            b.AppendLine("      event.target.classList.add('active');");
            b.AppendLine("      rows.forEach(function(row) {");
            // Matching is against the lower-cased CheckStatus name written into data-status, so
            // the filter keys 'pass', 'warning' and 'fail' only hit rows whose enum names
            // lower-case to exactly those strings.
            b.AppendLine("        if (status === 'all' || row.getAttribute('data-status') === status) {");
            // Setting an empty string removes the inline display value, so the row falls back to
            // its normal table-row display from the stylesheet.
            b.AppendLine("          row.style.display = '';");
            b.AppendLine("        } else {");
            b.AppendLine("          row.style.display = 'none';");
            b.AppendLine("        }");
            b.AppendLine("      });");
            b.AppendLine("    }");
            b.AppendLine("  </script>");

            b.AppendLine("</div>");
            b.AppendLine("</body>");
            b.AppendLine("</html>");

            // The whole page is returned as a single string, and the builder is discarded after
            // this call.
            return b.ToString();
        }

        /// <summary>
        /// Returns an empty string for null or empty input, so callers can pass optional fields
        /// without checking them. The five characters replaced are those with special meaning in
        /// element content and in single- or double-quoted attribute values.
        /// </summary>
        private static string EscapeHtml(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            // Ampersand must be replaced first; doing it later would re-escape the "&" of entities
            // already produced, turning "&lt;" into "&amp;lt;".
            return val.Replace("&", "&amp;")
                      .Replace("<", "&lt;")
                      .Replace(">", "&gt;")
                      .Replace("\"", "&quot;")
                      .Replace("'", "&#39;");
        }
    }
}
