using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Text;

namespace MTRTroubleshooter
{
    /// <summary>
    /// The outcome of a single repair action. The command-line run prints Message only when Success
    /// is false.
    /// </summary>
    public class RepairResult
    {
        public bool Success { get; set; }
        public string ActionName { get; set; }
        public string Message { get; set; }

        public RepairResult(string actionName, bool success, string message)
        {
            ActionName = actionName;
            Success = success;
            Message = message;
        }
    }

    /// <summary>
    /// One-click repairs and the support package. Each repair runs its Windows tools in turn,
    /// never throws, and succeeds only when every step does; Message carries the tools' output.
    /// </summary>
    public static class RepairEngine
    {
        public static RepairResult ResyncSystemClock()
        {
            return RunSteps("Resync System Clock", "w32tm", "/resync /force");
        }

        public static RepairResult FlushDnsCache()
        {
            return RunSteps("Flush DNS Cache", "ipconfig", "/flushdns", "nbtstat", "-R");
        }

        public static RepairResult RestartAgentService()
        {
            var log = new StringBuilder();
            bool ok = true;
            try
            {
                using (var sc = new ServiceController("ServicePortalAgent"))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    log.AppendLine("ServicePortalAgent service restarted.");
                }
            }
            catch (Exception ex)
            {
                ok = false;
                log.AppendLine("ServicePortalAgent service could not be restarted: " + ex.Message);
            }

            // The tasks are started whatever happened to the service.
            ok &= RunTool("schtasks", "/run /tn \"\\Microsoft\\ManagedRooms\\ManagedRoomsLauncher\"", log);
            ok &= RunTool("schtasks", "/run /tn \"\\Microsoft\\ManagedRooms\\ManagedRoomsUpdater\"", log);
            return new RepairResult("Restart Agent & Tasks", ok, log.ToString().Trim());
        }

        public static RepairResult ResetWinHttpProxy()
        {
            return RunSteps("Reset WinHTTP Proxy", "netsh", "winhttp reset proxy");
        }

        public static RepairResult ImportIeProxyToWinHttp()
        {
            return RunSteps("Import IE Proxy", "netsh", "winhttp import proxy source=ie");
        }

        /// <summary>
        /// Writes the HTML and JSON reports, the agent log lines and the event log entries into
        /// one ZIP in the given directory, created when missing, and returns the ZIP's full path.
        /// Failures throw to the caller.
        /// </summary>
        public static string CreateSupportZip(DiagnosticReport report, string directory)
        {
            Directory.CreateDirectory(directory);
            string zipPath = Path.GetFullPath(Path.Combine(directory, $"MTR_Support_{Environment.MachineName}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.zip"));
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                AddZipEntry(zip, "DiagnosticReport.html", HtmlReportGenerator.GenerateHtml(report));
                AddZipEntry(zip, "DiagnosticReport.json", JsonReportGenerator.GenerateJson(report));
                AddZipEntry(zip, "AgentLog.txt", string.Join(Environment.NewLine, report.AgentLogLines.ToArray()));
                AddZipEntry(zip, "EventLog.txt", string.Join(Environment.NewLine, report.EventLogEntries.ToArray()));
            }
            return zipPath;
        }

        private static void AddZipEntry(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8))
            {
                writer.Write(text);
            }
        }

        /// <summary>
        /// Runs each tool in turn, given as name and arguments, whatever the one before did.
        /// </summary>
        private static RepairResult RunSteps(string actionName, params string[] toolsAndArguments)
        {
            var log = new StringBuilder();
            bool ok = true;
            for (int i = 0; i < toolsAndArguments.Length; i += 2)
            {
                ok &= RunTool(toolsAndArguments[i], toolsAndArguments[i + 1], log);
            }
            return new RepairResult(actionName, ok, log.ToString().Trim());
        }

        /// <summary>
        /// Runs one tool to the end and appends its output, or why it could not run, to the log.
        /// Returns true only for exit code 0.
        /// </summary>
        private static bool RunTool(string fileName, string arguments, StringBuilder log)
        {
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    // Both streams are read to the end, the error stream alongside, before
                    // waiting, so a full pipe cannot block the tool.
                    var error = p.StandardError.ReadToEndAsync();
                    string output = (p.StandardOutput.ReadToEnd() + error.Result).Trim();
                    p.WaitForExit();
                    log.AppendLine(output.Length > 0 ? output : $"{fileName} {arguments}: exit code {p.ExitCode}");
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"{fileName} {arguments} could not run: {ex.Message}");
                return false;
            }
        }
    }
}
