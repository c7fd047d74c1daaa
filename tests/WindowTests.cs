/*
 * Opens MainForm through Ui.Window in a fresh Sandbox and drives it through its private controls,
 * read by field name. The tests set text, click buttons and answer the modal dialogs that open. By
 * default the steps wait for the startup diagnostics; tests that only use fixes, enrollment, the
 * ISO builder, the log folder or the export prompts pass afterDiagnostics: false. Several tests
 * seed registry values, state files or files in the working directory first, then check the text
 * the window shows or the files it writes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MTRTroubleshooter.Tests
{
    /// <summary>The window, opened under Xvfb the way Program opens it, and used through its controls.</summary>
    public class WindowTests
    {
        [Fact]
        public void DiagnosticsFillTheTabsAndRerunForTheChosenCloud()
        {
            using (new Sandbox())
            {
                Ui.Window(form =>
                {
                    // A bare sandbox yields BLOCKERS on the overall card and Missing on the agent
                    // card.
                    Assert.Equal("BLOCKERS", Ui.Get<Label>(form, "lblCardOverallVal").Text);
                    Assert.Equal("Missing", Ui.Get<Label>(form, "lblCardAgentVal").Text);
                    Assert.StartsWith("Diagnostic Score: ", Ui.Get<Label>(form, "lblScore").Text);
                    Assert.Contains("[CRITICAL BLOCKER]", Ui.Get<RichTextBox>(form, "rtbIssuesSummary").Text);

                    var checks = Ui.Get<ListView>(form, "lvChecks");
                    // One row per check, ten in all, as in the command-line run.
                    Assert.Equal(10, checks.Items.Count);
                    Ui.Show(form, checks);
                    // The Fail filter leaves only FAIL rows, and the detail box then shows a
                    // failed check.
                    Ui.Get<Button>(form, "btnFilterFail").PerformClick();
                    Assert.NotEmpty(checks.Items);
                    Assert.All(checks.Items.Cast<ListViewItem>(), item => Assert.Equal("FAIL", item.Text));
                    Assert.StartsWith("[FAIL]", Ui.Get<RichTextBox>(form, "rtbCheckDetails").Text);

                    Assert.NotEmpty(Ui.Get<DataGridView>(form, "dgvProfileLocations").Rows);
                    // The NTP grid holds three rows in a bare sandbox.
                    Assert.Equal(3, Ui.Get<DataGridView>(form, "dgvNtpDetails").Rows.Count);

                    var logs = Ui.Get<RichTextBox>(form, "rtbLogs");
                    Assert.Contains("No ServicePortalAgent log file found", logs.Text);
                    Ui.Show(form, logs);
                    // A search term that matches no line empties the log box once the filter
                    // button is pressed.
                    Ui.Get<TextBox>(form, "txtLogSearch").Text = "no such line";
                    Ui.Get<Button>(form, "btnLogFilter").PerformClick();
                    Assert.Equal("", logs.Text);

                    var endpoints = Ui.Get<DataGridView>(form, "dgvEndpoints");
                    Assert.Equal(12, endpoints.Rows.Count);
                    Ui.Show(form, endpoints);
                    // Selecting row 1, the second endpoint, fills the inspection box for that
                    // endpoint.
                    endpoints.Rows[1].Selected = true;
                    Assert.Contains("ENDPOINT INSPECTION: portal.rooms.microsoft.com:443", Ui.Get<RichTextBox>(form, "rtbEndpointCertDetails").Text);

                    // Index 2 is DoD, which has six endpoints in the command-line tests; the
                    // retest runs in the background, so WaitFor pumps messages until the grid
                    // holds six rows.
                    Ui.Get<ComboBox>(form, "cmbCloudEnv").SelectedIndex = 2;
                    Ui.Get<Button>(form, "btnRetestEndpoints").PerformClick();
                    Ui.WaitFor(() => endpoints.Rows.Count == 6);
                    Assert.EndsWith("Cloud: DoD", Ui.Get<Label>(form, "lblScore").Text);
                });
            }
        }

        [Fact]
        public void HeaderButtonsAndAuditStatsLieInsideTheirPanels()
        {
            using (new Sandbox())
            {
                Ui.Window(form =>
                {
                    foreach (var name in new[] { "btnRunDiagnostics", "btnExportHtml", "btnExportZip", "lblAuditStats" })
                    {
                        var control = Ui.Get<Control>(form, name);
                        // Each header control must fit inside its parent's client area.
                        Assert.True(control.Parent.ClientRectangle.Contains(control.Bounds), name + " at " + control.Bounds + " lies outside " + control.Parent.ClientRectangle);
                    }
                    var run = Ui.Get<Button>(form, "btnRunDiagnostics");
                    // The run button's right margin must stay the same when the form widens by 120
                    // pixels, so the button follows the right edge.
                    int margin = run.Parent.ClientSize.Width - run.Right;
                    form.Width += 120;
                    Application.DoEvents();
                    Assert.Equal(margin, run.Parent.ClientSize.Width - run.Right);
                });
            }
        }

        [Fact]
        public void CustomUrlTabInspectsTheUrlAndIgnoresABlankBox()
        {
            using (new Sandbox())
            {
                Ui.Window(form =>
                {
                    var box = Ui.Get<TextBox>(form, "txtCustomUrl");
                    var button = Ui.Get<Button>(form, "btnTestCustomUrl");
                    var output = Ui.Get<RichTextBox>(form, "rtbCustomUrlOutput");
                    Ui.Show(form, button);

                    // A box of spaces is ignored: nothing is written and the button is never
                    // disabled.
                    box.Text = "   ";
                    button.PerformClick();
                    Assert.Equal("", output.Text);
                    Assert.True(button.Enabled);

                    // Port 1 on localhost resolves but does not accept connections; the button
                    // stays disabled while the inspection runs in the background.
                    box.Text = "localhost:1";
                    button.PerformClick();
                    Ui.WaitFor(() => button.Enabled);
                    Assert.Contains("CUSTOM ENDPOINT INSPECTION: localhost:1", output.Text);
                    Assert.Contains("[1] DNS Resolution: SUCCESS", output.Text);
                    Assert.Contains("PORT CLOSED / BLOCKED", output.Text);
                }, afterDiagnostics: false);
            }
        }

        [Fact]
        public void OneClickFixesWriteTheirResultsToTheConsole()
        {
            using (var run = new Sandbox())
            {
                run.RegistryValues(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", "proxy.example:8080");
                Ui.Window(form =>
                {
                    var console = Ui.Get<RichTextBox>(form, "rtbRemediationConsole");
                    Ui.Show(form, console);
                    var tab = console.Parent;
                    // The five fix buttons run one after another, each adding an Executing line
                    // and its result to the console.
                    foreach (var action in new[] { "Resync System Clock", "Flush DNS Cache", "Import IE to WinHTTP", "Reset WinHTTP Proxy", "Restart Agent & Tasks" })
                        Ui.ButtonIn(tab, action).PerformClick();

                    string text = console.Text;
                    // The console separates lines with \n, so each result follows its Executing
                    // line directly.
                    Assert.Contains("Executing: Resync System Clock...\nResult: SUCCESS\nSending resync command", text);
                    Assert.Contains("Executing: Flush DNS Cache...\nResult: SUCCESS\nWindows IP Configuration", text);
                    Assert.Contains("Executing: Import IE Proxy...\nResult: SUCCESS", text);
                    Assert.Contains("Proxy Server(s) :  proxy.example:8080", text);
                    Assert.Contains("Executing: Reset WinHTTP Proxy...\nResult: SUCCESS", text);
                    Assert.Contains("Executing: Restart Agent & Tasks...\nResult: FAILED / COMPLETED WITH NOTES", text);
                    // The reset removes the winhttp-proxy state file, so no WinHTTP proxy is left
                    // after the sequence.
                    Assert.False(File.Exists(Path.Combine(run.State, "winhttp-proxy")));
                }, afterDiagnostics: false);
            }
        }

        [Fact]
        public void ExportsAskForDiagnosticsFirst()
        {
            // Ui.Click expects exactly one dialog, the notice, answered with OK; afterDiagnostics:
            // false lets the click come before any report exists.
            using (new Sandbox())
            {
                // Each button is clicked on a window of its own, before its diagnostics end.
                foreach (var button in new[] { "btnExportHtml", "btnExportZip" })
                    Ui.Window(form => Assert.Equal(new[] { "Please run diagnostics first." }, Ui.Click(Ui.Get<Button>(form, button), Ui.Press("OK"))), afterDiagnostics: false);
            }
        }

        [Fact]
        public void ExportHtmlAndSupportZipGoThroughTheirDialogs()
        {
            using (var run = new Sandbox())
            {
                string html = Path.Combine(run.Dir, "report.html");
                Ui.Window(form =>
                {
                    // The first dialog is the save dialog: its file-name box, prefilled with an
                    // MTR_Diagnostics_ name, gets the full path and Save is pressed. The second
                    // dialog is answered No, and its message is checked.
                    var texts = Ui.Click(Ui.Get<Button>(form, "btnExportHtml"), dialog =>
                    {
                        Ui.All(dialog).OfType<ComboBox>().First(c => c.Text.StartsWith("MTR_Diagnostics_")).Text = html;
                        Ui.Press("Save")(dialog);
                    }, Ui.Press("No"));
                    Assert.StartsWith("Report exported successfully!", texts[1]);
                    Assert.Contains("Teams Rooms Pro Portal Registration Report", File.ReadAllText(html));

                    // The folder dialog starts at C:\mtr, a folder in the working directory here.
                    texts = Ui.Click(Ui.Get<Button>(form, "btnExportZip"), Ui.Press("OK"), Ui.Press("No"));
                    // The backslashed folder name is a single directory in the sandbox folder;
                    // exactly one zip must be there, holding four entries.
                    string zip = Directory.GetFiles(Path.Combine(run.Dir, @"C:\mtr"), "MTR_Support_*.zip").Single();
                    Assert.StartsWith("Support package generated at:\n" + zip, texts[1]);
                    using (var archive = ZipFile.OpenRead(zip))
                        Assert.Equal(4, archive.Entries.Count);
                });
            }
        }

        [Fact]
        public void EnrollmentHelperBuildsAndCopiesTheInstallCommand()
        {
            using (new Sandbox())
            {
                Ui.Window(form =>
                {
                    var key = Ui.Get<TextBox>(form, "txtEnrollmentKey");
                    var command = Ui.Get<TextBox>(form, "txtGeneratedCmd");
                    Assert.Contains("ENROLLMENTKEY=\"<YOUR_ENROLLMENT_KEY>\"", command.Text);

                    // The command is rebuilt as the key box changes, and the key is trimmed, so
                    // the surrounding spaces do not reach ENROLLMENTKEY.
                    key.Text = "  ABCD-1234  ";
                    Assert.Equal("msiexec.exe /i ManagedRoomsAgent.msi ENROLLMENTKEY=\"ABCD-1234\" /qn /l*v \"C:\\mtr\\AgentInstall.log\"", command.Text);
                    Ui.Show(form, command);
                    // Copying shows one confirmation and puts the exact command text on the
                    // clipboard.
                    Assert.Equal(new[] { "Command copied to clipboard!" }, Ui.Click(Ui.Get<Button>(form, "btnCopyCmd"), Ui.Press("OK")));
                    Assert.Equal(command.Text, Clipboard.GetText());

                    // A key of only spaces brings the placeholder back.
                    key.Text = "   ";
                    Assert.Contains("ENROLLMENTKEY=\"<YOUR_ENROLLMENT_KEY>\"", command.Text);
                }, afterDiagnostics: false);
            }
        }

        [Fact]
        public void IsoBuilderRunsItsScriptThroughPowerShellAndStreamsTheOutput()
        {
            using (var run = new Sandbox())
            {
                // Each line of the vm-switches state file becomes an entry in the switch list.
                run.StateFile("vm-switches", "Lab Switch\n");
                // The iso_builder folder exists but its script does not, so the first build click
                // only shows a not-found message.
                Directory.CreateDirectory(Path.Combine(run.Dir, @"C:\mtr\iso_builder"));
                Ui.Window(form =>
                {
                    var build = Ui.Get<Button>(form, "btnBuildIso");
                    Ui.Show(form, build);
                    Assert.Contains("Lab Switch", Ui.Get<ComboBox>(form, "cmbVmSwitch").Items.Cast<object>());
                    Ui.Get<TextBox>(form, "txtBaseIsoPath").Text = run.Write("base.iso", "");
                    Ui.Get<TextBox>(form, "txtOutputIsoPath").Text = Path.Combine(run.Dir, "out.iso");

                    // The path joins the backslashed folder name and the script name with the
                    // platform separator, which matches the file written next.
                    Assert.Equal(new[] { @"ISO Builder script not found at C:\mtr\iso_builder" + Path.DirectorySeparatorChar + "Build-MTR-VM-ISO.ps1" }, Ui.Click(build, Ui.Press("OK")));

                    run.Write(@"C:\mtr\iso_builder" + Path.DirectorySeparatorChar + "Build-MTR-VM-ISO.ps1", "");
                    // An ISO left from an earlier build does not make a failed build succeed.
                    run.Write("out.iso", "");
                    // Once the script exists, no dialog is expected; the build runs the script
                    // through PowerShell and re-enables the button when it ends.
                    Ui.Click(build);
                    Ui.WaitFor(() => build.Enabled);
                    string log = Ui.Get<RichTextBox>(form, "rtbIsoLog").Text;
                    // The log lists the arguments: the chosen ISO paths and the default edition,
                    // password and resolution.
                    Assert.Contains("Arguments: -SourceIsoPath \"" + Path.Combine(run.Dir, "base.iso") + "\" -OutputIsoPath", log);
                    Assert.Contains("-WindowsEdition \"Enterprise\" -AdminPassword \"sfb\" -DisplayResolution \"1920x1080\"", log);
                    // PowerShell's error lines carry a [STDERR] prefix, and its exit code 1 marks
                    // the build failed even though out.iso exists.
                    Assert.Contains("[STDERR] PowerShell scripts do not run on this machine", log);
                    Assert.Contains("Operation completed with error (Exit Code 1)", log);
                    Assert.Equal("Status: Build Failed (check terminal output)", Ui.Get<Label>(form, "lblBuildStatus").Text);

                    Ui.Get<Button>(form, "btnClearIsoLog").PerformClick();
                    Assert.Equal("", Ui.Get<RichTextBox>(form, "rtbIsoLog").Text);
                }, afterDiagnostics: false);
            }
        }

        /// <summary>
        /// Windows argument rules: a quote gets a backslash; n backslashes before a quote become
        /// 2n+1, so x\"y becomes x\\\"y. Trailing backslashes are doubled so that the quote wrapped
        /// around the argument stays a quote. Other backslashes and the empty string stay as they
        /// are.
        /// </summary>
        [Theory]
        [InlineData("a\"b", "a\\\"b")]
        [InlineData("x\\\"y", "x\\\\\\\"y")]
        [InlineData("C:\\dir\\", "C:\\dir\\\\")]
        [InlineData("C:\\a\\b", "C:\\a\\b")]
        [InlineData("", "")]
        public void EscapeArgQuotesForTheWindowsCommandLine(string value, string escaped)
        {
            // EscapeArg is private and static, so it is called by reflection with a null target.
            var escape = typeof(MainForm).GetMethod("EscapeArg", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(escaped, escape.Invoke(null, new object[] { value }));
        }

        [Fact]
        public void OpenLogsFolderOpensTheAgentFolderOrSaysItIsMissing()
        {
            using (var run = new Sandbox())
            {
                // The agent folder path, looked up as a single backslashed name in the working
                // directory.
                const string agentDir = @"C:\Windows\ServiceProfiles\LocalService\AppData\Local\ServicePortalAgent";
                Ui.Window(form =>
                {
                    var open = Ui.Get<Button>(form, "btnOpenLogDir");
                    Ui.Show(form, open);
                    Assert.Equal(new[] { "Agent directory not found at " + agentDir }, Ui.Click(open, Ui.Press("OK")));

                    Directory.CreateDirectory(Path.Combine(run.Dir, agentDir));
                    // Once the folder exists, the click opens it with no dialog to answer.
                    Ui.Click(open);
                }, afterDiagnostics: false);
            }
        }
    }
}
