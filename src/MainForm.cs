/*
 * Builds the whole diagnostic window in code and drives it: a reused background worker runs the
 * engine's full diagnostic pass, progress callbacks are marshalled onto the UI thread, and the
 * finished report is stored in currentReport and spread out to the dashboard, checks list,
 * endpoint grid, audit and time grids, and log view. The checks filter, endpoint selection, log
 * search and export buttons read that stored report and do nothing useful until a run has
 * finished. Separate one-off workers test a single URL and run external PowerShell scripts for the
 * media builder and VM deployer, streaming script output into a coloured terminal box. Repair
 * actions run directly on the UI thread and append their results to a console box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MTRTroubleshooter
{
    /// <summary>
    /// Teams Rooms Pro Troubleshooter GUI MainForm
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Created once in the constructor and shared by the full diagnostic run, the single-URL
        /// tester and the cloud selector, so worker threads and the UI thread call into the same
        /// instance. The status text in StartDiagnostics reads the same SelectedCloudEnvironment
        /// property that the combo box writes.
        /// </summary>
        private TroubleshooterEngine engine;
        /// <summary>
        /// Result of the last successful full run. It stays null until the first run completes, and
        /// a failed run leaves the previous report in place. Every method here that reads it checks
        /// for null first.
        /// </summary>
        private DiagnosticReport currentReport;

        // UI Components
        private BackgroundWorker diagWorker;

        private Panel topHeaderPanel;
        private Label lblAppTitle;
        private Label lblSubTitle;
        private ComboBox cmbCloudEnv;
        private Button btnRunDiagnostics;
        private Button btnExportHtml;
        private Button btnExportZip;
        private ProgressBar progressBar;
        private Label lblStatus;

        private TabControl mainTabs;

        // Dashboard
        private TabPage tabDashboard;
        private Panel cardOverall, cardAgent, cardNetwork, cardEndpoints, cardTpm;
        private Label lblCardOverallVal, lblCardAgentVal, lblCardNetworkVal, lblCardEndpointsVal, lblCardTpmVal;
        private Label lblScore;
        private RichTextBox rtbIssuesSummary;

        // Diagnostic Checks
        private TabPage tabChecks;
        /// <summary>
        /// Each item's Tag holds its CheckResult, which is how the detail pane gets the selected
        /// check without looking it up in the report.
        /// </summary>
        private ListView lvChecks;
        private RichTextBox rtbCheckDetails;
        private Button btnFilterAll, btnFilterFail, btnFilterWarn, btnFilterPass;
        /// <summary>
        /// Holds the Tag of the last clicked filter button: ALL, FAIL, WARNING or PASS.
        /// PopulateChecksList compares it with the upper-cased status name, so these strings must
        /// match the status enum names written in capitals.
        /// </summary>
        private string currentFilter = "ALL";
        /// <summary>
        /// Cache of bold or regular variants of rich text box fonts, keyed by the box font and the
        /// bold flag, so AppendColoredText reuses one Font object per combination instead of
        /// creating one for every appended run of text.
        /// </summary>
        private readonly Dictionary<Tuple<Font, bool>, Font> styledFonts = new Dictionary<Tuple<Font, bool>, Font>();

        // Profile Audit & NTP
        private TabPage tabAudit;
        private Label lblAuditVerdict;
        private Label lblAuditStats;
        private DataGridView dgvProfileLocations;
        private DataGridView dgvScheduledTasks;
        private Label lblNtpHeader;
        private DataGridView dgvNtpDetails;

        // Endpoints
        private TabPage tabEndpoints;
        /// <summary>
        /// Rows are added in the order of currentReport.Endpoints, and the selection handler maps a
        /// row's index straight back to that list, so the grid rows and the list must stay in the
        /// same order.
        /// </summary>
        private DataGridView dgvEndpoints;
        private Button btnRetestEndpoints;
        private RichTextBox rtbEndpointCertDetails;

        // Custom URL Tester
        private TabPage tabCustomUrl;
        private TextBox txtCustomUrl;
        private Button btnTestCustomUrl;
        private RichTextBox rtbCustomUrlOutput;
        private ListView lvCertChain;

        // Logs
        private TabPage tabLogs;
        private RichTextBox rtbLogs;
        private TextBox txtLogSearch;
        private Button btnLogFilter;
        private Button btnOpenLogDir;

        // Remediation
        private TabPage tabRemediation;
        private RichTextBox rtbRemediationConsole;

        // Enrollment
        private TabPage tabEnrollment;
        private TextBox txtEnrollmentKey;
        private TextBox txtGeneratedCmd;
        private Button btnCopyCmd;

        /// <summary>
        /// Order matters here: the controls are built first, then the engine, then its progress
        /// event and the worker's handlers are wired. The first diagnostic run is started from the
        /// Shown event instead of here, so it begins only after the window is on screen and every
        /// control it updates exists.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // The engine does not exist yet while InitializeComponent runs; the cloud combo box
            // gets its starting index before its change handler is attached, so that handler never
            // runs against a null engine. The starting value here matches index 0 of that combo
            // box.
            engine = new TroubleshooterEngine("Commercial");
            // OnProgress may be raised from the worker thread during a full run; the handler
            // checks for that and moves itself onto the UI thread.
            engine.OnProgress += Engine_OnProgress;

            // Setup background worker
            diagWorker = new BackgroundWorker();
            // One worker is reused for every full run; StartDiagnostics checks IsBusy first
            // because RunWorkerAsync throws while the worker is already running.
            diagWorker.DoWork += DiagWorker_DoWork;
            diagWorker.RunWorkerCompleted += DiagWorker_RunWorkerCompleted;

            // Trigger diagnostics immediately on open
            this.Shown += (s, e) => StartDiagnostics();
        }

        

        /// <summary>
        /// Controls of the media builder and VM deployer tab; the options are read only when a
        /// script is started, so changing them never affects a script already running.
        /// </summary>
        private TabPage tabIsoBuilder;
        private TextBox txtBaseIsoPath, txtOutputIsoPath, txtAdminPass;
        private ComboBox cmbEdition, cmbResolution, cmbVmSwitch;
        private CheckBox chkLabBypass, chkIncludeTroubleshooter, chkEnableTpm, chkStartVm;
        private Button btnBuildIso, btnDeployVm, btnClearIsoLog, btnOpenIsoFolder;
        private TextBox txtVmName;
        /// <summary>
        /// Shared terminal for both scripts; RunPowerShellScriptAsync clears it at the start of
        /// each run, so it only ever shows the latest script's output.
        /// </summary>
        private RichTextBox rtbIsoLog;
        /// <summary>
        /// Shows the state of the most recent script run; its text and colour are set by both click
        /// handlers and by the build completion callback.
        /// </summary>
        private Label lblBuildStatus;

        /// <summary>
        /// Controls are added to the form in reverse of their visual order because docking is laid
        /// out starting from the last added control: the header, added last, takes the top edge,
        /// the thin progress bar docks just below it, and the tab control fills what remains. Each
        /// tab page is filled by its own Build method before being added to the tab control.
        /// Building the media tab also runs a PowerShell process synchronously to list virtual
        /// switches, so construction waits for it.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Microsoft Teams Rooms Pro - Portal Registration & Network Troubleshooter";
            this.Size = new Size(1150, 780);
            this.MinimumSize = new Size(1000, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            this.BackColor = Color.FromArgb(245, 245, 247);

            // 1. Header Panel
            this.topHeaderPanel = new Panel();
            this.topHeaderPanel.Dock = DockStyle.Top;
            this.topHeaderPanel.Height = 105;
            this.topHeaderPanel.BackColor = Color.FromArgb(70, 78, 184);
            this.topHeaderPanel.Padding = new Padding(20, 12, 20, 12);
            
            lblAppTitle = new Label();
            lblAppTitle.Text = "Teams Rooms Pro - Portal Registration & Network Diagnostics";
            lblAppTitle.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            lblAppTitle.ForeColor = Color.White;
            lblAppTitle.AutoSize = true;
            lblAppTitle.Location = new Point(20, 12);

            lblSubTitle = new Label();
            lblSubTitle.Text = $"Device: {Environment.MachineName} | OS: {Environment.OSVersion.VersionString}";
            lblSubTitle.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            lblSubTitle.ForeColor = Color.FromArgb(220, 224, 255);
            lblSubTitle.AutoSize = true;
            lblSubTitle.Location = new Point(22, 42);

            Label lblEnv = new Label();
            lblEnv.Text = "Cloud:";
            lblEnv.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblEnv.ForeColor = Color.White;
            lblEnv.AutoSize = true;
            lblEnv.Location = new Point(22, 68);

            cmbCloudEnv = new ComboBox();
            cmbCloudEnv.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCloudEnv.Items.AddRange(new object[] { "Commercial (Worldwide)", "GCC-High (US Gov)", "DoD (US Defense)" });
            cmbCloudEnv.SelectedIndex = 0;
            cmbCloudEnv.Size = new Size(170, 25);
            cmbCloudEnv.Location = new Point(70, 65);
            cmbCloudEnv.SelectedIndexChanged += (s, e) =>
            {
                if (cmbCloudEnv.SelectedIndex == 1) engine.SelectedCloudEnvironment = "GCCHigh";
                else if (cmbCloudEnv.SelectedIndex == 2) engine.SelectedCloudEnvironment = "DoD";
                else engine.SelectedCloudEnvironment = "Commercial";
            };

            lblStatus = new Label();
            lblStatus.Text = "Ready";
            lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            lblStatus.ForeColor = Color.FromArgb(200, 205, 255);
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(255, 70);

            btnRunDiagnostics = new Button();
            btnRunDiagnostics.Text = "▶ Run Diagnostics";
            btnRunDiagnostics.Size = new Size(150, 36);
            btnRunDiagnostics.Location = new Point(660, 22);
            btnRunDiagnostics.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRunDiagnostics.BackColor = Color.FromArgb(16, 124, 65);
            btnRunDiagnostics.ForeColor = Color.White;
            btnRunDiagnostics.FlatStyle = FlatStyle.Flat;
            btnRunDiagnostics.FlatAppearance.BorderSize = 0;
            btnRunDiagnostics.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnRunDiagnostics.Cursor = Cursors.Hand;
            btnRunDiagnostics.Click += (s, e) => StartDiagnostics();

            btnExportHtml = new Button();
            btnExportHtml.Text = "📊 Export HTML";
            btnExportHtml.Size = new Size(130, 36);
            btnExportHtml.Location = new Point(820, 22);
            btnExportHtml.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnExportHtml.BackColor = Color.FromArgb(43, 49, 135);
            btnExportHtml.ForeColor = Color.White;
            btnExportHtml.FlatStyle = FlatStyle.Flat;
            btnExportHtml.FlatAppearance.BorderSize = 0;
            btnExportHtml.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnExportHtml.Cursor = Cursors.Hand;
            btnExportHtml.Click += BtnExportHtml_Click;

            btnExportZip = new Button();
            btnExportZip.Text = "📦 Support ZIP";
            btnExportZip.Size = new Size(130, 36);
            btnExportZip.Location = new Point(960, 22);
            btnExportZip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnExportZip.BackColor = Color.FromArgb(43, 49, 135);
            btnExportZip.ForeColor = Color.White;
            btnExportZip.FlatStyle = FlatStyle.Flat;
            btnExportZip.FlatAppearance.BorderSize = 0;
            btnExportZip.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnExportZip.Cursor = Cursors.Hand;
            btnExportZip.Click += BtnExportZip_Click;

            this.progressBar = new ProgressBar();
            this.progressBar.Dock = DockStyle.Top;
            this.progressBar.Height = 4;
            this.progressBar.Visible = false;

            // The panel gets the window's width before its right-anchored buttons are added, so
            // that they keep their distance from its right edge once it is docked.
            topHeaderPanel.Width = this.ClientSize.Width;
            topHeaderPanel.Controls.Add(lblAppTitle);
            topHeaderPanel.Controls.Add(lblSubTitle);
            topHeaderPanel.Controls.Add(lblEnv);
            topHeaderPanel.Controls.Add(cmbCloudEnv);
            topHeaderPanel.Controls.Add(lblStatus);
            topHeaderPanel.Controls.Add(btnRunDiagnostics);
            topHeaderPanel.Controls.Add(btnExportHtml);
            topHeaderPanel.Controls.Add(btnExportZip);

            // 2. Tab Control
            this.mainTabs = new TabControl();
            this.mainTabs.Dock = DockStyle.Fill;
            this.mainTabs.Padding = new Point(14, 8);
            this.mainTabs.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            tabDashboard = new TabPage("📋 Dashboard");
            tabChecks = new TabPage("🔍 Diagnostic Checks");
            tabAudit = new TabPage("🕵 Profile Audit & NTP");
            tabEndpoints = new TabPage("🌐 Cloud Endpoints & TLS");
            tabCustomUrl = new TabPage("🧪 Custom URL & TLS Tester");
            tabLogs = new TabPage("📜 Agent Logs & Events");
            tabRemediation = new TabPage("⚙ One-Click Fix");
            tabEnrollment = new TabPage("🔑 Enrollment Helper");
            tabIsoBuilder = new TabPage("💿 VM ISO Builder & Deployer");

            BuildDashboardTab();
            BuildChecksTab();
            BuildAuditTab();
            BuildEndpointsTab();
            BuildCustomUrlTab();
            BuildLogsTab();
            BuildRemediationTab();
            BuildEnrollmentTab();
            BuildIsoBuilderTab();

            mainTabs.TabPages.Add(tabDashboard);
            mainTabs.TabPages.Add(tabChecks);
            mainTabs.TabPages.Add(tabAudit);
            mainTabs.TabPages.Add(tabEndpoints);
            mainTabs.TabPages.Add(tabCustomUrl);
            mainTabs.TabPages.Add(tabLogs);
            mainTabs.TabPages.Add(tabRemediation);
            mainTabs.TabPages.Add(tabEnrollment);
            mainTabs.TabPages.Add(tabIsoBuilder);

            this.Controls.Add(mainTabs);
            this.Controls.Add(progressBar);
            this.Controls.Add(topHeaderPanel);
        }

        /// <summary>
        /// Lays out a row of five equal cards above a panel holding the heading, score line and
        /// findings box. The card value labels come back through out parameters and are kept as
        /// fields so UpdateUiWithReport can change their text and colour later; until then they
        /// read Scanning.
        /// </summary>
        private void BuildDashboardTab()
        {
            tabDashboard.BackColor = Color.FromArgb(245, 245, 247);
            tabDashboard.Padding = new Padding(16);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Top;
            layout.Height = 110;
            layout.ColumnCount = 5;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));

            cardOverall = CreateKpiCard("Overall Status", "Scanning...", out lblCardOverallVal);
            cardAgent = CreateKpiCard("Pro Agent", "Scanning...", out lblCardAgentVal);
            cardNetwork = CreateKpiCard("Network & NCSI", "Scanning...", out lblCardNetworkVal);
            cardEndpoints = CreateKpiCard("Cloud Endpoints", "Scanning...", out lblCardEndpointsVal);
            cardTpm = CreateKpiCard("TPM 2.0 Security", "Scanning...", out lblCardTpmVal);

            // Each card goes into row 0, one card per 20 percent column, columns 0 to 4 from left
            // to right.
            layout.Controls.Add(cardOverall, 0, 0);
            layout.Controls.Add(cardAgent, 1, 0);
            layout.Controls.Add(cardNetwork, 2, 0);
            layout.Controls.Add(cardEndpoints, 3, 0);
            layout.Controls.Add(cardTpm, 4, 0);

            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(0, 16, 0, 0);

            Label lblIssuesHeader = new Label();
            lblIssuesHeader.Text = "Registration Status & Key Findings:";
            lblIssuesHeader.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblIssuesHeader.Dock = DockStyle.Top;
            lblIssuesHeader.Height = 30;

            lblScore = new Label();
            lblScore.Text = "Diagnostic Score: -- / --";
            lblScore.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblScore.ForeColor = Color.FromArgb(70, 78, 184);
            lblScore.Dock = DockStyle.Top;
            lblScore.Height = 25;

            rtbIssuesSummary = new RichTextBox();
            rtbIssuesSummary.Dock = DockStyle.Fill;
            rtbIssuesSummary.ReadOnly = true;
            rtbIssuesSummary.BackColor = Color.White;
            rtbIssuesSummary.BorderStyle = BorderStyle.FixedSingle;
            rtbIssuesSummary.Font = new Font("Segoe UI", 9.5f);

            // The fill box is added before the two top-docked labels so that, with docking laid
            // out from the last added control, the heading sits on top, the score below it, and
            // the box fills the rest.
            content.Controls.Add(rtbIssuesSummary);
            content.Controls.Add(lblScore);
            content.Controls.Add(lblIssuesHeader);

            // The fill panel is added before the top-docked card row for the same docking reason,
            // so the cards stay above the findings.
            tabDashboard.Controls.Add(content);
            tabDashboard.Controls.Add(layout);
        }

        /// <summary>
        /// Returns a bordered panel with an upper-cased title strip and a large value label; the
        /// value label is handed back through valLabel so the caller can keep it, and the panel
        /// fills whatever table cell it is placed in. The value label is added before the title so
        /// the title docks to the top first.
        /// </summary>
        private Panel CreateKpiCard(string title, string initialValue, out Label valLabel)
        {
            Panel card = new Panel();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(4);
            card.BackColor = Color.White;
            card.BorderStyle = BorderStyle.FixedSingle;
            card.Padding = new Padding(10);

            Label lblTitle = new Label();
            lblTitle.Text = title.ToUpper();
            lblTitle.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(120, 120, 120);
            lblTitle.Dock = DockStyle.Top;
            lblTitle.Height = 18;

            valLabel = new Label();
            valLabel.Text = initialValue;
            valLabel.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            valLabel.ForeColor = Color.FromArgb(50, 50, 50);
            valLabel.Dock = DockStyle.Fill;
            valLabel.TextAlign = ContentAlignment.MiddleLeft;

            card.Controls.Add(valLabel);
            card.Controls.Add(lblTitle);
            return card;
        }

        /// <summary>
        /// Builds the filter button row above a horizontal split whose top half lists checks and
        /// bottom half shows the selected check's details. The list allows a single selection with
        /// full-row highlighting, so the detail handler only ever needs the first selected item.
        /// </summary>
        private void BuildChecksTab()
        {
            tabChecks.BackColor = Color.FromArgb(245, 245, 247);
            tabChecks.Padding = new Padding(16);

            Panel filterPanel = new Panel();
            filterPanel.Dock = DockStyle.Top;
            filterPanel.Height = 40;

            // The last argument is the button's left edge in pixels; buttons are 100 wide and
            // placed 110 apart, from 10 to 340.
            btnFilterAll = CreateFilterButton("All Checks", "ALL", 10);
            btnFilterFail = CreateFilterButton("Failures", "FAIL", 120);
            btnFilterWarn = CreateFilterButton("Warnings", "WARNING", 230);
            btnFilterPass = CreateFilterButton("Passed", "PASS", 340);

            filterPanel.Controls.Add(btnFilterAll);
            filterPanel.Controls.Add(btnFilterFail);
            filterPanel.Controls.Add(btnFilterWarn);
            filterPanel.Controls.Add(btnFilterPass);

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterDistance = 330;

            lvChecks = new ListView();
            lvChecks.Dock = DockStyle.Fill;
            lvChecks.View = View.Details;
            lvChecks.FullRowSelect = true;
            lvChecks.GridLines = true;
            lvChecks.MultiSelect = false;
            lvChecks.Columns.Add("Status", 90);
            lvChecks.Columns.Add("Category", 140);
            lvChecks.Columns.Add("Check Title", 240);
            lvChecks.Columns.Add("Summary", 550);
            lvChecks.SelectedIndexChanged += LvChecks_SelectedIndexChanged;

            rtbCheckDetails = new RichTextBox();
            rtbCheckDetails.Dock = DockStyle.Fill;
            rtbCheckDetails.ReadOnly = true;
            rtbCheckDetails.BackColor = Color.White;
            rtbCheckDetails.Font = new Font("Segoe UI", 9.5f);

            split.Panel1.Controls.Add(lvChecks);
            split.Panel2.Controls.Add(rtbCheckDetails);

            tabChecks.Controls.Add(split);
            tabChecks.Controls.Add(filterPanel);
        }

        /// <summary>
        /// Creates one filter button and wires its click: store the tag in currentFilter, reset all
        /// four buttons to the unselected look, highlight the clicked one and rebuild the list. The
        /// lambda reads the four button fields only when clicked, by which time BuildChecksTab has
        /// assigned all of them. ALL starts highlighted to match the initial value of
        /// currentFilter.
        /// </summary>
        private Button CreateFilterButton(string text, string filterTag, int left)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Tag = filterTag;
            btn.Size = new Size(100, 30);
            btn.Location = new Point(left, 4);
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = filterTag == "ALL" ? Color.FromArgb(70, 78, 184) : Color.White;
            btn.ForeColor = filterTag == "ALL" ? Color.White : Color.Black;
            btn.Cursor = Cursors.Hand;
            btn.Click += (s, e) =>
            {
                currentFilter = filterTag;
                btnFilterAll.BackColor = Color.White; btnFilterAll.ForeColor = Color.Black;
                btnFilterFail.BackColor = Color.White; btnFilterFail.ForeColor = Color.Black;
                btnFilterWarn.BackColor = Color.White; btnFilterWarn.ForeColor = Color.Black;
                btnFilterPass.BackColor = Color.White; btnFilterPass.ForeColor = Color.Black;
                btn.BackColor = Color.FromArgb(70, 78, 184);
                btn.ForeColor = Color.White;
                // Rebuilds from the stored report with the new filter; before the first run it
                // returns without touching the list.
                PopulateChecksList();
            };
            return btn;
        }

        /// <summary>
        /// Builds two stacked areas: the top holds the audit header and a profile-location grid
        /// beside a process, service and task grid, and the bottom holds the time-service header
        /// and the per-server NTP grid. All grids are read-only with no new-row line. Rows are
        /// filled by position in UpdateUiWithReport, so the column order here must match the values
        /// passed to Rows.Add there.
        /// </summary>
        private void BuildAuditTab()
        {
            tabAudit.BackColor = Color.FromArgb(245, 245, 247);
            tabAudit.Padding = new Padding(12);

            SplitContainer mainSplit = new SplitContainer();
            mainSplit.Dock = DockStyle.Fill;
            mainSplit.Orientation = Orientation.Horizontal;
            mainSplit.SplitterDistance = 320;

            // Top: Profile Sweep
            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Fill;

            Panel auditHeader = new Panel();
            auditHeader.Dock = DockStyle.Top;
            auditHeader.Height = 55;
            auditHeader.BackColor = Color.White;
            auditHeader.Padding = new Padding(10, 6, 10, 6);

            Label lblAuditTitle = new Label();
            lblAuditTitle.Text = "📁 Exhaustive Multi-Profile Agent & Scheduled Tasks Audit";
            lblAuditTitle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblAuditTitle.ForeColor = Color.FromArgb(40, 40, 40);
            lblAuditTitle.AutoSize = true;
            lblAuditTitle.Location = new Point(10, 6);

            lblAuditVerdict = new Label();
            lblAuditVerdict.Text = "Audit Verdict: Ready";
            lblAuditVerdict.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblAuditVerdict.ForeColor = Color.FromArgb(70, 78, 184);
            lblAuditVerdict.AutoSize = true;
            lblAuditVerdict.Location = new Point(12, 30);

            lblAuditStats = new Label();
            lblAuditStats.Text = "Locations Scanned: 0 | Tasks: 0 | Services: 0";
            lblAuditStats.Font = new Font("Segoe UI", 9f);
            lblAuditStats.ForeColor = Color.Gray;
            lblAuditStats.AutoSize = true;
            lblAuditStats.Location = new Point(620, 30);
            lblAuditStats.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // As in the window's header, the width comes first so the right anchor holds.
            auditHeader.Width = this.ClientSize.Width;
            auditHeader.Controls.Add(lblAuditTitle);
            auditHeader.Controls.Add(lblAuditVerdict);
            auditHeader.Controls.Add(lblAuditStats);

            SplitContainer innerSplit = new SplitContainer();
            innerSplit.Dock = DockStyle.Fill;
            innerSplit.Orientation = Orientation.Vertical;
            innerSplit.SplitterDistance = 640;

            dgvProfileLocations = new DataGridView();
            dgvProfileLocations.Dock = DockStyle.Fill;
            dgvProfileLocations.BackgroundColor = Color.White;
            dgvProfileLocations.ReadOnly = true;
            dgvProfileLocations.AllowUserToAddRows = false;
            dgvProfileLocations.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvProfileLocations.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvProfileLocations.Columns.Add("Status", "Audit Status");
            dgvProfileLocations.Columns.Add("Type", "Scope");
            dgvProfileLocations.Columns.Add("Profile", "Profile Name");
            dgvProfileLocations.Columns.Add("Path", "Scanned Directory / Registry Key");
            dgvProfileLocations.Columns.Add("Files", "Findings");
            dgvProfileLocations.Columns[0].Width = 115;
            dgvProfileLocations.Columns[1].Width = 90;
            dgvProfileLocations.Columns[2].Width = 90;

            dgvScheduledTasks = new DataGridView();
            dgvScheduledTasks.Dock = DockStyle.Fill;
            dgvScheduledTasks.BackgroundColor = Color.White;
            dgvScheduledTasks.ReadOnly = true;
            dgvScheduledTasks.AllowUserToAddRows = false;
            dgvScheduledTasks.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvScheduledTasks.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvScheduledTasks.Columns.Add("TaskName", "Task Scheduler Name");
            dgvScheduledTasks.Columns.Add("State", "State");
            dgvScheduledTasks.Columns.Add("RunAs", "Run As User");
            dgvScheduledTasks.Columns.Add("Action", "Action / Path");
            dgvScheduledTasks.Columns[0].Width = 150;
            dgvScheduledTasks.Columns[1].Width = 70;
            dgvScheduledTasks.Columns[2].Width = 100;

            innerSplit.Panel1.Controls.Add(dgvProfileLocations);
            innerSplit.Panel2.Controls.Add(dgvScheduledTasks);

            // The split is added before its header so the header docks to the top first and the
            // split fills the space below it.
            topPanel.Controls.Add(innerSplit);
            topPanel.Controls.Add(auditHeader);
            mainSplit.Panel1.Controls.Add(topPanel);

            // Bottom: NTP Tester
            Panel bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Fill;

            Panel ntpHeader = new Panel();
            ntpHeader.Dock = DockStyle.Top;
            ntpHeader.Height = 52;
            ntpHeader.BackColor = Color.White;
            ntpHeader.Padding = new Padding(10, 6, 10, 6);

            Label lblNtpTitle = new Label();
            lblNtpTitle.Text = "⏱ UDP Port 123 NTP Server Diagnostics & Time Synchronization";
            lblNtpTitle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblNtpTitle.ForeColor = Color.FromArgb(40, 40, 40);
            lblNtpTitle.AutoSize = true;
            lblNtpTitle.Location = new Point(10, 6);

            lblNtpHeader = new Label();
            lblNtpHeader.Text = "w32time Service: Ready | Source: Unknown | Configured NTP: Unknown";
            lblNtpHeader.Font = new Font("Segoe UI", 9f);
            lblNtpHeader.ForeColor = Color.FromArgb(60, 60, 60);
            lblNtpHeader.AutoSize = true;
            lblNtpHeader.Location = new Point(12, 28);

            ntpHeader.Controls.Add(lblNtpTitle);
            ntpHeader.Controls.Add(lblNtpHeader);

            dgvNtpDetails = new DataGridView();
            dgvNtpDetails.Dock = DockStyle.Fill;
            dgvNtpDetails.BackgroundColor = Color.White;
            dgvNtpDetails.ReadOnly = true;
            dgvNtpDetails.AllowUserToAddRows = false;
            dgvNtpDetails.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvNtpDetails.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvNtpDetails.Columns.Add("Server", "NTP Server Host");
            dgvNtpDetails.Columns.Add("ResolvedIp", "Resolved IP");
            dgvNtpDetails.Columns.Add("Port", "Port");
            dgvNtpDetails.Columns.Add("Status", "UDP 123 Status");
            dgvNtpDetails.Columns.Add("Latency", "Latency");
            dgvNtpDetails.Columns.Add("Stratum", "Stratum");
            dgvNtpDetails.Columns.Add("Offset", "Clock Skew");
            dgvNtpDetails.Columns.Add("ErrorDetails", "Error / Socket Return Code");
            dgvNtpDetails.Columns[0].Width = 140;
            dgvNtpDetails.Columns[1].Width = 110;
            dgvNtpDetails.Columns[2].Width = 60;
            dgvNtpDetails.Columns[3].Width = 110;
            dgvNtpDetails.Columns[4].Width = 70;
            dgvNtpDetails.Columns[5].Width = 60;
            dgvNtpDetails.Columns[6].Width = 80;

            bottomPanel.Controls.Add(dgvNtpDetails);
            // The grid is added before its header for the same docking reason.
            bottomPanel.Controls.Add(ntpHeader);
            mainSplit.Panel2.Controls.Add(bottomPanel);

            tabAudit.Controls.Add(mainSplit);
        }

        /// <summary>
        /// Builds the retest button bar over a split of the endpoint grid and a console-style pane
        /// for the selected endpoint's TLS and certificate details. Retest starts a full diagnostic
        /// run, which refreshes this grid along with every other view, and does nothing while a run
        /// is already in progress.
        /// </summary>
        private void BuildEndpointsTab()
        {
            tabEndpoints.BackColor = Color.FromArgb(245, 245, 247);
            tabEndpoints.Padding = new Padding(16);

            Panel topButtons = new Panel();
            topButtons.Dock = DockStyle.Top;
            topButtons.Height = 45;

            btnRetestEndpoints = new Button();
            btnRetestEndpoints.Text = "🔄 Retest Endpoints";
            btnRetestEndpoints.Size = new Size(160, 32);
            btnRetestEndpoints.BackColor = Color.FromArgb(70, 78, 184);
            btnRetestEndpoints.ForeColor = Color.White;
            btnRetestEndpoints.FlatStyle = FlatStyle.Flat;
            btnRetestEndpoints.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnRetestEndpoints.Cursor = Cursors.Hand;
            btnRetestEndpoints.Click += (s, e) => StartDiagnostics();

            Label lblInst = new Label();
            lblInst.Text = "Select any endpoint row to view full TLS negotiation, Cipher Suite, and complete Certificate Chain.";
            lblInst.Location = new Point(180, 8);
            lblInst.AutoSize = true;
            lblInst.ForeColor = Color.FromArgb(80, 80, 80);

            topButtons.Controls.Add(btnRetestEndpoints);
            topButtons.Controls.Add(lblInst);

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterDistance = 330;

            dgvEndpoints = new DataGridView();
            dgvEndpoints.Dock = DockStyle.Fill;
            dgvEndpoints.BackgroundColor = Color.White;
            dgvEndpoints.ReadOnly = true;
            dgvEndpoints.AllowUserToAddRows = false;
            dgvEndpoints.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvEndpoints.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvEndpoints.SelectionChanged += DgvEndpoints_SelectionChanged;
            dgvEndpoints.Columns.Add("Host", "Endpoint Host");
            dgvEndpoints.Columns.Add("Desc", "Service Role");
            dgvEndpoints.Columns.Add("Dns", "DNS (IP)");
            dgvEndpoints.Columns.Add("Tcp", "TCP 443");
            dgvEndpoints.Columns.Add("Tls", "TLS Protocol");
            dgvEndpoints.Columns.Add("Cipher", "Cipher Suite");
            dgvEndpoints.Columns.Add("Cert", "Certificate Valid");
            dgvEndpoints.Columns.Add("Mitm", "SSL Inspection (MITM)");
            dgvEndpoints.Columns.Add("Http", "HTTP Response");

            rtbEndpointCertDetails = new RichTextBox();
            rtbEndpointCertDetails.Dock = DockStyle.Fill;
            rtbEndpointCertDetails.ReadOnly = true;
            rtbEndpointCertDetails.BackColor = Color.FromArgb(24, 24, 24);
            rtbEndpointCertDetails.ForeColor = Color.LimeGreen;
            rtbEndpointCertDetails.Font = new Font("Consolas", 9f);

            split.Panel1.Controls.Add(dgvEndpoints);
            split.Panel2.Controls.Add(rtbEndpointCertDetails);

            tabEndpoints.Controls.Add(split);
            tabEndpoints.Controls.Add(topButtons);
        }

        /// <summary>
        /// Shows the inspection text for the endpoint whose grid row is selected. Rows map to
        /// report endpoints by index, and the bounds check covers selection events raised while the
        /// grid is cleared or refilled. The chain is labelled by position: the first certificate is
        /// the leaf, the last the root and any between are intermediates, so a three-certificate
        /// chain prints Leaf, Intermediate CA, Root CA.
        /// </summary>
        private void DgvEndpoints_SelectionChanged(object sender, EventArgs e)
        {
            if (dgvEndpoints.SelectedRows.Count == 0 || currentReport == null) return;
            int idx = dgvEndpoints.SelectedRows[0].Index;
            if (idx >= 0 && idx < currentReport.Endpoints.Count)
            {
                EndpointResult ep = currentReport.Endpoints[idx];
                rtbEndpointCertDetails.Clear();
                rtbEndpointCertDetails.AppendText($"=== ENDPOINT INSPECTION: {ep.Host}:{ep.Port} ({ep.Description}) ===\n");
                // All resolved addresses are joined with commas after the primary address, which
                // is printed separately.
                rtbEndpointCertDetails.AppendText($"DNS Resolved: {ep.ResolvedIp} ({ep.DnsLatencyMs}ms) | All IPs: {string.Join(", ", ep.AllResolvedIps.ToArray())}\n");
                rtbEndpointCertDetails.AppendText($"TCP Connect:  {(ep.TcpSuccess ? "SUCCESS" : "FAILED")} ({ep.LatencyMs}ms)\n");
                rtbEndpointCertDetails.AppendText($"TLS Handshake:{(ep.TlsSuccess ? "SUCCESS" : "FAILED (" + ep.TlsHandshakeError + ")")} | Protocol: {ep.TlsProtocol} | Cipher: {ep.CipherAlgorithm} ({ep.CipherStrength} bits)\n");
                rtbEndpointCertDetails.AppendText($"Cert Status:  {(ep.CertValidationPassed ? "VALID" : "FAILED")} | Policy Errors: {ep.SslPolicyErrors}\n");

                // Each optional section is printed only when it has content, so an endpoint
                // without errors or interception shows just the summary lines and its chain.
                if (ep.CertValidationErrors.Count > 0)
                {
                    rtbEndpointCertDetails.AppendText("\n--- Certificate Validation Errors ---\n");
                    foreach (string err in ep.CertValidationErrors)
                        rtbEndpointCertDetails.AppendText(" * " + err + "\n");
                }

                if (ep.SslMitmDetected)
                    rtbEndpointCertDetails.AppendText($"\n*** ALERT: MITM PROXY INSPECTION DETECTED: {ep.MitmWarning} ***\n");

                if (ep.CertificateChain.Count > 0)
                {
                    rtbEndpointCertDetails.AppendText("\n--- Certificate Chain Tiers ---\n");
                    for (int i = 0; i < ep.CertificateChain.Count; i++)
                    {
                        CertificateInfo ci = ep.CertificateChain[i];
                        // The leaf test comes first, so in a one-certificate chain, where index 0
                        // is also the last, the tier is still called the leaf.
                        string type = (i == 0) ? "Leaf (Server Cert)" : (i == ep.CertificateChain.Count - 1) ? "Root CA" : "Intermediate CA";
                        rtbEndpointCertDetails.AppendText($" Tier {i + 1} [{type}]:\n");
                        rtbEndpointCertDetails.AppendText($"   Subject:     {ci.Subject}\n");
                        rtbEndpointCertDetails.AppendText($"   Issuer:      {ci.Issuer}\n");
                        rtbEndpointCertDetails.AppendText($"   Valid:       {ci.ValidFrom} to {ci.ValidTo}\n");
                        rtbEndpointCertDetails.AppendText($"   Thumbprint:  {ci.Thumbprint}\n");
                        rtbEndpointCertDetails.AppendText($"   Signature:   {ci.SignatureAlgorithm}\n");
                        if (ci.SubjectAlternativeNames.Count > 0)
                            rtbEndpointCertDetails.AppendText($"   SANs:        {string.Join(", ", ci.SubjectAlternativeNames.ToArray())}\n");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the input row, preset buttons and a split of a text result pane above a
        /// certificate chain list. The text box starts with a default address, so pressing the test
        /// button straight away tests that host.
        /// </summary>
        private void BuildCustomUrlTab()
        {
            tabCustomUrl.BackColor = Color.FromArgb(245, 245, 247);
            tabCustomUrl.Padding = new Padding(16);

            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 110;
            topPanel.BackColor = Color.White;
            topPanel.BorderStyle = BorderStyle.FixedSingle;
            topPanel.Padding = new Padding(12);

            Label lblInput = new Label();
            lblInput.Text = "Enter Custom Service URL or Host:Port to Test TLS Handshake, DNS & Certificates:";
            lblInput.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblInput.AutoSize = true;
            lblInput.Location = new Point(12, 10);

            txtCustomUrl = new TextBox();
            txtCustomUrl.Text = "https://agent.rooms.microsoft.com";
            txtCustomUrl.Font = new Font("Segoe UI", 10f);
            txtCustomUrl.Size = new Size(550, 28);
            txtCustomUrl.Location = new Point(14, 34);

            btnTestCustomUrl = new Button();
            btnTestCustomUrl.Text = "🚀 Test URL & TLS";
            btnTestCustomUrl.Size = new Size(160, 30);
            btnTestCustomUrl.Location = new Point(575, 33);
            btnTestCustomUrl.BackColor = Color.FromArgb(70, 78, 184);
            btnTestCustomUrl.ForeColor = Color.White;
            btnTestCustomUrl.FlatStyle = FlatStyle.Flat;
            btnTestCustomUrl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnTestCustomUrl.Cursor = Cursors.Hand;
            btnTestCustomUrl.Click += BtnTestCustomUrl_Click;

            FlowLayoutPanel presetsPanel = new FlowLayoutPanel();
            presetsPanel.Location = new Point(14, 70);
            presetsPanel.Size = new Size(950, 32);

            Label lblPresets = new Label();
            lblPresets.Text = "Presets:";
            lblPresets.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblPresets.Padding = new Padding(0, 4, 4, 0);
            lblPresets.AutoSize = true;

            presetsPanel.Controls.Add(lblPresets);
            // Each preset fills the text box and runs the same test as the main button; the last
            // three are labelled as expired, self-signed and wrong-host certificate tests, for
            // seeing how each kind of failure is reported.
            presetsPanel.Controls.Add(CreatePresetBtn("MTR Pro Agent", "https://agent.rooms.microsoft.com"));
            presetsPanel.Controls.Add(CreatePresetBtn("Pro Portal", "https://portal.rooms.microsoft.com"));
            presetsPanel.Controls.Add(CreatePresetBtn("Azure DPS", "https://global.azure-devices-provisioning.net"));
            presetsPanel.Controls.Add(CreatePresetBtn("DoD Portal", "https://devices.dod.teams.microsoft.us"));
            presetsPanel.Controls.Add(CreatePresetBtn("Expired Cert Test", "https://expired.badssl.com"));
            presetsPanel.Controls.Add(CreatePresetBtn("Self-Signed Test", "https://self-signed.badssl.com"));
            presetsPanel.Controls.Add(CreatePresetBtn("Wrong Host Test", "https://wrong.host.badssl.com"));

            topPanel.Controls.Add(lblInput);
            topPanel.Controls.Add(txtCustomUrl);
            topPanel.Controls.Add(btnTestCustomUrl);
            topPanel.Controls.Add(presetsPanel);

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterDistance = 240;

            rtbCustomUrlOutput = new RichTextBox();
            rtbCustomUrlOutput.Dock = DockStyle.Fill;
            rtbCustomUrlOutput.ReadOnly = true;
            rtbCustomUrlOutput.BackColor = Color.FromArgb(20, 20, 20);
            rtbCustomUrlOutput.ForeColor = Color.LimeGreen;
            rtbCustomUrlOutput.Font = new Font("Consolas", 9.5f);

            lvCertChain = new ListView();
            lvCertChain.Dock = DockStyle.Fill;
            lvCertChain.View = View.Details;
            lvCertChain.FullRowSelect = true;
            lvCertChain.GridLines = true;
            lvCertChain.Columns.Add("Chain Level", 120);
            lvCertChain.Columns.Add("Subject", 320);
            lvCertChain.Columns.Add("Issuer", 320);
            lvCertChain.Columns.Add("Valid To", 160);
            lvCertChain.Columns.Add("Signature Alg", 120);

            split.Panel1.Controls.Add(rtbCustomUrlOutput);
            split.Panel2.Controls.Add(lvCertChain);

            tabCustomUrl.Controls.Add(split);
            tabCustomUrl.Controls.Add(topPanel);
        }

        /// <summary>
        /// Returns a small flat button that copies targetUrl into the text box and calls the test
        /// handler directly, so presets share its blank-input check, busy state and output.
        /// </summary>
        private Button CreatePresetBtn(string label, string targetUrl)
        {
            Button b = new Button();
            b.Text = label;
            b.Size = new Size(110, 24);
            b.Margin = new Padding(2);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Color.FromArgb(240, 240, 240);
            b.Font = new Font("Segoe UI", 8f);
            b.Cursor = Cursors.Hand;
            b.Click += (s, e) =>
            {
                // Like the Test button, a preset waits until the running test has finished.
                if (!btnTestCustomUrl.Enabled) return;
                txtCustomUrl.Text = targetUrl;
                BtnTestCustomUrl_Click(s, e);
            };
            return b;
        }

        /// <summary>
        /// Tests one URL on a new background worker so the window stays responsive. The button is
        /// disabled for the duration and re-enabled in the completion handler, which is what the
        /// preset buttons check, so only one custom test runs at a time. Completion runs on the UI
        /// thread: an exception thrown by the engine arrives as args.Error and is printed,
        /// otherwise the result is cast to EndpointResult and rendered.
        /// </summary>
        private void BtnTestCustomUrl_Click(object sender, EventArgs e)
        {
            string url = txtCustomUrl.Text.Trim();
            // Blank or whitespace-only input is ignored, with no message and no change to the
            // previous output.
            if (string.IsNullOrEmpty(url)) return;

            btnTestCustomUrl.Enabled = false;
            btnTestCustomUrl.Text = "Testing...";
            rtbCustomUrlOutput.Clear();
            lvCertChain.Items.Clear();
            rtbCustomUrlOutput.AppendText($"Testing endpoint: {url} ...\n");

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, args) =>
            {
                // Runs on the worker thread and touches no controls; the trimmed url was read from
                // the text box before the worker started.
                args.Result = engine.TestCustomUrl(url, "Custom");
            };
            worker.RunWorkerCompleted += (s, args) =>
            {
                btnTestCustomUrl.Enabled = true;
                btnTestCustomUrl.Text = "🚀 Test URL & TLS";

                // When DoWork threw, reading args.Result would throw again, so the error path
                // prints the message and returns first.
                if (args.Error != null)
                {
                    rtbCustomUrlOutput.AppendText($"ERROR: {args.Error.Message}\n");
                    return;
                }

                EndpointResult ep = (EndpointResult)args.Result;
                DisplayCustomUrlResult(ep);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Renders a test result as numbered stages: DNS, TCP, TLS, certificate validation and,
        /// only when the HTTP request succeeded, the HTTP response. Each stage prints its extra
        /// lines only in the relevant case, such as the full address list only when more than one
        /// address resolved. It clears the pane first, replacing the Testing line printed when the
        /// test began, then rebuilds the chain list from the same result.
        /// </summary>
        private void DisplayCustomUrlResult(EndpointResult ep)
        {
            rtbCustomUrlOutput.Clear();
            rtbCustomUrlOutput.AppendText("================================================================================\n");
            rtbCustomUrlOutput.AppendText($" CUSTOM ENDPOINT INSPECTION: {ep.Host}:{ep.Port}\n");
            rtbCustomUrlOutput.AppendText("================================================================================\n\n");

            rtbCustomUrlOutput.AppendText($"[1] DNS Resolution: {(ep.DnsSuccess ? "SUCCESS" : "FAILED")} ({ep.DnsLatencyMs}ms)\n");
            if (ep.DnsSuccess)
            {
                rtbCustomUrlOutput.AppendText($"    Primary IP:  {ep.ResolvedIp}\n");
                if (ep.AllResolvedIps.Count > 1)
                    rtbCustomUrlOutput.AppendText($"    All IPs:     {string.Join(", ", ep.AllResolvedIps.ToArray())}\n");
            }
            else
            {
                rtbCustomUrlOutput.AppendText($"    Error:       {ep.ErrorMessage}\n");
            }

            rtbCustomUrlOutput.AppendText($"\n[2] TCP Handshake:  {(ep.TcpSuccess ? "PORT OPEN / CONNECTED" : "PORT CLOSED / BLOCKED")} ({ep.LatencyMs}ms)\n");

            rtbCustomUrlOutput.AppendText($"\n[3] TLS Handshake:  {(ep.TlsSuccess ? "NEGOTIATED SUCCESS" : "FAILED")}\n");
            if (ep.TlsSuccess)
            {
                rtbCustomUrlOutput.AppendText($"    TLS Protocol:       {ep.TlsProtocol}\n");
                rtbCustomUrlOutput.AppendText($"    Cipher Algorithm:   {ep.CipherAlgorithm} ({ep.CipherStrength} bits)\n");
                rtbCustomUrlOutput.AppendText($"    Hash Algorithm:     {ep.HashAlgorithm}\n");
                rtbCustomUrlOutput.AppendText($"    Key Exchange:       {ep.KeyExchangeAlgorithm}\n");
            }
            else if (ep.TlsHandshakeFailed)
            {
                // The handshake error is printed only when the handshake is flagged as failed;
                // when TlsSuccess and TlsHandshakeFailed are both false, only the FAILED heading
                // appears.
                rtbCustomUrlOutput.AppendText($"    Handshake Error:    {ep.TlsHandshakeError}\n");
            }

            rtbCustomUrlOutput.AppendText($"\n[4] Certificate Validation: {(ep.CertValidationPassed ? "PASSED (TRUSTED)" : "FAILED (REJECTED)")}\n");
            rtbCustomUrlOutput.AppendText($"    Policy Errors:      {ep.SslPolicyErrors}\n");
            // Chain status text is printed only when the result carries any, so a trusted chain
            // adds no line here.
            if (!string.IsNullOrEmpty(ep.ChainStatusDetails))
                rtbCustomUrlOutput.AppendText($"    Chain Errors:       {ep.ChainStatusDetails}\n");

            if (ep.CertValidationErrors.Count > 0)
            {
                rtbCustomUrlOutput.AppendText("    Specific Issues:\n");
                foreach (string err in ep.CertValidationErrors)
                    rtbCustomUrlOutput.AppendText("      * " + err + "\n");
            }

            if (ep.SslMitmDetected)
                rtbCustomUrlOutput.AppendText($"\n    *** WARNING: SSL BREAK-AND-INSPECT (MITM) DETECTED: {ep.MitmWarning} ***\n");

            if (ep.HttpSuccess)
            {
                rtbCustomUrlOutput.AppendText($"\n[5] HTTP Response: HTTP {ep.HttpStatusCode} ({ep.HttpStatusDescription}) in {ep.HttpLatencyMs}ms\n");
            }

            // The chain list uses the same position rule as the endpoint pane but numbers each
            // tier: a two-certificate chain gives 1. Leaf (Server) and 2. Root CA.
            lvCertChain.Items.Clear();
            for (int i = 0; i < ep.CertificateChain.Count; i++)
            {
                CertificateInfo ci = ep.CertificateChain[i];
                string tierName = (i == 0) ? "1. Leaf (Server)" : (i == ep.CertificateChain.Count - 1) ? $"{i + 1}. Root CA" : $"{i + 1}. Intermediate";
                ListViewItem lvi = new ListViewItem(tierName);
                lvi.SubItems.Add(ci.Subject);
                lvi.SubItems.Add(ci.Issuer);
                lvi.SubItems.Add(ci.ValidTo);
                lvi.SubItems.Add(ci.SignatureAlgorithm);
                lvCertChain.Items.Add(lvi);
            }
        }

        /// <summary>
        /// Builds a filter box with a search button and a button that opens the agent's log folder,
        /// above a dark log pane. The filter does not apply while typing; it takes effect when
        /// Search is clicked or when a new report is displayed.
        /// </summary>
        private void BuildLogsTab()
        {
            tabLogs.BackColor = Color.FromArgb(245, 245, 247);
            tabLogs.Padding = new Padding(16);

            Panel topBar = new Panel();
            topBar.Dock = DockStyle.Top;
            topBar.Height = 45;

            Label lblSearch = new Label();
            lblSearch.Text = "Filter:";
            lblSearch.Location = new Point(4, 10);
            lblSearch.AutoSize = true;

            txtLogSearch = new TextBox();
            txtLogSearch.Location = new Point(50, 8);
            txtLogSearch.Size = new Size(250, 26);

            btnLogFilter = new Button();
            btnLogFilter.Text = "Search";
            btnLogFilter.Location = new Point(310, 6);
            btnLogFilter.Size = new Size(80, 28);
            btnLogFilter.Click += (s, e) => FilterLogs();

            btnOpenLogDir = new Button();
            btnOpenLogDir.Text = "📂 Open Logs Folder";
            btnOpenLogDir.Location = new Point(400, 6);
            btnOpenLogDir.Size = new Size(160, 28);
            btnOpenLogDir.Click += BtnOpenLogDir_Click;

            topBar.Controls.Add(lblSearch);
            topBar.Controls.Add(txtLogSearch);
            topBar.Controls.Add(btnLogFilter);
            topBar.Controls.Add(btnOpenLogDir);

            rtbLogs = new RichTextBox();
            rtbLogs.Dock = DockStyle.Fill;
            rtbLogs.ReadOnly = true;
            rtbLogs.BackColor = Color.FromArgb(30, 30, 30);
            rtbLogs.ForeColor = Color.FromArgb(220, 220, 220);
            rtbLogs.Font = new Font("Consolas", 9.5f);

            tabLogs.Controls.Add(rtbLogs);
            tabLogs.Controls.Add(topBar);
        }

        /// <summary>
        /// Builds one card per repair action, each calling ExecuteRepairAction with a display name
        /// and a static RepairEngine method, above the console where the results are appended. The
        /// action strip is a 160-pixel-high flow panel that scrolls when the cards do not fit.
        /// </summary>
        private void BuildRemediationTab()
        {
            tabRemediation.BackColor = Color.FromArgb(245, 245, 247);
            tabRemediation.Padding = new Padding(16);

            FlowLayoutPanel actionPanel = new FlowLayoutPanel();
            actionPanel.Dock = DockStyle.Top;
            actionPanel.Height = 160;
            actionPanel.AutoScroll = true;

            actionPanel.Controls.Add(CreateActionButton("🚀 Restart Agent & Tasks",
                "Restarts ServicePortalAgent and launches updater tasks.", (s, e) =>
                ExecuteRepairAction("Restart Agent & Tasks", RepairEngine.RestartAgentService)));

            actionPanel.Controls.Add(CreateActionButton("⏰ Resync System Clock",
                "Forces time resync using w32tm /resync /force.", (s, e) =>
                ExecuteRepairAction("Resync System Clock", RepairEngine.ResyncSystemClock)));

            actionPanel.Controls.Add(CreateActionButton("🌐 Flush DNS Cache",
                "Flushes DNS resolver cache and NetBIOS names.", (s, e) =>
                ExecuteRepairAction("Flush DNS Cache", RepairEngine.FlushDnsCache)));

            actionPanel.Controls.Add(CreateActionButton("🔄 Reset WinHTTP Proxy",
                "Clears any WinHTTP proxy and restores Direct access.", (s, e) =>
                ExecuteRepairAction("Reset WinHTTP Proxy", RepairEngine.ResetWinHttpProxy)));

            // The name passed here is what the console prints, and it is shorter than the button
            // title.
            actionPanel.Controls.Add(CreateActionButton("📥 Import IE to WinHTTP",
                "Copies machine IE proxy settings to system WinHTTP.", (s, e) =>
                ExecuteRepairAction("Import IE Proxy", RepairEngine.ImportIeProxyToWinHttp)));

            Label lblLog = new Label();
            lblLog.Text = "Action Execution Console Output:";
            lblLog.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblLog.Dock = DockStyle.Top;
            lblLog.Height = 30;

            rtbRemediationConsole = new RichTextBox();
            rtbRemediationConsole.Dock = DockStyle.Fill;
            rtbRemediationConsole.ReadOnly = true;
            rtbRemediationConsole.BackColor = Color.FromArgb(24, 24, 24);
            rtbRemediationConsole.ForeColor = Color.LimeGreen;
            rtbRemediationConsole.Font = new Font("Consolas", 9.5f);

            // The console is added before the label and action strip so both top-docked controls
            // claim their places first, action strip uppermost.
            tabRemediation.Controls.Add(rtbRemediationConsole);
            tabRemediation.Controls.Add(lblLog);
            tabRemediation.Controls.Add(actionPanel);
        }

        /// <summary>
        /// Returns a fixed-size card with the button docked at the top and the description filling
        /// the rest; the description is added first so the top-docked button claims its edge before
        /// the label fills.
        /// </summary>
        private Panel CreateActionButton(string title, string description, EventHandler onClick)
        {
            Panel p = new Panel();
            p.Size = new Size(200, 140);
            p.Margin = new Padding(8);
            p.BackColor = Color.White;
            p.BorderStyle = BorderStyle.FixedSingle;
            p.Padding = new Padding(10);

            Button b = new Button();
            b.Text = title;
            b.Dock = DockStyle.Top;
            b.Height = 38;
            b.BackColor = Color.FromArgb(70, 78, 184);
            b.ForeColor = Color.White;
            b.FlatStyle = FlatStyle.Flat;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.Click += onClick;

            Label lbl = new Label();
            lbl.Text = description;
            lbl.Dock = DockStyle.Fill;
            lbl.Font = new Font("Segoe UI", 8.5f);
            lbl.ForeColor = Color.FromArgb(90, 90, 90);
            lbl.Padding = new Padding(0, 8, 0, 0);

            p.Controls.Add(lbl);
            p.Controls.Add(b);
            return p;
        }

        /// <summary>
        /// Builds the manual enrollment helper: a key box whose every change regenerates the
        /// install command, a read-only command box, a copy button and a button opening the portal.
        /// The final call fills the command box with the placeholder form before the user types
        /// anything.
        /// </summary>
        private void BuildEnrollmentTab()
        {
            tabEnrollment.BackColor = Color.FromArgb(245, 245, 247);
            tabEnrollment.Padding = new Padding(24);

            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = Color.White;
            panel.BorderStyle = BorderStyle.FixedSingle;
            panel.Padding = new Padding(24);
            panel.AutoScroll = true;

            Label lblTitle = new Label();
            lblTitle.Text = "Teams Rooms Pro Portal Manual Enrollment Helper";
            lblTitle.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(20, 20);

            Label lblIntro = new Label();
            lblIntro.Text = "If your room does not automatically register in the portal (https://portal.rooms.microsoft.com),\n" +
                            "you can download the agent installer and enroll using your tenant enrollment key.";
            lblIntro.Font = new Font("Segoe UI", 9.5f);
            lblIntro.ForeColor = Color.FromArgb(80, 80, 80);
            lblIntro.Location = new Point(22, 55);
            lblIntro.AutoSize = true;

            Label lblKey = new Label();
            lblKey.Text = "Paste Your Tenant Enrollment Key (from Pro Management Portal -> Settings -> General):";
            lblKey.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblKey.Location = new Point(22, 110);
            lblKey.AutoSize = true;

            txtEnrollmentKey = new TextBox();
            txtEnrollmentKey.Location = new Point(22, 135);
            txtEnrollmentKey.Size = new Size(600, 26);
            txtEnrollmentKey.TextChanged += TxtEnrollmentKey_TextChanged;

            Label lblCmd = new Label();
            lblCmd.Text = "Generated MSI Execution Command Line (Run as Administrator):";
            lblCmd.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblCmd.Location = new Point(22, 180);
            lblCmd.AutoSize = true;

            txtGeneratedCmd = new TextBox();
            txtGeneratedCmd.Location = new Point(22, 205);
            txtGeneratedCmd.Size = new Size(600, 26);
            txtGeneratedCmd.ReadOnly = true;

            btnCopyCmd = new Button();
            btnCopyCmd.Text = "📋 Copy Command";
            btnCopyCmd.Location = new Point(630, 203);
            btnCopyCmd.Size = new Size(130, 30);
            btnCopyCmd.BackColor = Color.FromArgb(70, 78, 184);
            btnCopyCmd.ForeColor = Color.White;
            btnCopyCmd.FlatStyle = FlatStyle.Flat;
            btnCopyCmd.Click += (s, e) =>
            {
                // UpdateEnrollmentCommand always leaves text in the box, and this check keeps
                // Clipboard.SetText, which rejects empty text, from ever receiving an empty
                // string.
                if (!string.IsNullOrEmpty(txtGeneratedCmd.Text))
                {
                    Clipboard.SetText(txtGeneratedCmd.Text);
                    MessageBox.Show("Command copied to clipboard!", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Button btnPortal = new Button();
            btnPortal.Text = "🌐 Open Teams Rooms Pro Portal";
            btnPortal.Location = new Point(22, 260);
            btnPortal.Size = new Size(240, 34);
            btnPortal.BackColor = Color.FromArgb(16, 124, 65);
            btnPortal.ForeColor = Color.White;
            btnPortal.FlatStyle = FlatStyle.Flat;
            btnPortal.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnPortal.Click += (s, e) => Process.Start("https://portal.rooms.microsoft.com");

            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblIntro);
            panel.Controls.Add(lblKey);
            panel.Controls.Add(txtEnrollmentKey);
            panel.Controls.Add(lblCmd);
            panel.Controls.Add(txtGeneratedCmd);
            panel.Controls.Add(btnCopyCmd);
            panel.Controls.Add(btnPortal);

            tabEnrollment.Controls.Add(panel);
            UpdateEnrollmentCommand();
        }

        private void TxtEnrollmentKey_TextChanged(object sender, EventArgs e)
        {
            UpdateEnrollmentCommand();
        }

        /// <summary>
        /// Rebuilds the install command from the trimmed key, using a visible placeholder when the
        /// box is blank, so the command box always shows a complete line. For example, a key typed
        /// with surrounding spaces appears inside the quotes without them.
        /// </summary>
        private void UpdateEnrollmentCommand()
        {
            string key = txtEnrollmentKey.Text.Trim();
            if (string.IsNullOrEmpty(key)) key = "<YOUR_ENROLLMENT_KEY>";
            txtGeneratedCmd.Text = $"msiexec.exe /i ManagedRoomsAgent.msi ENROLLMENTKEY=\"{key}\" /qn /l*v \"C:\\mtr\\AgentInstall.log\"";
        }

        /// <summary>
        /// Starts a full run unless one is already in progress, so the header button, the retest
        /// button and the Shown event never start a second run while one is going. Only the header
        /// button is disabled; the retest button relies on the IsBusy check.
        /// </summary>
        private void StartDiagnostics()
        {
            if (diagWorker.IsBusy) return;
            btnRunDiagnostics.Enabled = false;
            // The bar is reset and shown before the worker starts; the completion handler hides it
            // again whether or not the run succeeded.
            progressBar.Value = 0;
            progressBar.Visible = true;
            lblStatus.Text = "Starting diagnostics (" + engine.SelectedCloudEnvironment + ")...";
            diagWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread; the report becomes e.Result, and an exception thrown by the
        /// engine reaches the completion handler as e.Error instead of ending the process.
        /// </summary>
        private void DiagWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = engine.RunAllDiagnostics();
        }

        /// <summary>
        /// Called off the UI thread, the handler re-invokes itself through Invoke, which blocks the
        /// caller until the UI thread has applied the update, so progress steps appear in order.
        /// The percentage is clamped to 0 to 100 because the bar keeps its default range and
        /// setting Value outside it throws; for example 105 shows as 100 and -3 as 0.
        /// </summary>
        private void Engine_OnProgress(string currentCheck, int percent)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int>(Engine_OnProgress), new object[] { currentCheck, percent });
                return;
            }
            lblStatus.Text = currentCheck;
            progressBar.Value = Math.Min(100, Math.Max(0, percent));
        }

        /// <summary>
        /// Runs on the UI thread after each full run. The button, bar and completion time are reset
        /// before the error check, so they recover even when the run failed. On error a message box
        /// is shown and currentReport is left unchanged, so the views keep the previous report.
        /// </summary>
        private void DiagWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            btnRunDiagnostics.Enabled = true;
            progressBar.Visible = false;
            lblStatus.Text = "Completed at " + DateTime.Now.ToString("HH:mm:ss");

            if (e.Error != null)
            {
                MessageBox.Show("Diagnostics failed with error: " + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The new report replaces the old one before any view is rebuilt, so every view and
            // later handler sees the same report.
            currentReport = (DiagnosticReport)e.Result;
            UpdateUiWithReport();
        }

        /// <summary>
        /// Rebuilds every report view in one pass: cards, score, findings, checks list, endpoint
        /// grid, audit grids, time grids and logs. Each grid is cleared before refilling, so
        /// repeating the call with the same report gives the same display. The audit and time
        /// sections are skipped when their part of the report is null, leaving whatever an earlier
        /// report put there.
        /// </summary>
        private void UpdateUiWithReport()
        {
            if (currentReport == null) return;

            // KPI Cards
            if (currentReport.FailCount > 0)
            {
                // The overall card shows the worst status present: any failure gives BLOCKERS,
                // otherwise any warning gives WARNINGS, otherwise HEALTHY; three warnings and one
                // failure still read BLOCKERS.
                lblCardOverallVal.Text = "BLOCKERS";
                lblCardOverallVal.ForeColor = Color.FromArgb(196, 43, 28);
            }
            else if (currentReport.WarningCount > 0)
            {
                lblCardOverallVal.Text = "WARNINGS";
                lblCardOverallVal.ForeColor = Color.FromArgb(216, 59, 1);
            }
            else
            {
                lblCardOverallVal.Text = "HEALTHY";
                lblCardOverallVal.ForeColor = Color.FromArgb(16, 124, 65);
            }

            // Only the exact text Not Installed counts as missing, so any other value, even an
            // empty string, shows Installed.
            lblCardAgentVal.Text = currentReport.SystemInfo.MtrAgentVersion != "Not Installed" ? "Installed" : "Missing";
            lblCardAgentVal.ForeColor = currentReport.SystemInfo.MtrAgentVersion != "Not Installed" ? Color.FromArgb(16, 124, 65) : Color.FromArgb(196, 43, 28);

            lblCardNetworkVal.Text = currentReport.NetworkInfo.NcsiInternetReachable ? "Connected" : "No Internet";
            lblCardNetworkVal.ForeColor = currentReport.NetworkInfo.NcsiInternetReachable ? Color.FromArgb(16, 124, 65) : Color.FromArgb(196, 43, 28);

            // Two separate tallies: required endpoints whose TCP connect failed, and any endpoint
            // whose TLS handshake failed. The card shows their sum, so one endpoint can count in
            // both; for instance two blocked required hosts plus a handshake failure on a third
            // host shows 3 Errors. Optional endpoints with a failed TCP connect are not counted.
            int reqBlocked = 0;
            int tlsFailed = 0;
            foreach (EndpointResult ep in currentReport.Endpoints)
            {
                if (ep.IsRequired && !ep.TcpSuccess) reqBlocked++;
                if (ep.TlsHandshakeFailed) tlsFailed++;
            }
            lblCardEndpointsVal.Text = (reqBlocked == 0 && tlsFailed == 0) ? "Reachable" : (reqBlocked + tlsFailed) + " Errors";
            lblCardEndpointsVal.ForeColor = (reqBlocked == 0 && tlsFailed == 0) ? Color.FromArgb(16, 124, 65) : Color.FromArgb(196, 43, 28);

            lblCardTpmVal.Text = currentReport.SystemInfo.TpmReady ? "Ready (2.0)" : "Attention";
            lblCardTpmVal.ForeColor = currentReport.SystemInfo.TpmReady ? Color.FromArgb(16, 124, 65) : Color.FromArgb(196, 43, 28);

            // The ratio divides the report's PassCount by the number of checks in the list, for
            // example 18 / 22 Passed when four checks did not pass, followed by the three counts
            // and the cloud name.
            lblScore.Text = $"Diagnostic Score: {currentReport.PassCount} / {currentReport.Checks.Count} Passed (Passed: {currentReport.PassCount}, Warnings: {currentReport.WarningCount}, Failures: {currentReport.FailCount}) - Cloud: {currentReport.CloudEnvironment}";

            // The summary lists only failures and warnings, in report order, each followed by its
            // remediation when present; passing checks add nothing. When the report counts no
            // failures and no warnings, a single success line is written instead.
            rtbIssuesSummary.Clear();
            AppendColoredText(rtbIssuesSummary, "DIAGNOSTIC SUMMARY & ACTION ITEMS:\n\n", Color.Black, true);
            foreach (CheckResult c in currentReport.Checks)
            {
                if (c.Status == CheckStatus.Fail)
                {
                    AppendColoredText(rtbIssuesSummary, "[CRITICAL BLOCKER] " + c.Title + ": ", Color.Red, true);
                    AppendColoredText(rtbIssuesSummary, c.Summary + "\n", Color.Black, false);
                    if (!string.IsNullOrEmpty(c.Remediation))
                        AppendColoredText(rtbIssuesSummary, "  → ACTION: " + c.Remediation + "\n\n", Color.FromArgb(160, 50, 0), false);
                }
                else if (c.Status == CheckStatus.Warning)
                {
                    AppendColoredText(rtbIssuesSummary, "[WARNING] " + c.Title + ": ", Color.DarkOrange, true);
                    AppendColoredText(rtbIssuesSummary, c.Summary + "\n", Color.Black, false);
                    if (!string.IsNullOrEmpty(c.Remediation))
                        AppendColoredText(rtbIssuesSummary, "  → ACTION: " + c.Remediation + "\n\n", Color.FromArgb(160, 50, 0), false);
                }
            }
            if (currentReport.FailCount == 0 && currentReport.WarningCount == 0)
            {
                AppendColoredText(rtbIssuesSummary, "All checks passed! This device meets all network, TLS, and agent prerequisites for Teams Rooms Pro Management portal registration.\n", Color.FromArgb(16, 124, 65), true);
            }

            // Rebuilt with whichever filter button is selected, so a new report keeps the user's
            // current filter.
            PopulateChecksList();

            // Endpoints
            dgvEndpoints.Rows.Clear();
            // Builds one display string per column. TLS shows HANDSHAKE FAILED ahead of the
            // protocol, and the certificate column names interception only when validation did not
            // pass. A row is tinted when interception was detected, the handshake failed, or a
            // required host was unreachable over TCP.
            foreach (EndpointResult ep in currentReport.Endpoints)
            {
                string tcpStatus = ep.TcpSuccess ? $"OK ({ep.LatencyMs}ms)" : "BLOCKED";
                string tlsStatus = ep.TlsHandshakeFailed ? "HANDSHAKE FAILED" : ep.TlsSuccess ? ep.TlsProtocol : "N/A";
                string cipherStatus = ep.TlsSuccess ? $"{ep.CipherAlgorithm} ({ep.CipherStrength}b)" : "N/A";
                string certStatus = ep.CertValidationPassed ? "Valid" : ep.SslMitmDetected ? "MITM INTERCEPTION" : "Validation Failed";
                string mitmStatus = ep.SslMitmDetected ? "WARNING: " + ep.MitmWarning : "None (Clean)";
                string httpStatus = ep.HttpSuccess ? $"HTTP {ep.HttpStatusCode} ({ep.HttpLatencyMs}ms)" : "No Resp";

                int rIdx = dgvEndpoints.Rows.Add(ep.Host, ep.Description, ep.ResolvedIp, tcpStatus, tlsStatus, cipherStatus, certStatus, mitmStatus, httpStatus);
                if (ep.SslMitmDetected || ep.TlsHandshakeFailed || (!ep.TcpSuccess && ep.IsRequired))
                    dgvEndpoints.Rows[rIdx].DefaultCellStyle.BackColor = Color.FromArgb(254, 235, 235);
            }

            // Audit Tab
            if (currentReport.AgentAudit != null)
            {
                // The verdict colour follows the first matching flag: operating is green,
                // installed but not operating is amber, completely absent is red, and any other
                // combination is also amber.
                lblAuditVerdict.Text = "Audit Verdict: " + currentReport.AgentAudit.SummaryMessage;
                if (currentReport.AgentAudit.IsOperating) lblAuditVerdict.ForeColor = Color.FromArgb(16, 124, 65);
                else if (currentReport.AgentAudit.IsInstalled) lblAuditVerdict.ForeColor = Color.FromArgb(196, 110, 0);
                else if (currentReport.AgentAudit.IsCompletelyAbsent) lblAuditVerdict.ForeColor = Color.FromArgb(196, 43, 28);
                else lblAuditVerdict.ForeColor = Color.FromArgb(196, 110, 0);

                // Replaces the placeholder text set in BuildAuditTab with counts of processes,
                // tasks, services and scanned locations, plus the MSI state with its version when
                // installed.
                lblAuditStats.Text = $"Processes: {currentReport.AgentAudit.RunningProcessesFound.Count} | Tasks: {currentReport.AgentAudit.ScheduledTasksFound.Count} | Services: {currentReport.AgentAudit.ServicesFound.Count} | MSI: {(currentReport.AgentAudit.MsiInstalled ? "Installed (v" + currentReport.AgentAudit.MsiVersion + ")" : "Not Registered")} | Scanned: {currentReport.AgentAudit.ProfileLocationsChecked.Count} locations";

                dgvProfileLocations.Rows.Clear();
                foreach (ProfileScanResult loc in currentReport.AgentAudit.ProfileLocationsChecked)
                {
                    // An existing location shows INSTALLED followed by the found version in
                    // brackets, or EXISTS when no version was found; a missing location shows
                    // Clean. The findings column gives the detected file count, for example 3
                    // files found, with the agent version appended when one was found.
                    string statusText = loc.Exists ? (!string.IsNullOrEmpty(loc.VersionFound) ? "INSTALLED (v" + loc.VersionFound + ")" : "EXISTS") : "Clean";
                    string filesText = loc.Exists ? $"{loc.DetectedFiles.Count} files found{(!string.IsNullOrEmpty(loc.VersionFound) ? " [Agent v" + loc.VersionFound + "]" : "")}" : "None (Clean)";
                    int idx = dgvProfileLocations.Rows.Add(statusText, loc.LocationType, loc.ProfileName, loc.PathChecked, filesText);
                    if (loc.Exists)
                    {
                        // An existing location is drawn green when the agent is operating or a
                        // version was found there, and amber when it exists without either;
                        // missing locations are only greyed.
                        if (currentReport.AgentAudit.IsOperating || !string.IsNullOrEmpty(loc.VersionFound))
                        {
                            dgvProfileLocations.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(235, 247, 238);
                            dgvProfileLocations.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(16, 124, 65);
                        }
                        else
                        {
                            dgvProfileLocations.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 230);
                            dgvProfileLocations.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(141, 91, 0);
                        }
                    }
                    else
                    {
                        dgvProfileLocations.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(100, 100, 100);
                    }
                }

                // Processes, services and tasks share one grid, in that order, with process and
                // service rows prefixed so they stand apart from task names. Process rows always
                // use fixed text for state, user and action.
                dgvScheduledTasks.Rows.Clear();
                foreach (string proc in currentReport.AgentAudit.RunningProcessesFound)
                {
                    int idx = dgvScheduledTasks.Rows.Add("[Process] " + proc, "Running (Active)", "SYSTEM / LocalService", "Active in Memory");
                    dgvScheduledTasks.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(235, 247, 238);
                    dgvScheduledTasks.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(16, 124, 65);
                }

                foreach (string svc in currentReport.AgentAudit.ServicesFound)
                {
                    // A service counts as running when its text contains Running in any case; the
                    // whole text goes into the name column unparsed.
                    bool isRunning = svc.IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0;

                    int idx = dgvScheduledTasks.Rows.Add("[Service] " + svc, isRunning ? "Running" : "Stopped", "ServiceController", "Windows Service");
                    if (isRunning)
                    {
                        dgvScheduledTasks.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(235, 247, 238);
                        dgvScheduledTasks.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(16, 124, 65);
                    }
                }

                foreach (TaskScanResult task in currentReport.AgentAudit.ScheduledTasksFound)
                {
                    int idx = dgvScheduledTasks.Rows.Add(task.TaskName, task.State, task.RunAsUser, task.ActionPath);
                    // Task rows only get a green text colour, never a tinted background, and only
                    // when the state contains Running or Ready, ignoring case.
                    if (task.State.IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0 || task.State.IndexOf("Ready", StringComparison.OrdinalIgnoreCase) >= 0)
                        dgvScheduledTasks.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(16, 124, 65);
                }
            }

            // NTP Tester
            if (currentReport.NtpInfo != null)
            {
                // The header combines the service status, sources, last sync time and
                // HttpCloudTimeOffsetSeconds formatted to two decimals, so 0.4567 shows as 0.46s.
                lblNtpHeader.Text = $"w32time Service: {currentReport.NtpInfo.WindowsTimeServiceStatus} | Active Source: {currentReport.NtpInfo.ActiveTimeSource} | Configured: {currentReport.NtpInfo.ConfiguredNtpServers} | Last Sync: {currentReport.NtpInfo.LastSuccessfulSyncTime} | HTTP Skew: {currentReport.NtpInfo.HttpCloudTimeOffsetSeconds:F2}s";
                dgvNtpDetails.Rows.Clear();
                foreach (NtpServerResult srv in currentReport.NtpInfo.ServerResults)
                {
                    // A failed server shows its socket error code when it is above zero and a
                    // generic Error otherwise, and every measurement column falls back to N/A;
                    // offsets show three decimals. Separately, a blank resolved address is shown
                    // as DNS Failed whatever the Success flag says.
                    string statusText = srv.Success ? "SUCCESS" : $"FAILED ({(srv.SocketErrorCode > 0 ? "Socket " + srv.SocketErrorCode : "Error")})";
                    string latency = srv.Success ? $"{srv.LatencyMs} ms" : "N/A";
                    string stratum = srv.Success ? srv.Stratum.ToString() : "N/A";
                    string offset = srv.Success ? $"{srv.CalculatedOffsetSeconds:F3} s" : "N/A";
                    string err = srv.Success ? "OK" : (string.IsNullOrEmpty(srv.ErrorMessage) ? "Socket error" : srv.ErrorMessage);

                    int idx = dgvNtpDetails.Rows.Add(srv.ServerHost, string.IsNullOrEmpty(srv.ResolvedIp) ? "DNS Failed" : srv.ResolvedIp, "123 (UDP)", statusText, latency, stratum, offset, err);
                    if (!srv.Success)
                    {
                        dgvNtpDetails.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(254, 235, 235);
                        dgvNtpDetails.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(196, 43, 28);
                    }
                    else
                    {
                        dgvNtpDetails.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(235, 254, 235);
                        dgvNtpDetails.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(16, 124, 65);
                    }
                }
            }

            // Logs are redrawn last, using whatever text the filter box currently holds.
            DisplayLogs();
        }

        /// <summary>
        /// Refills the checks list from the stored report, skipping checks whose upper-cased status
        /// differs from currentFilter unless the filter is ALL. Selecting the first item afterwards
        /// raises SelectedIndexChanged, so the detail pane shows the top visible check; when the
        /// filter leaves no items, the detail pane keeps its previous text.
        /// </summary>
        private void PopulateChecksList()
        {
            if (currentReport == null) return;
            lvChecks.Items.Clear();
            foreach (CheckResult c in currentReport.Checks)
            {
                if (currentFilter != "ALL" && c.Status.ToString().ToUpper() != currentFilter) continue;

                ListViewItem item = new ListViewItem(c.Status.ToString().ToUpper());
                item.SubItems.Add(c.Category);
                item.SubItems.Add(c.Title);
                item.SubItems.Add(c.Summary);
                item.Tag = c;

                // Pass, warning and fail get their own colours; any other status keeps the list's
                // default colour and is only visible under ALL.
                if (c.Status == CheckStatus.Pass) item.ForeColor = Color.FromArgb(16, 124, 65);
                else if (c.Status == CheckStatus.Warning) item.ForeColor = Color.FromArgb(216, 59, 1);
                else if (c.Status == CheckStatus.Fail) item.ForeColor = Color.FromArgb(196, 43, 28);

                lvChecks.Items.Add(item);
            }
            if (lvChecks.Items.Count > 0) lvChecks.Items[0].Selected = true;
        }

        /// <summary>
        /// Shows the selected check in the detail pane. The handler also runs when the selection is
        /// cleared, including when the list is emptied, which is why an empty selection returns
        /// early. The heading colour is green for pass, orange for warning and red for every other
        /// status.
        /// </summary>
        private void LvChecks_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvChecks.SelectedItems.Count == 0) return;
            CheckResult res = (CheckResult)lvChecks.SelectedItems[0].Tag;

            rtbCheckDetails.Clear();
            Color statColor = res.Status == CheckStatus.Pass ? Color.FromArgb(16, 124, 65) : (res.Status == CheckStatus.Warning ? Color.FromArgb(216, 59, 1) : Color.FromArgb(196, 43, 28));

            AppendColoredText(rtbCheckDetails, $"[{res.Status.ToString().ToUpper()}] {res.Title}\n", statColor, true);
            AppendColoredText(rtbCheckDetails, $"Category: {res.Category}\n\n", Color.Gray, false);
            AppendColoredText(rtbCheckDetails, $"Summary:\n{res.Summary}\n\n", Color.Black, false);

            // Details and remediation sections are written only when they have text, so a minimal
            // check shows just its heading, category and summary.
            if (!string.IsNullOrEmpty(res.Details))
                AppendColoredText(rtbCheckDetails, $"Technical Details:\n{res.Details}\n\n", Color.FromArgb(40, 40, 40), false);

            if (!string.IsNullOrEmpty(res.Remediation))
            {
                AppendColoredText(rtbCheckDetails, "Recommended Remediation Action:\n", Color.FromArgb(180, 50, 0), true);
                AppendColoredText(rtbCheckDetails, $"{res.Remediation}\n", Color.Black, false);
            }
        }

        /// <summary>
        /// Redraws the log pane from the stored report: event log entries first, then agent log
        /// lines, each kept only when it contains the trimmed filter text, ignoring case; a blank
        /// filter keeps every line. The pane is cleared before the null check, so with no report it
        /// is simply emptied.
        /// </summary>
        private void DisplayLogs()
        {
            rtbLogs.Clear();
            if (currentReport == null) return;

            string filter = txtLogSearch.Text.Trim();

            foreach (string line in currentReport.EventLogEntries)
            {
                if (string.IsNullOrEmpty(filter) || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Event entries use a single test: a line containing error in any case is
                    // salmon, everything else light grey.
                    Color clr = line.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 ? Color.Salmon : Color.LightGray;
                    AppendColoredText(rtbLogs, line + "\n", clr, false);
                }
            }

            foreach (string line in currentReport.AgentLogLines)
            {
                if (string.IsNullOrEmpty(filter) || line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Agent lines use three levels tested in order: error or fail in any case
                    // gives salmon, otherwise warn gives khaki, otherwise blue-grey; a line
                    // containing both WARN and FAIL is coloured as an error because that test runs
                    // first.
                    Color clr = (line.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("FAIL", StringComparison.OrdinalIgnoreCase) >= 0) ? Color.Salmon : (line.IndexOf("WARN", StringComparison.OrdinalIgnoreCase) >= 0 ? Color.Khaki : Color.LightSteelBlue);
                    AppendColoredText(rtbLogs, line + "\n", clr, false);
                }
            }
        }

        /// <summary>
        /// Entry point for the Search button; it reapplies the filter by redrawing the whole pane.
        /// </summary>
        private void FilterLogs()
        {
            DisplayLogs();
        }

        /// <summary>
        /// Opens the agent's local data folder in Explorer when it exists, otherwise reports the
        /// path it looked for. The path is fixed and does not depend on any report data.
        /// </summary>
        private void BtnOpenLogDir_Click(object sender, EventArgs e)
        {
            string dir = @"C:\Windows\ServiceProfiles\LocalService\AppData\Local\ServicePortalAgent";
            if (Directory.Exists(dir))
                Process.Start("explorer.exe", dir);
            else
                MessageBox.Show("Agent directory not found at " + dir, "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs one repair delegate and appends a timestamped header and its outcome to the
        /// console. It runs on the UI thread, so the window does not respond until the action
        /// returns. An exception becomes an ERROR line instead of propagating, and a result with
        /// Success false is printed with its message as a completed-with-notes outcome.
        /// </summary>
        private void ExecuteRepairAction(string actionName, Func<RepairResult> action)
        {
            rtbRemediationConsole.AppendText($"\n[{DateTime.Now.ToString("HH:mm:ss")}] Executing: {actionName}...\n");
            try
            {
                RepairResult res = action();
                rtbRemediationConsole.AppendText($"Result: {(res.Success ? "SUCCESS" : "FAILED / COMPLETED WITH NOTES")}\n{res.Message}\n");
            }
            catch (Exception ex)
            {
                rtbRemediationConsole.AppendText($"ERROR: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Writes the HTML report for the stored report to a chosen file and offers to open it. The
        /// suggested name includes the machine name and a timestamp to the second, so exports made
        /// at different times suggest different names. Cancelling the dialog does nothing.
        /// </summary>
        private void BtnExportHtml_Click(object sender, EventArgs e)
        {
            if (currentReport == null)
            {
                MessageBox.Show("Please run diagnostics first.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "HTML Files (*.html)|*.html";
            dlg.FileName = $"MTR_Diagnostics_{Environment.MachineName}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.html";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The HTML is built in memory and written in one call, replacing any file
                    // already at the chosen path; generation and write failures both land in the
                    // catch below.
                    File.WriteAllText(dlg.FileName, HtmlReportGenerator.GenerateHtml(currentReport));
                    if (MessageBox.Show("Report exported successfully! Do you want to open it now?", "Exported", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Process.Start(dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving report: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Asks the repair engine to build a support archive from the stored report in a chosen
        /// folder. The returned string is treated as the archive path only when a file exists
        /// there; otherwise it is shown in the error box as returned. On success Explorer can be
        /// opened with the archive selected.
        /// </summary>
        private void BtnExportZip_Click(object sender, EventArgs e)
        {
            if (currentReport == null)
            {
                MessageBox.Show("Please run diagnostics first.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Select folder to save Support ZIP Package";
            // The dialog opens at a fixed default folder, and the chosen folder is passed to the
            // archive builder unchanged.
            dlg.SelectedPath = @"C:\mtr";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    string zipPath = RepairEngine.CreateSupportZip(currentReport, dlg.SelectedPath);
                    if (File.Exists(zipPath))
                    {
                        if (MessageBox.Show("Support package generated at:\n" + zipPath + "\n\nDo you want to open the containing folder?", "Support Package Created", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            Process.Start("explorer.exe", $"/select,\"{zipPath}\"");
                    }
                    else
                    {
                        MessageBox.Show("Could not create ZIP: " + zipPath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error creating zip: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Builds the media tab: a scrollable left panel with the image and VM options, a draggable
        /// splitter, and a right-hand terminal showing script output. Controls are added right,
        /// splitter, left so the left panel and splitter dock first and the terminal fills the
        /// rest. The terminal starts with three banner lines.
        /// </summary>
        private void BuildIsoBuilderTab()
        {
            tabIsoBuilder.BackColor = Color.FromArgb(245, 245, 247);
            tabIsoBuilder.Padding = new Padding(10);

            Panel leftPanel = new Panel();
            leftPanel.Dock = DockStyle.Left;
            leftPanel.Width = 490;
            leftPanel.AutoScroll = true;
            leftPanel.Padding = new Padding(6);

            Splitter splitter = new Splitter();
            splitter.Dock = DockStyle.Left;
            splitter.Width = 6;
            splitter.BackColor = Color.FromArgb(220, 224, 230);

            Label lblHeader = new Label();
            lblHeader.Text = "💿 Teams Rooms VM Media Builder & Deployer";
            lblHeader.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblHeader.ForeColor = Color.FromArgb(70, 78, 184);
            lblHeader.AutoSize = true;
            lblHeader.Location = new Point(8, 6);

            Label lblSub = new Label();
            lblSub.Text = "Build prompt-less UEFI ISOs with MTR App v5.7.112 and deploy to Hyper-V VMs.";
            lblSub.Font = new Font("Segoe UI", 8.5f);
            lblSub.ForeColor = Color.DimGray;
            lblSub.AutoSize = true;
            lblSub.Location = new Point(10, 32);

            GroupBox grpIsoConfig = new GroupBox();
            grpIsoConfig.Text = " 1. MTR VM ISO Configuration ";
            grpIsoConfig.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpIsoConfig.Location = new Point(8, 60);
            grpIsoConfig.Size = new Size(465, 340);
            grpIsoConfig.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Label lblBase = new Label();
            lblBase.Text = "Base Windows 10 / 11 ISO Image:";
            lblBase.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblBase.Location = new Point(16, 26);
            lblBase.AutoSize = true;

            txtBaseIsoPath = new TextBox();
            txtBaseIsoPath.Location = new Point(16, 46);
            txtBaseIsoPath.Size = new Size(335, 24);
            txtBaseIsoPath.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            Button btnBrowseIso = new Button();
            btnBrowseIso.Text = "Browse...";
            btnBrowseIso.Location = new Point(358, 44);
            btnBrowseIso.Size = new Size(90, 26);
            btnBrowseIso.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            btnBrowseIso.Click += BtnBrowseIso_Click;

            Label lblBaseHint = new Label();
            lblBaseHint.Text = "Supports Windows 11 Enterprise, IoT Enterprise LTSC, or Pro ISO";
            lblBaseHint.Font = new Font("Segoe UI", 7.5f, FontStyle.Italic);
            lblBaseHint.ForeColor = Color.Gray;
            lblBaseHint.Location = new Point(16, 73);
            lblBaseHint.AutoSize = true;

            Label lblOut = new Label();
            lblOut.Text = "Target Output ISO Path:";
            lblOut.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblOut.Location = new Point(16, 95);
            lblOut.AutoSize = true;

            txtOutputIsoPath = new TextBox();
            txtOutputIsoPath.Text = @"C:\mtr\MTR-Windows-VM.iso";
            txtOutputIsoPath.Location = new Point(16, 115);
            txtOutputIsoPath.Size = new Size(335, 24);
            txtOutputIsoPath.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            Button btnBrowseOut = new Button();
            btnBrowseOut.Text = "Browse...";
            btnBrowseOut.Location = new Point(358, 113);
            btnBrowseOut.Size = new Size(90, 26);
            btnBrowseOut.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            btnBrowseOut.Click += BtnBrowseOutput_Click;

            Label lblEdition = new Label();
            lblEdition.Text = "Windows Edition:";
            lblEdition.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblEdition.Location = new Point(16, 148);
            lblEdition.AutoSize = true;

            cmbEdition = new ComboBox();
            cmbEdition.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbEdition.Items.AddRange(new object[] { "Enterprise (Recommended)", "IoT Enterprise LTSC", "Pro" });
            cmbEdition.SelectedIndex = 0;
            cmbEdition.Location = new Point(16, 168);
            cmbEdition.Size = new Size(205, 25);
            cmbEdition.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);

            Label lblPass = new Label();
            lblPass.Text = "Admin Password:";
            lblPass.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblPass.Location = new Point(245, 148);
            lblPass.AutoSize = true;

            // When this box is left blank, BtnBuildIso_Click substitutes the same default value,
            // so the script always receives a password argument.
            txtAdminPass = new TextBox();
            txtAdminPass.Text = "sfb";
            txtAdminPass.Location = new Point(245, 168);
            txtAdminPass.Size = new Size(203, 24);
            txtAdminPass.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            Label lblRes = new Label();
            lblRes.Text = "VM Display Resolution (locks display to prevent MTR crashes):";
            lblRes.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblRes.Location = new Point(16, 202);
            lblRes.AutoSize = true;

            cmbResolution = new ComboBox();
            cmbResolution.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbResolution.Items.AddRange(new object[] { "1920x1080 (Recommended for MTR)", "1600x900", "1366x768", "2560x1440" });
            cmbResolution.SelectedIndex = 0;
            cmbResolution.Location = new Point(16, 222);
            cmbResolution.Size = new Size(432, 25);
            cmbResolution.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);

            chkLabBypass = new CheckBox();
            chkLabBypass.Text = "Bypass VM Hardware Checks (TPM 2.0, SecureBoot, CPU, RAM)";
            chkLabBypass.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            chkLabBypass.Checked = true;
            chkLabBypass.Location = new Point(18, 256);
            chkLabBypass.AutoSize = true;

            chkIncludeTroubleshooter = new CheckBox();
            chkIncludeTroubleshooter.Text = "Embed MTR Troubleshooter on Admin Desktop & C:\\Rigel";
            chkIncludeTroubleshooter.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            chkIncludeTroubleshooter.Checked = true;
            chkIncludeTroubleshooter.Location = new Point(18, 280);
            chkIncludeTroubleshooter.AutoSize = true;

            btnBuildIso = new Button();
            btnBuildIso.Text = "🚀 Build MTR VM ISO";
            btnBuildIso.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnBuildIso.BackColor = Color.FromArgb(16, 124, 65);
            btnBuildIso.ForeColor = Color.White;
            btnBuildIso.FlatStyle = FlatStyle.Flat;
            btnBuildIso.FlatAppearance.BorderSize = 0;
            btnBuildIso.Cursor = Cursors.Hand;
            btnBuildIso.Location = new Point(16, 305);
            btnBuildIso.Size = new Size(432, 34);
            btnBuildIso.Click += BtnBuildIso_Click;

            grpIsoConfig.Controls.Add(lblBase);
            grpIsoConfig.Controls.Add(txtBaseIsoPath);
            grpIsoConfig.Controls.Add(btnBrowseIso);
            grpIsoConfig.Controls.Add(lblBaseHint);
            grpIsoConfig.Controls.Add(lblOut);
            grpIsoConfig.Controls.Add(txtOutputIsoPath);
            grpIsoConfig.Controls.Add(btnBrowseOut);
            grpIsoConfig.Controls.Add(lblEdition);
            grpIsoConfig.Controls.Add(cmbEdition);
            grpIsoConfig.Controls.Add(lblPass);
            grpIsoConfig.Controls.Add(txtAdminPass);
            grpIsoConfig.Controls.Add(lblRes);
            grpIsoConfig.Controls.Add(cmbResolution);
            grpIsoConfig.Controls.Add(chkLabBypass);
            grpIsoConfig.Controls.Add(chkIncludeTroubleshooter);
            grpIsoConfig.Controls.Add(btnBuildIso);

            GroupBox grpVmConfig = new GroupBox();
            grpVmConfig.Text = " 2. Hyper-V Generation 2 VM Quick Deploy ";
            grpVmConfig.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            grpVmConfig.Location = new Point(8, 412);
            grpVmConfig.Size = new Size(465, 230);
            grpVmConfig.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Label lblVmName = new Label();
            lblVmName.Text = "Virtual Machine Name:";
            lblVmName.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblVmName.Location = new Point(16, 26);
            lblVmName.AutoSize = true;

            txtVmName = new TextBox();
            txtVmName.Text = "MTR-VM-01";
            txtVmName.Location = new Point(16, 46);
            txtVmName.Size = new Size(205, 24);
            txtVmName.Font = new Font("Segoe UI", 9f, FontStyle.Regular);

            Label lblVmSpec = new Label();
            lblVmSpec.Text = "Specs: 4 vCPUs | 8 GB Static RAM | 60 GB VHDX | Gen 2 UEFI";
            lblVmSpec.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            lblVmSpec.ForeColor = Color.FromArgb(70, 78, 184);
            lblVmSpec.Location = new Point(16, 76);
            lblVmSpec.AutoSize = true;

            Label lblSwitch = new Label();
            lblSwitch.Text = "Hyper-V Virtual Switch:";
            lblSwitch.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblSwitch.Location = new Point(16, 98);
            lblSwitch.AutoSize = true;

            cmbVmSwitch = new ComboBox();
            cmbVmSwitch.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbVmSwitch.Location = new Point(16, 118);
            cmbVmSwitch.Size = new Size(432, 25);
            cmbVmSwitch.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            // Filling the list here makes construction wait for a PowerShell process; the list
            // always starts with the auto-detect entry at index 0, which BtnDeployVm_Click treats
            // as no switch.
            PopulateVirtualSwitches();

            chkEnableTpm = new CheckBox();
            chkEnableTpm.Text = "Enable Virtual TPM 2.0 (vTPM via Local Key Protector)";
            chkEnableTpm.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            chkEnableTpm.Checked = true;
            chkEnableTpm.Location = new Point(18, 149);
            chkEnableTpm.AutoSize = true;

            chkStartVm = new CheckBox();
            chkStartVm.Text = "Start VM immediately & launch VMConnect console";
            chkStartVm.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            chkStartVm.Checked = true;
            chkStartVm.Location = new Point(18, 172);
            chkStartVm.AutoSize = true;

            btnDeployVm = new Button();
            btnDeployVm.Text = "⚡ Deploy Hyper-V VM";
            btnDeployVm.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnDeployVm.BackColor = Color.FromArgb(70, 78, 184);
            btnDeployVm.ForeColor = Color.White;
            btnDeployVm.FlatStyle = FlatStyle.Flat;
            btnDeployVm.FlatAppearance.BorderSize = 0;
            btnDeployVm.Cursor = Cursors.Hand;
            btnDeployVm.Location = new Point(16, 196);
            btnDeployVm.Size = new Size(432, 34);
            btnDeployVm.Click += BtnDeployVm_Click;

            grpVmConfig.Controls.Add(lblVmName);
            grpVmConfig.Controls.Add(txtVmName);
            grpVmConfig.Controls.Add(lblVmSpec);
            grpVmConfig.Controls.Add(lblSwitch);
            grpVmConfig.Controls.Add(cmbVmSwitch);
            grpVmConfig.Controls.Add(chkEnableTpm);
            grpVmConfig.Controls.Add(chkStartVm);
            grpVmConfig.Controls.Add(btnDeployVm);

            leftPanel.Controls.Add(lblHeader);
            leftPanel.Controls.Add(lblSub);
            leftPanel.Controls.Add(grpIsoConfig);
            leftPanel.Controls.Add(grpVmConfig);

            Panel rightPanel = new Panel();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Padding = new Padding(8);
            rightPanel.BackColor = Color.FromArgb(245, 245, 247);

            Panel logTitleBar = new Panel();
            logTitleBar.Dock = DockStyle.Top;
            logTitleBar.Height = 45;

            Label lblLogTitle = new Label();
            lblLogTitle.Text = "📋 Execution & Build Terminal";
            lblLogTitle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            lblLogTitle.ForeColor = Color.FromArgb(30, 30, 45);
            lblLogTitle.AutoSize = true;
            lblLogTitle.Location = new Point(4, 6);

            lblBuildStatus = new Label();
            lblBuildStatus.Text = "Status: Idle - Ready";
            lblBuildStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Italic);
            lblBuildStatus.ForeColor = Color.DimGray;
            lblBuildStatus.AutoSize = true;
            lblBuildStatus.Location = new Point(6, 26);

            logTitleBar.Controls.Add(lblLogTitle);
            logTitleBar.Controls.Add(lblBuildStatus);

            rtbIsoLog = new RichTextBox();
            rtbIsoLog.Dock = DockStyle.Fill;
            rtbIsoLog.BackColor = Color.FromArgb(15, 23, 42); // Slate dark blue
            rtbIsoLog.ForeColor = Color.FromArgb(226, 232, 240);
            rtbIsoLog.Font = new Font("Consolas", 9.5f);
            rtbIsoLog.ReadOnly = true;
            rtbIsoLog.BorderStyle = BorderStyle.None;
            rtbIsoLog.WordWrap = false;

            Panel logToolbar = new Panel();
            logToolbar.Dock = DockStyle.Bottom;
            logToolbar.Height = 45;
            logToolbar.Padding = new Padding(0, 8, 0, 0);

            btnClearIsoLog = new Button();
            btnClearIsoLog.Text = "Clear Terminal";
            btnClearIsoLog.Size = new Size(110, 30);
            btnClearIsoLog.Location = new Point(4, 8);
            btnClearIsoLog.Font = new Font("Segoe UI", 8.5f);
            btnClearIsoLog.Click += (s, e) => rtbIsoLog.Clear();

            btnOpenIsoFolder = new Button();
            btnOpenIsoFolder.Text = "📁 Open ISO Folder";
            btnOpenIsoFolder.Size = new Size(140, 30);
            btnOpenIsoFolder.Location = new Point(122, 8);
            btnOpenIsoFolder.Font = new Font("Segoe UI", 8.5f);
            btnOpenIsoFolder.Click += BtnOpenIsoFolder_Click;

            logToolbar.Controls.Add(btnClearIsoLog);
            logToolbar.Controls.Add(btnOpenIsoFolder);

            // The terminal is added first, then the title bar and bottom toolbar, so both bars
            // dock to their edges before the terminal fills the space between them.
            rightPanel.Controls.Add(rtbIsoLog);
            rightPanel.Controls.Add(logTitleBar);
            rightPanel.Controls.Add(logToolbar);

            tabIsoBuilder.Controls.Add(rightPanel);
            tabIsoBuilder.Controls.Add(splitter);
            tabIsoBuilder.Controls.Add(leftPanel);

            AppendIsoLog("Microsoft Teams Rooms on Windows - Virtual Machine ISO Builder\n", Color.Cyan);
            AppendIsoLog("Select a base Windows 10/11 ISO above and click 'Build MTR VM ISO' to create media.\n", Color.LightGray);
            AppendIsoLog("----------------------------------------------------------------------------------\n", Color.DarkGray);
        }

        /// <summary>
        /// Fills the switch list with an auto-detect entry followed by the names printed by
        /// Get-VMSwitch, run through a hidden PowerShell process. The command calls Get-VMSwitch
        /// only when that cmdlet exists, so on machines without it the output is empty and the list
        /// keeps just the auto-detect entry. Any exception, such as PowerShell failing to start, is
        /// swallowed with the same result.
        /// </summary>
        private void PopulateVirtualSwitches()
        {
            cmbVmSwitch.Items.Clear();
            cmbVmSwitch.Items.Add("Auto-detect (Default Switch)");
            cmbVmSwitch.SelectedIndex = 0;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"if (Get-Command Get-VMSwitch -ErrorAction SilentlyContinue) { Get-VMSwitch | Select-Object -ExpandProperty Name }\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    // Standard output is read to its end before waiting for exit, so the process
                    // is never left blocked writing to a full output pipe.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Names are trimmed, blank lines dropped and duplicates skipped; the selection
                    // stays on the auto-detect entry.
                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string sw = line.Trim();
                        if (!string.IsNullOrEmpty(sw) && !cmbVmSwitch.Items.Contains(sw))
                            cmbVmSwitch.Items.Add(sw);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only updates the text box when the user confirms, so cancelling leaves the previous
        /// path. BtnBuildIso_Click also calls this and re-reads the box afterwards.
        /// </summary>
        private void BtnBrowseIso_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "ISO Disk Images (*.iso)|*.iso|All Files (*.*)|*.*";
            dlg.Title = "Select Base Windows 10 or Windows 11 ISO";
            if (dlg.ShowDialog() == DialogResult.OK)
                txtBaseIsoPath.Text = dlg.FileName;
        }

        /// <summary>
        /// Suggests the default file name in the default folder and writes the chosen path back to
        /// the output box only on confirmation.
        /// </summary>
        private void BtnBrowseOutput_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "ISO Disk Images (*.iso)|*.iso|All Files (*.*)|*.*";
            dlg.FileName = "MTR-Windows-VM.iso";
            dlg.InitialDirectory = @"C:\mtr";
            dlg.Title = "Select Destination Path for MTR VM ISO";
            if (dlg.ShowDialog() == DialogResult.OK)
                txtOutputIsoPath.Text = dlg.FileName;
        }

        /// <summary>
        /// Opens Explorer on the output image: with the file selected when it exists, otherwise on
        /// its folder when that folder exists, otherwise on the fixed default folder. For example,
        /// a path whose folder exists but whose file has not been built yet opens that folder.
        /// </summary>
        private void BtnOpenIsoFolder_Click(object sender, EventArgs e)
        {
            string path = txtOutputIsoPath.Text.Trim();
            string dir = !string.IsNullOrEmpty(path) && Directory.Exists(Path.GetDirectoryName(path)) ? Path.GetDirectoryName(path) : @"C:\mtr";
            try
            {
                if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
                else Process.Start("explorer.exe", dir);
            }
            catch (Exception ex) { MessageBox.Show("Could not open folder: " + ex.Message, "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        /// <summary>
        /// Validates inputs in a fixed order before starting the build script: the output path must
        /// be non-blank, the base image must be an existing file, and the builder script must exist
        /// at its fixed location. When the base image is missing the user may browse for one, and
        /// the build continues only if the newly chosen file exists. Both script buttons stay
        /// disabled until the completion callback runs.
        /// </summary>
        private void BtnBuildIso_Click(object sender, EventArgs e)
        {
            string baseIso = txtBaseIsoPath.Text.Trim();
            string outputIso = txtOutputIsoPath.Text.Trim();

            if (string.IsNullOrEmpty(outputIso))
            {
                MessageBox.Show("Please specify an Output ISO path.", "Missing Output Path", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (string.IsNullOrEmpty(baseIso) || !File.Exists(baseIso))
            {
                DialogResult ans = MessageBox.Show(
                    "You have not selected an existing base Windows ISO file.\n\n" +
                    "To build a full MTR-W ISO, you need a Windows 11 (23H2/24H2) or Windows 10 Enterprise/Pro ISO.\n\n" +
                    "Do you want to browse for a Windows ISO now?",
                    "Base Windows ISO Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (ans == DialogResult.Yes)
                {
                    BtnBrowseIso_Click(sender, e);
                    baseIso = txtBaseIsoPath.Text.Trim();
                    if (string.IsNullOrEmpty(baseIso) || !File.Exists(baseIso))
                        return;
                }
                else
                {
                    return;
                }
            }

            // Combo indexes map to the script's edition values in item order; index 0 and any
            // other index give Enterprise.
            string edition = "Enterprise";
            if (cmbEdition.SelectedIndex == 1) edition = "IoTEnterprise";
            else if (cmbEdition.SelectedIndex == 2) edition = "Pro";

            string pass = string.IsNullOrEmpty(txtAdminPass.Text.Trim()) ? "sfb" : txtAdminPass.Text.Trim();
            // Index 0 and any unexpected index give 1920x1080; indexes 1 to 3 map to the other
            // items in list order.
            string res = "1920x1080";
            if (cmbResolution.SelectedIndex == 1) res = "1600x900";
            else if (cmbResolution.SelectedIndex == 2) res = "1366x768";
            else if (cmbResolution.SelectedIndex == 3) res = "2560x1440";

            string baseDir = @"C:\mtr\iso_builder";
            string scriptPath = Path.Combine(baseDir, "Build-MTR-VM-ISO.ps1");
            if (!File.Exists(scriptPath))
            {
                MessageBox.Show("ISO Builder script not found at " + scriptPath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Every free-text value passes through EscapeArg before being wrapped in quotes, while
            // the edition, resolution and both flags come from fixed strings. The check boxes are
            // passed as the text True or False.
            string args = $"-SourceIsoPath \"{EscapeArg(baseIso)}\" -OutputIsoPath \"{EscapeArg(outputIso)}\" -WindowsEdition \"{edition}\" -AdminPassword \"{EscapeArg(pass)}\" -DisplayResolution \"{res}\" -BypassHardwareChecks \"{(chkLabBypass.Checked ? "True" : "False")}\" -IncludeTroubleshooter \"{(chkIncludeTroubleshooter.Checked ? "True" : "False")}\"";

            btnBuildIso.Enabled = false;
            btnDeployVm.Enabled = false;
            lblBuildStatus.Text = "Status: Building MTR VM ISO (staging files and mastering image)...";
            lblBuildStatus.ForeColor = Color.OrangeRed;

            // The callback runs on the UI thread after the script ends, with -1 when no exit code
            // could be read.
            RunPowerShellScriptAsync(scriptPath, args, exitCode =>
            {
                btnBuildIso.Enabled = true;
                btnDeployVm.Enabled = true;
                // Success needs both exit code 0 and the output file, so an ISO left over from an
                // earlier build does not turn a failed script into a success.
                if (exitCode == 0 && File.Exists(outputIso))
                {
                    // Reached only when the script returned 0 and the output file exists
                    // afterwards.
                    lblBuildStatus.Text = "Status: ISO Created Successfully!";
                    lblBuildStatus.ForeColor = Color.Green;
                    MessageBox.Show("MTR Virtual Machine ISO created successfully at:\n" + outputIso, "Build Succeeded", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblBuildStatus.Text = "Status: Build Failed (check terminal output)";
                    lblBuildStatus.ForeColor = Color.Red;
                }
            });
        }

        /// <summary>
        /// Deploys a VM from the output image through the deployer script. The image must already
        /// exist, a blank name falls back to the default name, and index 0 of the switch list means
        /// no switch argument is passed. The start and console switches are added only when the
        /// start box is checked.
        /// </summary>
        private void BtnDeployVm_Click(object sender, EventArgs e)
        {
            string isoPath = txtOutputIsoPath.Text.Trim();
            if (!File.Exists(isoPath))
            {
                MessageBox.Show("The MTR ISO file does not exist at:\n" + isoPath + "\n\nPlease build the ISO first before deploying to Hyper-V.", "ISO Not Found", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string vmName = string.IsNullOrEmpty(txtVmName.Text.Trim()) ? "MTR-VM-01" : txtVmName.Text.Trim();
            string selectedSwitch = cmbVmSwitch.SelectedIndex > 0 ? cmbVmSwitch.SelectedItem.ToString() : "";

            string deployScript = @"C:\mtr\iso_builder\Deploy-MTR-HyperV-VM.ps1";
            if (!File.Exists(deployScript))
            {
                MessageBox.Show("Hyper-V Deployer script not found at " + deployScript, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Unset options leave extra spaces in the argument string; with no switch and the
            // start box cleared it ends in two spaces after the TPM flag, which command-line
            // splitting ignores.
            string args = $"-VMName \"{EscapeArg(vmName)}\" -IsoPath \"{EscapeArg(isoPath)}\" -EnableTPM \"{(chkEnableTpm.Checked ? "True" : "False")}\" {(string.IsNullOrEmpty(selectedSwitch) ? "" : $"-SwitchName \"{EscapeArg(selectedSwitch)}\"")} {(chkStartVm.Checked ? "-StartVM -ConnectConsole" : "")}";

            btnBuildIso.Enabled = false;
            btnDeployVm.Enabled = false;
            lblBuildStatus.Text = $"Status: Provisioning Generation 2 Hyper-V VM '{vmName}'...";
            lblBuildStatus.ForeColor = Color.FromArgb(70, 78, 184);

            RunPowerShellScriptAsync(deployScript, args, exitCode =>
            {
                btnBuildIso.Enabled = true;
                btnDeployVm.Enabled = true;
                // The same finished status is set for every exit code; the exit code itself is
                // printed in the terminal by RunPowerShellScriptAsync.
                lblBuildStatus.Text = "Status: Hyper-V VM Deployment Finished";
                lblBuildStatus.ForeColor = Color.Green;
            });
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted argument under the usual Windows
        /// command-line parsing rules. Backslashes are counted rather than written at once: before
        /// a quote they are doubled and one more is added to escape the quote, otherwise they are
        /// written unchanged. Trailing backslashes are doubled so they do not escape the closing
        /// quote the caller adds. Null or empty input is returned as it came.
        /// </summary>
        private static string EscapeArg(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // For the input a\"b, one pending backslash becomes three and the quote
                    // follows, giving a\\\"b, which parses back to a\"b.
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes not followed by a quote are literal under these rules, so a path
                    // such as C:\dir\file passes through unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // For C:\dir\ the final backslash becomes two, so the caller's closing quote still
            // ends the argument.
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Runs a PowerShell script with execution policy bypassed for that process, on a
        /// background worker, streaming its output into the terminal and then calling onComplete
        /// with the exit code on the UI thread. The terminal is cleared and the command shown
        /// before the worker starts. Standard output lines go through AppendIsoLogLine for keyword
        /// colouring; standard error lines are always salmon with a prefix.
        /// </summary>
        private void RunPowerShellScriptAsync(string scriptPath, string arguments, Action<int> onComplete)
        {
            rtbIsoLog.Clear();
            AppendIsoLog(">>> Launching PowerShell Engine...\n", Color.LightCyan);
            AppendIsoLog($"Script: {scriptPath}\n", Color.Gray);
            AppendIsoLog($"Arguments: {arguments}\n", Color.Gray);
            AppendIsoLog("==================================================================================\n", Color.DarkGray);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" {arguments}";
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;

                using (Process proc = new Process())
                {
                    proc.StartInfo = psi;
                    proc.OutputDataReceived += (sender, args) =>
                    {
                        if (args.Data != null)
                        {
                            // Output events arrive on thread-pool threads, so each line is posted
                            // to the UI thread with BeginInvoke, which does not wait; BeginInvoke
                            // throws once the window handle is gone, and the catch drops that
                            // line.
                            try { this.BeginInvoke(new Action(() => AppendIsoLogLine(args.Data))); }
                            catch { }
                        }
                    };
                    proc.ErrorDataReceived += (sender, args) =>
                    {
                        if (args.Data != null)
                        {
                            try { this.BeginInvoke(new Action(() => AppendIsoLog("[STDERR] " + args.Data + "\n", Color.Salmon))); }
                            catch { }
                        }
                    };

                    // Asynchronous reading can only begin after Start; WaitForExit without a
                    // timeout also waits for both redirected streams to reach their end, so every
                    // output event has fired before the exit code is stored.
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    proc.WaitForExit();

                    // Becomes e.Result for the completion handler; if starting the process threw
                    // instead, e.Error is set and no result is stored.
                    e.Result = proc.ExitCode;
                }
            };

            worker.RunWorkerCompleted += (s, e) =>
            {
                // Stays -1 when the script's exit code could not be read.
                int exitCode = -1;
                try
                {
                    // Reading e.Result throws when DoWork failed, and the catch absorbs it, so a
                    // script that could not be launched prints no completion line and reports -1
                    // to onComplete. A null result is read as 0.
                    exitCode = e.Result != null ? (int)e.Result : 0;
                    if (exitCode == 0)
                    {
                        AppendIsoLog("\n==================================================================================", Color.DarkGray);
                        AppendIsoLog("\n>>> Operation completed successfully! (Exit Code 0)\n", Color.LightGreen);
                    }
                    else
                    {
                        AppendIsoLog($"\n>>> Operation completed with error (Exit Code {exitCode})\n", Color.Salmon);
                    }
                }
                catch { }
                // onComplete runs even when the exit code could not be read, so callers always get
                // to re-enable their buttons; an exception from the callback is swallowed.
                if (onComplete != null)
                {
                    try { onComplete(exitCode); }
                    catch { }
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Picks one colour per output line by keyword, checking success markers first, then error
        /// markers, then step headings, then arrows, then a STDERR marker; the first match wins and
        /// every test is case-sensitive. For example Step 4 failed is red, not cyan, because the
        /// error test runs first. Standard error lines never come through here, so the last branch
        /// only matches standard output that contains the marker.
        /// </summary>
        private void AppendIsoLogLine(string line)
        {
            Color clr = Color.FromArgb(226, 232, 240);
            if (line.Contains("[SUCCESS]") || line.Contains("BUILD COMPLETE") || line.Contains("DEPLOYMENT COMPLETE")) clr = Color.LightGreen;
            else if (line.Contains("[ERROR]") || line.Contains("failed") || line.Contains("Error:")) clr = Color.FromArgb(255, 120, 120);
            else if (line.Contains("Step ") || line.Contains("====")) clr = Color.Cyan;
            else if (line.Contains("->")) clr = Color.FromArgb(253, 224, 71);
            else if (line.Contains("[STDERR]")) clr = Color.Salmon;

            AppendIsoLog(line + "\n", clr);
        }

        /// <summary>
        /// Appends text in one colour at the end of the terminal and scrolls to it. The caret is
        /// moved to the end first so the colour applies only to the new text, and the colour is
        /// reset afterwards so later appends start from the default. Any exception from the box is
        /// swallowed, so logging never interrupts a script callback.
        /// </summary>
        private void AppendIsoLog(string text, Color color)
        {
            try
            {
                rtbIsoLog.SelectionStart = rtbIsoLog.TextLength;
                rtbIsoLog.SelectionLength = 0;
                rtbIsoLog.SelectionColor = color;
                rtbIsoLog.AppendText(text);
                rtbIsoLog.SelectionColor = rtbIsoLog.ForeColor;
                rtbIsoLog.ScrollToCaret();
            }
            catch { }
        }

        /// <summary>
        /// Appends one run of text to any rich text box in the given colour and weight. An empty
        /// selection is placed at the end so colour and font apply only to the appended text;
        /// afterwards only the colour is reset, and the font stays at the cached variant until the
        /// next call sets it again.
        /// </summary>
        private void AppendColoredText(RichTextBox box, string text, Color color, bool bold)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color;
            // The font is built once for each box font and weight from the box's own font, so only
            // the style changes, and then reused for every later line.
            var key = Tuple.Create(box.Font, bold);
            Font font;
            // The first bold append to a box makes a bold copy of its font and stores it; later
            // bold appends to that box, or to any box whose font matches that key, reuse the
            // stored copy.
            if (!styledFonts.TryGetValue(key, out font)) styledFonts[key] = font = new Font(box.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            box.SelectionFont = font;
            box.AppendText(text);
            box.SelectionColor = box.ForeColor;
        }
    }
}
