/*
 * Runs a four-step wizard: scan a drive or chosen folders, plan one encrypted container per
 * checked item, set a passphrase, then migrate each planned item through the engine on a
 * background thread. Every UI event updates state fields such as scanDone, specs, planError,
 * workRunning and executionDone, then calls RefreshNav, which recomputes the footer buttons and
 * hint from those fields alone. Background threads (full scan, lazy child scan, migration,
 * shortcut install) never touch controls directly; they post work through RunOnUi, and engine
 * callbacks arrive through the nested UiSink, whose scanMode flag sends them either to the scan
 * status line or to the run progress bar. BuildPlanFromScan rebuilds specs and sourceBytesById
 * each time step index 1 is entered. Sizing, validation and recommended sizes all look up source
 * bytes by spec Id, and the plan grid's row order is kept equal to the order of specs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using VaultKeeper.Engine;

namespace VaultKeeper
{
    public class MainForm : Form
    {
        /// <summary>
        /// Column indexes into gridPlan; they must match the order in which BuildPlanPage adds its
        /// five text columns and the delete button column, because every grid handler reads and
        /// writes cells by these numbers.
        /// </summary>
        private const int ColName = 0;
        private const int ColSources = 1;
        private const int ColContainer = 2;
        private const int ColSize = 3;
        private const int ColDest = 4;
        private const int ColDelete = 5;
        /// <summary>
        /// One mebibyte (1024 × 1024); RoundUpToMb rounds container sizes up to a whole multiple of
        /// it.
        /// </summary>
        private const long MB = 1048576L;
        /// <summary>
        /// 32 MiB (32 × 1,048,576). It is both the smallest container size ValidatePlan accepts and
        /// the fixed margin RecommendedBytes adds on top of the source size.
        /// </summary>
        private const long MinContainerBytes = 33554432L;

        /// <summary>
        /// Index of the visible wizard page, 0 to 3. It also indexes StepNames, stepLabels and
        /// pagePanels, and SetStep clamps it to that range.
        /// </summary>
        private int step = 0;

        // top-level layout
        private Button btnBack, btnNext;
        private Label lblFooterHint;
        private ComboBox cboDrive;
        private Button btnBrowse, btnScan;
        private TreeView tvScan;
        private Label lblScanStatus;
        private Label lblScanLocations;
        private Button btnClearFolders;
        private Button btnCheckAll, btnUncheckAll;
        private ProgressBar pbScan;
        /// <summary>
        /// True from ScanClick until ScanFinishedAll or ScanFinishedError runs on the UI thread.
        /// While set, Busy() blocks navigation and FormClosing refuses to close.
        /// </summary>
        private bool scanRunning;
        /// <summary>
        /// Set only when a finished scan added at least one root node; CanGoNext on step 0 and
        /// UpdateScanSummary both require it.
        /// </summary>
        private bool scanDone;
        /// <summary>
        /// Handle of the running full-scan thread, cleared when it reports back; lazy child scans
        /// use separate, untracked threads.
        /// </summary>
        private Thread scanThread;
        /// <summary>
        /// Sum of root-item bytes over the roots added by the current scan. ScanClick resets it,
        /// AddScanRootNode accumulates it, and UpdateScanSummary and the log show it.
        /// </summary>
        private long lastScanBytes;
        private int lastScanRootCount;
        /// <summary>
        /// Raised while code changes Checked on many nodes at once, so TreeAfterCheck skips its
        /// per-node summary and navigation refresh; the caller does one refresh afterwards.
        /// </summary>
        private bool suppressTreeCheck;
        private DataGridView gridPlan;
        private Label lblPlanMsg;
        /// <summary>
        /// Outputs of ValidatePlan. A null or empty planError is the only thing that lets step 1
        /// advance; planWarning is shown but never blocks.
        /// </summary>
        private string planError;
        private string planWarning;
        private ToolTip tips;
        /// <summary>
        /// When non-empty, these folders replace the selected drive as scan roots (see
        /// GetScanRoots), and the drive combo is disabled.
        /// </summary>
        private List<string> customFolders = new List<string>();
        /// <summary>
        /// Root ScanItems from the last full scan, filled by AddScanRootNode and cleared by
        /// ScanClick.
        /// </summary>
        private List<ScanItem> lastScanItems = new List<ScanItem>();
        /// <summary>
        /// Tree nodes whose children are real entries. Nodes not in this set still hold the
        /// placeholder child and are scanned on first expansion.
        /// </summary>
        private HashSet<TreeNode> treeLoadedNodes = new HashSet<TreeNode>();
        /// <summary>
        /// Text of the placeholder child given to unloaded folder nodes so the tree shows an expand
        /// box; the placeholder has no ScanItem tag, so selection logic ignores it.
        /// </summary>
        private const string TreeLoadingText = "正在读取…";
        private Panel pwdScroll;
        private Label lblPwdIntro, lblPwdTip;
        private Panel pnlPwdWarn;
        private Label lblPwdWarn;
        private TextBox txtPwd, txtPwd2;
        private CheckBox chkShowPwd, chkWritten;
        private Label lblStrength, lblMatch;
        private Button btnStart, btnCancelRun, btnInstall;
        private ProgressBar pbMain;
        private Label lblPhase, lblDetail, lblRunCount, lblInstHint;
        private Label lblShortcutName;
        private TextBox txtShortcutName;
        private TextBox txtLog;
        private Label lblSummary;

        // ---- pages
        private Label[] stepLabels = new Label[4];
        private Label[] stepArrows = new Label[3];
        private Panel[] pagePanels = new Panel[4];

        // ---- plan state
        private List<ContainerSpec> specs = new List<ContainerSpec>();
        /// <summary>
        /// Source size of each planned container, keyed by ContainerSpec.Id and compared
        /// case-insensitively. BuildPlanFromScan refills it from the current scan, and SourceBytes
        /// reads it, returning 0 for unknown ids.
        /// </summary>
        private Dictionary<string, long> sourceBytesById =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Space summary text that ValidatePlan builds only when no errors remain;
        /// UpdatePlanMessage shows it in green.
        /// </summary>
        private string planSummary = "";

        // ---- run state
        private bool workRunning;
        /// <summary>
        /// Written on the UI thread by the cancel button or by a close request, and read by the
        /// migration thread between containers, hence volatile.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// Once a run ends this stays true for the life of the form, keeping Back and Start
        /// disabled so a run cannot be repeated or the plan changed afterwards.
        /// </summary>
        private bool executionDone;
        /// <summary>
        /// Set when the user confirms closing during a run; ExecutionFinished checks it and closes
        /// the form once the current container is done.
        /// </summary>
        private bool closePending;
        private Thread workThread;
        private Thread installThread;
        /// <summary>
        /// Run counters written by the migration thread and read on the UI thread, through the
        /// progress and finish callbacks posted after each container.
        /// </summary>
        private int completedContainers;
        private int totalContainers;
        private int succeededCount;
        private int failedCount;
        /// <summary>
        /// Source paths that still existed after a successful migration; CheckSourceLeftovers fills
        /// the list and ExecutionFinished reports it.
        /// </summary>
        private List<string> leftoverSources = new List<string>();
        private List<ContainerSpec> succeededSpecs = new List<ContainerSpec>();
        private List<string> failureReasons = new List<string>();
        /// <summary>
        /// Text of the most recent engine error, set by SinkError on the thread that reports it.
        /// ExecuteWorker uses it as the failure reason when Migrate returns false without throwing.
        /// </summary>
        private string lastEngineError;

        /// <summary>
        /// Order matters: BuildUi creates every control, LoadDrives then fills cboDrive and may
        /// write to lblScanStatus, and SetStep(0) shows the first page and computes the navigation
        /// state.
        /// </summary>
        public MainForm()
        {
            BuildUi();
            LoadDrives();
            SetStep(0);
        }

        // ================================================================
        // 主布局
        // ================================================================
        private void BuildUi()
        {
            Text = "保险箱助手 VaultKeeper";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1080, 760);
            MinimumSize = new Size(1024, 720);
            BackColor = SoftGray;
            Padding = new Padding(0);
            Font = UiFont(10F);
            // Layout sizes below are pixel values at 96 DPI; Dpi auto-scaling enlarges them on
            // higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // The closing handler refuses to close during a scan and turns a close during
            // migration into a deferred close (see MainForm_FormClosing).
            FormClosing += MainForm_FormClosing;

            tips = new ToolTip();

            // Three rows: a fixed header with the title and step bar, the content area that takes
            // the remaining height, and a fixed footer with navigation buttons.
            TableLayoutPanel main = new TableLayoutPanel();
            main.Dock = DockStyle.Fill;
            main.ColumnCount = 1;
            main.RowCount = 3;
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F)); // 标题 + 步骤条
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // 内容
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 112F)); // 底部按钮
            main.Margin = new Padding(0);
            main.Padding = new Padding(0);
            main.BackColor = SoftGray;
            Controls.Add(main);

            main.Controls.Add(BuildHeader(), 0, 0);
            main.Controls.Add(BuildContent(), 0, 1);
            main.Controls.Add(BuildFooter(), 0, 2);
        }

        /// <summary>
        /// Two rows: the white banner and a 1-pixel separator line beneath it.
        /// </summary>
        private Control BuildHeader()
        {
            TableLayoutPanel p = new TableLayoutPanel();
            p.Dock = DockStyle.Fill;
            p.ColumnCount = 1;
            p.RowCount = 2;
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
            p.Margin = new Padding(0);
            p.BackColor = Color.White;

            Panel banner = new Panel();
            banner.Dock = DockStyle.Fill;
            banner.BackColor = Color.White;
            banner.Margin = new Padding(0);

            Label title = new Label();
            title.Text = "保险箱助手 VaultKeeper";
            title.AutoSize = true;
            title.Font = UiFont(15F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(24, 38, 66);
            title.Location = new Point(20, 9);
            banner.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "把重要文件夹变成加密文件，只有你能打开。照着下面 4 步做就行。";
            sub.AutoSize = true;
            sub.Font = UiFont(9.5F);
            sub.ForeColor = TextGray;
            sub.Location = new Point(22, 44);
            banner.Controls.Add(sub);

            // Step labels are 150 px wide and spaced 184 px apart, starting at x = 20, so label i
            // sits at 20 + 184·i (20, 204, 388, 572).
            for (int i = 0; i < 4; i++)
            {
                Label s = new Label();
                s.Text = StepNames[i];
                s.AutoSize = false;
                s.Size = new Size(150, 34);
                s.TextAlign = ContentAlignment.MiddleCenter;
                s.Font = UiFont(10F, FontStyle.Bold);
                s.BackColor = PendingGray;
                s.ForeColor = TextGray;
                s.Location = new Point(20 + i * 184, 68);
                banner.Controls.Add(s);
                stepLabels[i] = s;
            }
            // Each arrow is placed at 20 + 184·i + 154, inside the 34 px gap after label i; for i
            // = 0 it sits at x = 174, between label 0 (ends at 170) and label 1 (starts at 204).
            for (int i = 0; i < 3; i++)
            {
                Label arrow = new Label();
                arrow.Text = "→";
                arrow.AutoSize = true;
                arrow.Font = UiFont(12F, FontStyle.Bold);
                arrow.ForeColor = Color.FromArgb(176, 184, 198);
                arrow.Location = new Point(20 + i * 184 + 154, 72);
                banner.Controls.Add(arrow);
                stepArrows[i] = arrow;
            }

            p.Controls.Add(banner, 0, 0);

            Panel line = new Panel();
            line.Dock = DockStyle.Fill;
            line.BackColor = Color.FromArgb(219, 224, 234);
            line.Margin = new Padding(0);
            p.Controls.Add(line, 0, 1);
            return p;
        }

        /// <summary>
        /// All four pages are docked to fill the same holder and stacked; SetStep shows exactly one
        /// by toggling Visible.
        /// </summary>
        private Control BuildContent()
        {
            Panel holder = new Panel();
            holder.Dock = DockStyle.Fill;
            holder.BackColor = SoftGray;
            holder.Padding = new Padding(18, 12, 18, 8);
            holder.Margin = new Padding(0);

            pagePanels[0] = BuildScanPage();
            pagePanels[1] = BuildPlanPage();
            pagePanels[2] = BuildPasswordPage();
            pagePanels[3] = BuildRunPage();
            for (int i = 0; i < 4; i++) holder.Controls.Add(pagePanels[i]);
            return holder;
        }

        /// <summary>
        /// Same two-row pattern as the header, with the separator below. The buttons inside the bar
        /// are positioned by hand in FooterResize rather than by a layout panel.
        /// </summary>
        private Control BuildFooter()
        {
            TableLayoutPanel p = new TableLayoutPanel();
            p.Dock = DockStyle.Fill;
            p.ColumnCount = 1;
            p.RowCount = 2;
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
            p.Margin = new Padding(0);

            Panel bar = new Panel();
            bar.Dock = DockStyle.Fill;
            bar.BackColor = Color.White;
            bar.Margin = new Padding(0);

            lblFooterHint = new Label();
            lblFooterHint.AutoSize = false;
            lblFooterHint.Size = new Size(600, 76);
            lblFooterHint.Location = new Point(20, 12);
            lblFooterHint.TextAlign = ContentAlignment.MiddleLeft;
            lblFooterHint.Font = UiFont(10.5F);
            lblFooterHint.ForeColor = TextGray;
            bar.Controls.Add(lblFooterHint);

            btnNext = NewButton("下一步 ▶", 170, 56, true, 12.5F);
            btnNext.Click += NextClick;
            bar.Controls.Add(btnNext);

            btnBack = NewButton("上一步", 140, 56, false, 11F);
            btnBack.Click += BackClick;
            bar.Controls.Add(btnBack);

            // FooterResize re-anchors the buttons to the right edge whenever the bar changes
            // width.
            bar.Resize += FooterResize;
            p.Controls.Add(bar, 0, 0);

            Panel line = new Panel();
            line.Dock = DockStyle.Fill;
            line.BackColor = Color.FromArgb(219, 224, 234);
            line.Margin = new Padding(0);
            p.Controls.Add(line, 0, 1);
            return p;
        }

        /// <summary>
        /// Places Next 22 px from the right edge and Back 12 px to its left, both at y = 28, and
        /// gives the hint label the remaining width, at least 240. Example: bar width 1080 →
        /// Next.Left = 1058 − 170 = 888, Back.Left = 888 − 12 − 140 = 736, hint width = 696.
        /// </summary>
        private void FooterResize(object sender, EventArgs e)
        {
            Panel bar = sender as Panel;
            if (bar == null || btnNext == null || btnBack == null) return;
            int top = 28;
            int right = bar.ClientSize.Width - 22;
            btnNext.Top = top;
            btnBack.Top = top;
            btnNext.Left = right - btnNext.Width;
            btnBack.Left = (btnNext.Left - 12) - btnBack.Width;
            lblFooterHint.Width = Math.Max(240, btnBack.Left - 40);
        }

        // ================================================================
        // 第 1 步：扫描
        // ================================================================
        private Panel BuildScanPage()
        {
            // Scan page, in four rows: the fixed header block with title, help, location row and
            // selection summary; a tree toolbar; the checkbox tree filling the middle; and a
            // status line with a marquee bar.
            Panel page = NewPage();

            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill;
            lay.ColumnCount = 1;
            lay.RowCount = 4;
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 152F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            lay.Margin = new Padding(0);
            lay.BackColor = Color.Transparent;

            // Header block rows: the title (auto height), help text, the drive/browse/scan row,
            // and the current-location line.
            TableLayoutPanel top = new TableLayoutPanel();
            top.Dock = DockStyle.Fill;
            top.ColumnCount = 1;
            top.RowCount = 4;
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            top.Margin = new Padding(0);
            top.BackColor = Color.Transparent;

            Label title = NewTitle("第 1 步：扫描并勾选要放进保险箱的内容");
            top.Controls.Add(title, 0, 0);

            Label help = NewHelp("勾选要放进保险箱的内容（可以勾多个）。加密后它们会被移进一个加密文件，原来的文件夹会被删除（校验通过才删）。点开扫描结果里的文件夹，可以继续选择里面的子文件夹。");
            help.Dock = DockStyle.Fill;
            top.Controls.Add(help, 0, 1);

            TableLayoutPanel driveRow = new TableLayoutPanel();
            driveRow.Dock = DockStyle.Fill;
            driveRow.ColumnCount = 4;
            driveRow.RowCount = 1;
            driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178F));
            driveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158F));
            driveRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            driveRow.Margin = new Padding(0);
            driveRow.BackColor = Color.Transparent;

            Label lblDrive = new Label();
            lblDrive.Text = "扫描位置：";
            lblDrive.AutoSize = true;
            lblDrive.Font = UiFont(10.5F, FontStyle.Bold);
            lblDrive.ForeColor = TextDark;
            lblDrive.Margin = new Padding(0, 13, 6, 0);
            driveRow.Controls.Add(lblDrive, 0, 0);

            // DropDownList keeps the user to drives LoadDrives enumerated; each item is a
            // DriveItem whose Path is the drive root.
            cboDrive = new ComboBox();
            cboDrive.DropDownStyle = ComboBoxStyle.DropDownList;
            cboDrive.Font = UiFont(10.5F);
            cboDrive.Size = new Size(320, 30);
            cboDrive.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cboDrive.Margin = new Padding(0, 10, 10, 10);
            cboDrive.SelectedIndexChanged += DriveChanged;
            driveRow.Controls.Add(cboDrive, 1, 0);

            btnBrowse = NewButton("添加文件夹…", 168, 36, false, 10F);
            btnBrowse.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnBrowse.Margin = new Padding(0, 8, 10, 8);
            btnBrowse.Click += BrowseClick;
            driveRow.Controls.Add(btnBrowse, 2, 0);

            btnScan = NewButton("开始扫描", 148, 38, true, 10.5F);
            btnScan.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnScan.Margin = new Padding(0, 7, 0, 7);
            btnScan.Click += ScanClick;
            driveRow.Controls.Add(btnScan, 3, 0);
            top.Controls.Add(driveRow, 0, 2);

            TableLayoutPanel locRow = new TableLayoutPanel();
            locRow.Dock = DockStyle.Fill;
            locRow.ColumnCount = 2;
            locRow.RowCount = 1;
            locRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            locRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            locRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            locRow.Margin = new Padding(0);
            locRow.BackColor = Color.Transparent;

            lblScanLocations = new Label();
            lblScanLocations.Dock = DockStyle.Fill;
            lblScanLocations.AutoSize = false;
            lblScanLocations.TextAlign = ContentAlignment.MiddleLeft;
            lblScanLocations.AutoEllipsis = true;
            lblScanLocations.Font = UiFont(9.5F);
            lblScanLocations.ForeColor = TextGray;
            lblScanLocations.Text = "当前：请选择一个盘，或点「添加文件夹…」选择文件夹。";
            locRow.Controls.Add(lblScanLocations, 0, 0);

            // Hidden until custom folders exist; RefreshScanLocationSummary shows it whenever
            // customFolders is non-empty.
            btnClearFolders = NewButton("清除已选", 108, 28, false, 9.5F);
            btnClearFolders.Visible = false;
            btnClearFolders.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnClearFolders.Margin = new Padding(0, 2, 0, 0);
            btnClearFolders.Click += ClearFoldersClick;
            locRow.Controls.Add(btnClearFolders, 1, 0);
            top.Controls.Add(locRow, 0, 3);

            lay.Controls.Add(top, 0, 0);

            TableLayoutPanel treeHead = new TableLayoutPanel();
            treeHead.Dock = DockStyle.Fill;
            treeHead.ColumnCount = 3;
            treeHead.RowCount = 1;
            treeHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            treeHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
            treeHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
            treeHead.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            treeHead.Margin = new Padding(0);
            treeHead.BackColor = Color.Transparent;
            Label treeTitle = new Label();
            treeTitle.Dock = DockStyle.Fill;
            treeTitle.AutoSize = false;
            treeTitle.TextAlign = ContentAlignment.MiddleLeft;
            treeTitle.AutoEllipsis = true;
            treeTitle.Font = UiFont(9.5F);
            treeTitle.ForeColor = TextGray;
            treeTitle.Text = "勾选要放进保险箱的内容；点开文件夹可继续选择子文件夹。";
            treeHead.Controls.Add(treeTitle, 0, 0);
            btnCheckAll = NewButton("全选", 90, 30, false, 9.5F);
            btnCheckAll.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnCheckAll.Margin = new Padding(0, 6, 8, 0);
            btnCheckAll.Click += CheckAllClick;
            treeHead.Controls.Add(btnCheckAll, 1, 0);
            btnUncheckAll = NewButton("取消全选", 90, 30, false, 9.5F);
            btnUncheckAll.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnUncheckAll.Margin = new Padding(0, 6, 0, 0);
            btnUncheckAll.Click += UncheckAllClick;
            treeHead.Controls.Add(btnUncheckAll, 2, 0);
            lay.Controls.Add(treeHead, 0, 1);

            // Check boxes select what gets encrypted. AfterCheck refreshes the summary and
            // navigation, and BeforeExpand loads a folder's children on its first expansion.
            tvScan = new TreeView();
            tvScan.Dock = DockStyle.Fill;
            tvScan.CheckBoxes = true;
            tvScan.FullRowSelect = true;
            tvScan.HideSelection = false;
            tvScan.ShowLines = true;
            tvScan.ShowRootLines = true;
            tvScan.ShowNodeToolTips = true;
            tvScan.Font = UiFont(10F);
            tvScan.BackColor = Color.White;
            tvScan.BorderStyle = BorderStyle.FixedSingle;
            tvScan.Margin = new Padding(0, 2, 0, 6);
            tvScan.AfterCheck += TreeAfterCheck;
            tvScan.BeforeExpand += TreeBeforeExpand;
            lay.Controls.Add(tvScan, 0, 2);

            TableLayoutPanel stats = new TableLayoutPanel();
            stats.Dock = DockStyle.Fill;
            stats.ColumnCount = 2;
            stats.RowCount = 1;
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
            stats.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            stats.Margin = new Padding(0);
            stats.BackColor = Color.Transparent;

            lblScanStatus = new Label();
            lblScanStatus.Dock = DockStyle.Fill;
            lblScanStatus.AutoSize = false;
            lblScanStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblScanStatus.Font = UiFont(10.5F, FontStyle.Bold);
            lblScanStatus.ForeColor = TextDark;
            lblScanStatus.AutoEllipsis = true;
            lblScanStatus.Text = "选一个盘，或点「添加文件夹…」选一个/多个文件夹，然后点「开始扫描」。";
            stats.Controls.Add(lblScanStatus, 0, 0);

            // Marquee bar, shown only while a scan runs (see SetScanBusy).
            pbScan = new ProgressBar();
            pbScan.Dock = DockStyle.Fill;
            pbScan.Style = ProgressBarStyle.Marquee;
            pbScan.Margin = new Padding(8, 15, 0, 15);
            pbScan.Visible = false;
            stats.Controls.Add(pbScan, 1, 0);

            lay.Controls.Add(stats, 0, 3);
            page.Controls.Add(lay);
            return page;
        }

        // ================================================================
        // 第 2 步：规划
        // ================================================================
        private Panel BuildPlanPage()
        {
            // Plan page: title, help text, the editable plan grid (one row per ContainerSpec), and
            // a bottom row with the validation message and two sizing buttons.
            Panel page = NewPage();

            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill;
            lay.ColumnCount = 1;
            lay.RowCount = 4;
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            lay.Margin = new Padding(0);
            lay.BackColor = Color.Transparent;

            Label title = NewTitle("第 2 步：规划加密文件（容器）");
            lay.Controls.Add(title, 0, 0);

            Label help = NewHelp("容器建好就占满设置的大小，所以要预留空间。要改大小：先点中一行，再点右下角蓝色按钮「设置选中行大小…」（也可以双击「大小」这一格，或右键点这一行）；窗口里可以选自动推荐、1.5 倍、2 倍或自己填。「大小(GB)」这一格也能直接输入数字。点行尾「删除」可以把这一行去掉。");
            help.Dock = DockStyle.Fill;
            lay.Controls.Add(help, 0, 1);

            // Users cannot add or delete rows directly; rows come only from BindPlanGrid.
            // EditOnKeystrokeOrF2 means a single click selects a row instead of starting an edit.
            gridPlan = new DataGridView();
            gridPlan.Dock = DockStyle.Fill;
            gridPlan.Margin = new Padding(0, 4, 0, 6);
            gridPlan.BackgroundColor = Color.White;
            gridPlan.BorderStyle = BorderStyle.FixedSingle;
            gridPlan.AllowUserToAddRows = false;
            gridPlan.AllowUserToDeleteRows = false;
            gridPlan.AllowUserToResizeRows = false;
            gridPlan.RowHeadersVisible = false;
            gridPlan.MultiSelect = false;
            gridPlan.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gridPlan.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            gridPlan.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            gridPlan.Font = UiFont(10F);
            gridPlan.RowTemplate.Height = 34;
            gridPlan.EnableHeadersVisualStyles = false;
            gridPlan.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridPlan.ColumnHeadersDefaultCellStyle.Font = UiFont(10F, FontStyle.Bold);
            gridPlan.ColumnHeadersDefaultCellStyle.BackColor = HeadBlue;
            gridPlan.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(24, 38, 66);
            gridPlan.ColumnHeadersDefaultCellStyle.SelectionBackColor = HeadBlue;
            gridPlan.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 6, 6, 6);
            gridPlan.DefaultCellStyle.Font = UiFont(10F);
            gridPlan.DefaultCellStyle.SelectionBackColor = Color.FromArgb(206, 226, 255);
            gridPlan.DefaultCellStyle.SelectionForeColor = Color.Black;
            gridPlan.DefaultCellStyle.BackColor = Color.White;
            gridPlan.DefaultCellStyle.ForeColor = TextDark;
            gridPlan.GridColor = Color.FromArgb(228, 232, 240);
            gridPlan.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

            // Columns must be added in the ColName…ColDelete order. Name and sources are
            // read-only, while container path, size and destination folder can be edited in place.
            AddTextColumn("保险箱名称", 120, true);
            AddTextColumn("源内容", 230, true);
            DataGridViewTextBoxColumn cPath = AddTextColumn("容器路径", 340, false);
            cPath.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            cPath.MinimumWidth = 240;
            DataGridViewTextBoxColumn cSize = AddTextColumn("大小(GB，可改)", 130, false);
            cSize.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            AddTextColumn("目标文件夹", 140, false);
            // Button column whose cells all show the same column text; GridContentClick reacts
            // only to clicks in this column.
            DataGridViewButtonColumn cDel = new DataGridViewButtonColumn();
            cDel.HeaderText = "操作";
            cDel.Name = "colDelete";
            cDel.Width = 68;
            cDel.ReadOnly = true;
            cDel.FlatStyle = FlatStyle.Flat;
            cDel.UseColumnTextForButtonValue = true;
            cDel.Text = "删除";
            gridPlan.Columns.Add(cDel);

            // Edits are committed into the spec in GridCellEndEdit, and GridDataError suppresses
            // the grid's default error dialog for bad cell values.
            gridPlan.CellEndEdit += GridCellEndEdit;
            gridPlan.CellDoubleClick += PlanCellDoubleClick;
            gridPlan.CellMouseDown += PlanCellMouseDown;
            gridPlan.CellContentClick += GridContentClick;
            gridPlan.DataError += GridDataError;
            gridPlan.ContextMenuStrip = BuildPlanContextMenu();
            lay.Controls.Add(gridPlan, 0, 2);

            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 3;
            actions.RowCount = 1;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 208F));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            actions.Margin = new Padding(0);
            actions.BackColor = Color.Transparent;

            // Placeholder text until ValidatePlan runs; UpdatePlanMessage rewrites it and its
            // color after every validation.
            lblPlanMsg = new Label();
            lblPlanMsg.Dock = DockStyle.Fill;
            lblPlanMsg.AutoSize = false;
            lblPlanMsg.Font = UiFont(9.5F, FontStyle.Bold);
            lblPlanMsg.ForeColor = DangerRed;
            lblPlanMsg.TextAlign = ContentAlignment.TopLeft;
            lblPlanMsg.Text = "还没有要放进保险箱的内容。请回到第 1 步勾选内容。";
            lblPlanMsg.Padding = new Padding(0, 4, 8, 0);
            actions.Controls.Add(lblPlanMsg, 0, 0);

            Button bSel = NewButton("设置选中行大小…", 180, 32, true, 9.5F);
            bSel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bSel.Margin = new Padding(0, 6, 10, 0);
            bSel.Click += SetSelectedSizeClick;
            actions.Controls.Add(bSel, 1, 0);

            Button bAll = NewButton("全部按推荐重设大小", 198, 32, false, 9.5F);
            bAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bAll.Margin = new Padding(0, 6, 0, 0);
            bAll.Click += ResetAllSizesClick;
            actions.Controls.Add(bAll, 2, 0);

            lay.Controls.Add(actions, 0, 3);
            page.Controls.Add(lay);
            return page;
        }

        /// <summary>
        /// Context menu whose items act on the grid's current row; PlanCellMouseDown moves the
        /// current cell on a right click so the menu targets the row that was clicked.
        /// </summary>
        private ContextMenuStrip BuildPlanContextMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Font = UiFont(10F);
            ToolStripMenuItem itSize = new ToolStripMenuItem("设置这一行的大小…");
            // The handler ignores its arguments, so passing null as sender is enough to reuse it
            // here.
            itSize.Click += (s, e) => SetSelectedSizeClick(null, EventArgs.Empty);
            m.Items.Add(itSize);
            ToolStripMenuItem itReset = new ToolStripMenuItem("按推荐大小重设这一行");
            itReset.Click += (s, e) => ResetSelectedRowSize();
            m.Items.Add(itReset);
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem itDel = new ToolStripMenuItem("删除这一行");
            itDel.Click += (s, e) => DeleteSelectedRow();
            m.Items.Add(itDel);
            return m;
        }

        /// <summary>
        /// NotSortable keeps grid row order equal to the order of specs; several handlers index
        /// specs by grid row index.
        /// </summary>
        private DataGridViewTextBoxColumn AddTextColumn(string header, int width, bool readOnly)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.HeaderText = header;
            c.Width = width;
            c.ReadOnly = readOnly;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            gridPlan.Columns.Add(c);
            return c;
        }

        // ================================================================
        // 第 3 步：口令
        // ================================================================
        private Panel BuildPasswordPage()
        {
            // Password page laid out with absolute positions inside a scrolling white panel;
            // PasswordPageResize stretches the text blocks and input boxes to the panel width.
            Panel page = NewPage();

            pwdScroll = new Panel();
            pwdScroll.Dock = DockStyle.Fill;
            pwdScroll.AutoScroll = true;
            pwdScroll.BackColor = Color.White;
            pwdScroll.Padding = new Padding(0);
            pwdScroll.Resize += PasswordPageResize;
            page.Controls.Add(pwdScroll);

            Label title = NewTitle("第 3 步：设置保险箱口令");
            title.Location = new Point(0, 0);
            pwdScroll.Controls.Add(title);

            lblPwdIntro = new Label();
            lblPwdIntro.AutoSize = false;
            lblPwdIntro.Location = new Point(0, 36);
            lblPwdIntro.Size = new Size(860, 26);
            lblPwdIntro.Font = UiFont(10F);
            lblPwdIntro.ForeColor = TextDark;
            lblPwdIntro.Text = "口令设好以后，每次打开保险箱都要输入。请设置一个你自己记得住、但别人猜不到的口令。";
            pwdScroll.Controls.Add(lblPwdIntro);

            pnlPwdWarn = new Panel();
            pnlPwdWarn.Location = new Point(0, 72);
            pnlPwdWarn.Size = new Size(860, 104);
            pnlPwdWarn.BackColor = Color.FromArgb(255, 242, 242);
            pnlPwdWarn.BorderStyle = BorderStyle.FixedSingle;
            pwdScroll.Controls.Add(pnlPwdWarn);

            lblPwdWarn = new Label();
            lblPwdWarn.Location = new Point(12, 8);
            lblPwdWarn.Size = new Size(836, 88);
            lblPwdWarn.AutoSize = false;
            lblPwdWarn.Font = UiFont(10.5F, FontStyle.Bold);
            lblPwdWarn.ForeColor = DangerRed;
            // The warning text claims a fixed count of containers sharing the passphrase; it is
            // not computed from specs.
            lblPwdWarn.Text = "⚠ 请务必记住下面三件事：\r\n"
                            + "• 6 个保险箱共用这一个口令。\r\n"
                            + "• 忘记口令 = 数据永久丢失，任何人都帮不了你。\r\n"
                            + "• 不要存在电脑里、不要拍照、不要发微信。";
            pnlPwdWarn.Controls.Add(lblPwdWarn);

            Label l1 = NewFieldLabel("口令（至少 12 位，建议 20 位以上）：");
            l1.Location = new Point(0, 190);
            pwdScroll.Controls.Add(l1);

            // Both boxes mask input and cap it at 200 characters (see NewPasswordBox).
            txtPwd = NewPasswordBox();
            txtPwd.Location = new Point(0, 218);
            txtPwd.Size = new Size(460, 34);
            // Both boxes and the written-down checkbox share PasswordChanged, so strength, match
            // feedback and the Next button are recomputed on any change.
            txtPwd.TextChanged += PasswordChanged;
            pwdScroll.Controls.Add(txtPwd);

            chkShowPwd = new CheckBox();
            chkShowPwd.Text = "显示口令";
            chkShowPwd.AutoSize = true;
            chkShowPwd.Font = UiFont(10F);
            chkShowPwd.ForeColor = TextDark;
            chkShowPwd.Location = new Point(476, 224);
            chkShowPwd.CheckedChanged += ShowPasswordChanged;
            pwdScroll.Controls.Add(chkShowPwd);

            Label l2 = NewFieldLabel("再输一遍同样的口令：");
            l2.Location = new Point(0, 264);
            pwdScroll.Controls.Add(l2);

            txtPwd2 = NewPasswordBox();
            txtPwd2.Location = new Point(0, 292);
            txtPwd2.Size = new Size(460, 34);
            txtPwd2.TextChanged += PasswordChanged;
            pwdScroll.Controls.Add(txtPwd2);

            lblStrength = new Label();
            lblStrength.AutoSize = true;
            lblStrength.Font = UiFont(10.5F, FontStyle.Bold);
            lblStrength.ForeColor = TextGray;
            lblStrength.Location = new Point(0, 334);
            lblStrength.Text = "还没有输入口令。";
            pwdScroll.Controls.Add(lblStrength);

            lblMatch = new Label();
            lblMatch.AutoSize = true;
            lblMatch.Font = UiFont(10.5F, FontStyle.Bold);
            lblMatch.ForeColor = TextGray;
            lblMatch.Location = new Point(0, 362);
            lblMatch.Text = "";
            pwdScroll.Controls.Add(lblMatch);

            chkWritten = new CheckBox();
            chkWritten.Text = "我已经把口令抄在纸上，知道忘记就永久打不开";
            chkWritten.AutoSize = true;
            chkWritten.Font = UiFont(10.5F, FontStyle.Bold);
            chkWritten.ForeColor = TextDark;
            chkWritten.Location = new Point(0, 396);
            chkWritten.CheckedChanged += PasswordChanged;
            pwdScroll.Controls.Add(chkWritten);

            lblPwdTip = new Label();
            lblPwdTip.AutoSize = false;
            lblPwdTip.Location = new Point(0, 430);
            lblPwdTip.Size = new Size(860, 52);
            lblPwdTip.Font = UiFont(9.5F);
            lblPwdTip.ForeColor = TextGray;
            lblPwdTip.Text = "小提示：用 4 个不相关的词拼起来（比如「海豚 台灯 雨伞 石头」），又长又好记。口令只保存在你的脑子里，程序不会保存它。";
            pwdScroll.Controls.Add(lblPwdTip);

            return page;
        }

        /// <summary>
        /// Text blocks take the panel width minus 24 (at least 600), and input boxes take that
        /// minus 220, clamped to 280–480. Example: client width 900 → w = 876, input width 656
        /// clamped to 480, and the show-password box moves to x = 496.
        /// </summary>
        private void PasswordPageResize(object sender, EventArgs e)
        {
            if (pwdScroll == null || lblPwdIntro == null) return;
            int w = pwdScroll.ClientSize.Width - 24;
            if (w < 600) w = 600;
            lblPwdIntro.Width = w;
            pnlPwdWarn.Width = w;
            lblPwdWarn.Width = w - 24;
            lblPwdTip.Width = w;
            int inputWidth = w - 220;
            if (inputWidth > 480) inputWidth = 480;
            if (inputWidth < 280) inputWidth = 280;
            txtPwd.Width = inputWidth;
            txtPwd2.Width = inputWidth;
            chkShowPwd.Left = inputWidth + 16;
        }

        // ================================================================
        // 第 4 步：执行
        // ================================================================
        private Panel BuildRunPage()
        {
            // Run page, in seven rows: title, help, start/cancel row, phase/detail/progress block,
            // log heading, the log, and a final block with the summary and shortcut install
            // controls.
            Panel page = NewPage();

            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill;
            lay.ColumnCount = 1;
            lay.RowCount = 7;
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 136F));
            lay.Margin = new Padding(0);
            lay.BackColor = Color.Transparent;

            Label title = NewTitle("第 4 步：开始加密（请耐心等待，不要关窗口）");
            lay.Controls.Add(title, 0, 0);

            Label help = NewHelp("加密文件建好就会占满设置的大小。加密过程中请保持电脑开着、不要关窗口；结束后原来的文件夹会先校验、通过后才删除。");
            help.Dock = DockStyle.Fill;
            lay.Controls.Add(help, 0, 1);

            FlowLayoutPanel runRow = NewFlow();
            // Start and Cancel enabled states are recomputed by RefreshNav on step 3; Cancel
            // starts disabled and is enabled only while workRunning.
            btnStart = NewButton("开始加密", 190, 48, true, 12F);
            btnStart.Click += StartRunClick;
            runRow.Controls.Add(btnStart);
            btnCancelRun = NewButton("取消", 130, 48, false, 11F);
            btnCancelRun.Enabled = false;
            btnCancelRun.Click += CancelRunClick;
            runRow.Controls.Add(btnCancelRun);
            lblRunCount = new Label();
            lblRunCount.AutoSize = true;
            lblRunCount.Font = UiFont(10F);
            lblRunCount.ForeColor = TextGray;
            lblRunCount.Margin = new Padding(16, 17, 0, 0);
            lblRunCount.Text = "共 0 个保险箱";
            runRow.Controls.Add(lblRunCount);
            lay.Controls.Add(runRow, 0, 2);

            TableLayoutPanel statusHead = new TableLayoutPanel();
            statusHead.Dock = DockStyle.Fill;
            statusHead.ColumnCount = 1;
            statusHead.RowCount = 3;
            statusHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            statusHead.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            statusHead.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            statusHead.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            statusHead.Margin = new Padding(0);
            statusHead.BackColor = Color.Transparent;

            lblPhase = new Label();
            lblPhase.AutoSize = true;
            lblPhase.Font = UiFont(11F, FontStyle.Bold);
            lblPhase.ForeColor = TextDark;
            lblPhase.Text = "还没有开始。";
            statusHead.Controls.Add(lblPhase, 0, 0);

            lblDetail = new Label();
            lblDetail.Dock = DockStyle.Fill;
            lblDetail.AutoSize = false;
            lblDetail.Font = UiFont(9.5F);
            lblDetail.ForeColor = TextGray;
            lblDetail.AutoEllipsis = true;
            lblDetail.TextAlign = ContentAlignment.MiddleLeft;
            statusHead.Controls.Add(lblDetail, 0, 1);

            pbMain = new ProgressBar();
            pbMain.Dock = DockStyle.Fill;
            pbMain.Minimum = 0;
            pbMain.Maximum = 100;
            pbMain.Value = 0;
            pbMain.Margin = new Padding(0, 4, 0, 6);
            statusHead.Controls.Add(pbMain, 0, 2);
            lay.Controls.Add(statusHead, 0, 3);

            Label logHead = NewHelp("处理日志（出问题时可以往上翻看）：");
            logHead.Dock = DockStyle.Fill;
            logHead.Font = UiFont(9F, FontStyle.Bold);
            logHead.ForeColor = Color.FromArgb(70, 80, 100);
            lay.Controls.Add(logHead, 0, 4);

            // Read-only, non-wrapping log; AppendLog adds timestamped lines and trims the text
            // once it grows past 300,000 characters.
            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.WordWrap = false;
            txtLog.Font = UiFont(9F);
            txtLog.BackColor = Color.FromArgb(250, 251, 253);
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.Margin = new Padding(0, 2, 0, 8);
            lay.Controls.Add(txtLog, 0, 5);

            TableLayoutPanel finalBox = new TableLayoutPanel();
            finalBox.Dock = DockStyle.Fill;
            finalBox.ColumnCount = 1;
            finalBox.RowCount = 2;
            finalBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            finalBox.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            finalBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            finalBox.Margin = new Padding(0);
            finalBox.BackColor = Color.Transparent;

            lblSummary = new Label();
            lblSummary.Dock = DockStyle.Fill;
            lblSummary.AutoSize = false;
            lblSummary.Font = UiFont(10F, FontStyle.Bold);
            lblSummary.ForeColor = TextDark;
            lblSummary.TextAlign = ContentAlignment.TopLeft;
            lblSummary.Text = "";
            finalBox.Controls.Add(lblSummary, 0, 0);

            // Shortcut-name label, text box, install button and hint stay hidden until
            // ExecutionFinished reveals them.
            FlowLayoutPanel instRow = NewFlow();
            instRow.Padding = new Padding(0, 4, 0, 0);

            lblShortcutName = new Label();
            lblShortcutName.Text = "桌面快捷方式名字：";
            lblShortcutName.AutoSize = true;
            lblShortcutName.Font = UiFont(10F, FontStyle.Bold);
            lblShortcutName.ForeColor = TextDark;
            lblShortcutName.Margin = new Padding(0, 18, 6, 0);
            lblShortcutName.Visible = false;
            instRow.Controls.Add(lblShortcutName);

            // Every keystroke refreshes the hint that previews the shortcut names derived from
            // this text.
            txtShortcutName = new TextBox();
            txtShortcutName.Width = 130;
            txtShortcutName.Font = UiFont(10F);
            txtShortcutName.Margin = new Padding(0, 14, 14, 0);
            txtShortcutName.Visible = false;
            txtShortcutName.TextChanged += ShortcutNameChanged;
            instRow.Controls.Add(txtShortcutName);

            btnInstall = NewButton("安装一键开关（在桌面生成快捷方式）", 320, 46, true, 10.5F);
            btnInstall.Visible = false;
            btnInstall.Click += InstallClick;
            instRow.Controls.Add(btnInstall);

            lblInstHint = new Label();
            lblInstHint.Text = "";
            lblInstHint.AutoSize = true;
            lblInstHint.Font = UiFont(9.5F);
            lblInstHint.ForeColor = TextGray;
            lblInstHint.Margin = new Padding(14, 18, 0, 0);
            lblInstHint.Visible = false;
            instRow.Controls.Add(lblInstHint);

            finalBox.Controls.Add(instRow, 0, 1);
            lay.Controls.Add(finalBox, 0, 6);

            page.Controls.Add(lay);
            return page;
        }

        // ================================================================
        // UI 构件与小工具
        // ================================================================
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private static readonly Color TextDark = Color.FromArgb(32, 44, 66);
        private static readonly Color TextGray = Color.FromArgb(96, 104, 118);
        private static readonly Color SoftGray = Color.FromArgb(243, 245, 248);
        private static readonly Color DangerRed = Color.FromArgb(196, 32, 32);
        private static readonly Color OkGreen = Color.FromArgb(20, 122, 60);
        private static readonly Color WarnOrange = Color.FromArgb(186, 108, 0);
        private static readonly Color PendingGray = Color.FromArgb(235, 238, 243);
        private static readonly Color RowBad = Color.FromArgb(255, 226, 226);
        private static readonly Color HeadBlue = Color.FromArgb(232, 240, 254);

        /// <summary>
        /// Step titles in page order; the index matches step, stepLabels and pagePanels.
        /// </summary>
        private static readonly string[] StepNames = { "1. 扫描", "2. 规划", "3. 口令", "4. 执行" };

        /// <summary>
        /// Uses the system message-box font family when it can be read and falls back to the
        /// generic sans-serif family. A new Font is created on every call.
        /// </summary>
        private static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            FontFamily family = null;
            try { family = SystemFonts.MessageBoxFont.FontFamily; }
            catch (Exception) { family = null; }
            if (family == null) family = FontFamily.GenericSansSerif;
            return new Font(family, size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Pages start hidden; SetStep makes the current one visible.
        /// </summary>
        private static Panel NewPage()
        {
            return new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(22, 14, 22, 12),
                Visible = false,
                Margin = new Padding(0)
            };
        }

        private static Label NewTitle(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = UiFont(13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(24, 38, 66),
                Margin = new Padding(0, 0, 0, 4)
            };
        }

        private static Label NewHelp(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = UiFont(10F),
                ForeColor = TextGray
            };
        }

        private static Label NewFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = UiFont(10.5F, FontStyle.Bold),
                ForeColor = TextDark
            };
        }

        private static FlowLayoutPanel NewFlow()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Flat-styled button in one of two palettes. Flat buttons keep their colors when disabled,
        /// so StylePrimaryState repaints primary buttons when their Enabled state changes.
        /// </summary>
        private static Button NewButton(string text, int width, int height, bool primary, float fontSize)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = height;
            b.Font = UiFont(fontSize, primary ? FontStyle.Bold : FontStyle.Regular);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.UseVisualStyleBackColor = false;
            b.Margin = new Padding(0, 0, 10, 0);
            b.Cursor = Cursors.Hand;
            if (primary)
            {
                b.BackColor = Accent;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Color.FromArgb(28, 74, 186);
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 116, 246);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(26, 72, 180);
            }
            else
            {
                b.BackColor = Color.FromArgb(244, 246, 250);
                b.ForeColor = Color.FromArgb(36, 46, 66);
                b.FlatAppearance.BorderColor = Color.FromArgb(198, 205, 216);
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(233, 239, 249);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(218, 228, 244);
            }
            return b;
        }

        /// <summary>
        /// Masked with a bullet character; ShowPasswordChanged swaps it for '\0' to reveal the
        /// text.
        /// </summary>
        private static TextBox NewPasswordBox()
        {
            return new TextBox
            {
                PasswordChar = '●',
                Font = UiFont(12F),
                BorderStyle = BorderStyle.FixedSingle,
                MaxLength = 200
            };
        }

        // ================================================================
        // 消息框：不依赖额外 Owner，避免“无外部父窗口”异常
        // ================================================================
        private void Msg(string title, string text, MessageBoxIcon icon)
        {
            // Uses this form as owner only when its handle exists and it is not disposed,
            // otherwise shows an ownerless box. Any exception from showing the box is swallowed,
            // so a failed message never ends the program.
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    MessageBox.Show(this, text, title, MessageBoxButtons.OK, icon);
                else
                    MessageBox.Show(text, title, MessageBoxButtons.OK, icon);
            }
            catch (Exception) { /* 兜底：窗口弹不出来也不能让程序崩 */ }
        }

        private void ShowError(string text) { Msg("出错了", text, MessageBoxIcon.Error); }
        private void ShowWarn(string text) { Msg("请注意", text, MessageBoxIcon.Warning); }
        private void ShowInfo(string text) { Msg("提示", text, MessageBoxIcon.Information); }

        /// <summary>
        /// Runs the action on the UI thread. Before the form's handle exists it runs inline on the
        /// caller; from another thread it posts with BeginInvoke and returns at once, so workers
        /// never wait for the UI. Calls posted from one thread run in the order they were posted,
        /// which keeps log lines and the final "finished" callbacks in sequence. Actions arriving
        /// after the form is disposed are dropped, including the disposal races caught below.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (action == null) return;
            try
            {
                if (IsDisposed) return;
                if (!IsHandleCreated) { action(); return; }
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ================================================================
        // 向导步骤
        // ================================================================
        private void SetStep(int newStep)
        {
            // Clamps to 0–3. Entering step 1 always rebuilds the plan from the tree's current
            // check marks, which also happens when coming back from step 2; edits survive through
            // the spec reuse in BuildPlanFromScan.
            if (newStep < 0) newStep = 0;
            if (newStep > 3) newStep = 3;
            int previous = step;
            step = newStep;
            if (step == 1) BuildPlanFromScan();
            if (step == 3) UpdateRunCountLabel();
            for (int i = 0; i < 4; i++)
                if (pagePanels[i] != null) pagePanels[i].Visible = (i == step);
            UpdateStepHeader();
            RefreshNav();
            // On the password page the caret goes to the first password box.
            if (step == 2 && txtPwd != null) txtPwd.Focus();
            // On the run page the log scrolls to its last line.
            if (step == 3 && txtLog != null)
            {
                txtLog.SelectionStart = txtLog.TextLength;
                txtLog.ScrollToCaret();
            }
            // Moving from the plan to the password page revalidates, so planError, row colors and
            // free-space figures reflect the moment the plan was left.
            if (previous == 1 && step == 2) ValidatePlan();
        }

        /// <summary>
        /// The current step shows a diamond on the accent color, earlier steps show a check mark in
        /// green, and later steps stay gray. Arrow i turns green once step i is behind the user (i
        /// &lt; step).
        /// </summary>
        private void UpdateStepHeader()
        {
            for (int i = 0; i < 4; i++)
            {
                Label l = stepLabels[i];
                if (l == null) continue;
                if (i == step)
                {
                    l.Text = "◆ " + StepNames[i];
                    l.BackColor = Accent;
                    l.ForeColor = Color.White;
                }
                else if (i < step)
                {
                    l.Text = "✔ " + StepNames[i];
                    l.BackColor = Color.FromArgb(226, 242, 230);
                    l.ForeColor = OkGreen;
                }
                else
                {
                    l.Text = StepNames[i];
                    l.BackColor = PendingGray;
                    l.ForeColor = TextGray;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                if (stepArrows[i] != null)
                    stepArrows[i].ForeColor = (i < step) ? OkGreen : Color.FromArgb(176, 184, 198);
            }
        }

        /// <summary>
        /// True while either a scan or a migration thread is active; navigation clicks do nothing
        /// while busy.
        /// </summary>
        private bool Busy()
        {
            return scanRunning || workRunning;
        }

        /// <summary>
        /// Repaints a flat primary button as active blue or washed-out gray, because Enabled alone
        /// does not change a flat button's colors.
        /// </summary>
        private static void StylePrimaryState(Button button, bool enabled)
        {
            if (button == null) return;
            if (enabled)
            {
                button.BackColor = Accent;
                button.ForeColor = Color.White;
                button.FlatAppearance.BorderColor = Color.FromArgb(28, 74, 186);
            }
            else
            {
                button.BackColor = Color.FromArgb(203, 210, 222);
                button.ForeColor = Color.FromArgb(242, 244, 248);
                button.FlatAppearance.BorderColor = Color.FromArgb(188, 196, 210);
            }
        }

        /// <summary>
        /// Single place that derives footer and run-button state from the form's fields; callers
        /// change state first and call this afterwards. Back is hidden on step 0 and disabled for
        /// good once a run has started or finished.
        /// </summary>
        private void RefreshNav()
        {
            if (btnNext == null) return;
            bool busy = Busy();
            btnBack.Visible = step > 0;
            btnBack.Enabled = step > 0 && !busy && !workRunning && !executionDone;
            // On the last page Next becomes a finish button, enabled only after the run has ended;
            // clicking it closes the form.
            if (step == 3)
            {
                btnNext.Text = "完成";
                btnNext.Enabled = executionDone && !workRunning;
            }
            else
            {
                btnNext.Text = "下一步 ▶";
                btnNext.Enabled = !busy && CanGoNext();
            }
            StylePrimaryState(btnNext, btnNext.Enabled);
            if (step == 3)
            {
                // Start needs a non-empty plan and an engine, and is never re-enabled after a run
                // (executionDone).
                btnStart.Enabled = !workRunning && !executionDone && specs.Count > 0 && AppServices.Engine != null;
                btnCancelRun.Enabled = workRunning;
                StylePrimaryState(btnStart, btnStart.Enabled);
            }
            if (btnInstall != null && btnInstall.Visible)
                StylePrimaryState(btnInstall, btnInstall.Enabled);

            // The hint turns red whenever HintError reports a blocking problem on the current
            // step.
            lblFooterHint.Text = CurrentHint();
            lblFooterHint.ForeColor = HintError() ? DangerRed : TextGray;
        }

        /// <summary>
        /// Red-hint conditions: a finished scan with nothing checked, a plan error, or a password
        /// problem. The run page never shows a red hint.
        /// </summary>
        private bool HintError()
        {
            if (step == 0) return (!scanRunning && scanDone && ScanCheckedCount() == 0);
            if (step == 1) return !string.IsNullOrEmpty(planError);
            if (step == 2) return PasswordProblem() != null;
            return false;
        }

        /// <summary>
        /// Footer text for the current step; on the run page it depends on whether the run has not
        /// started, is running or has ended.
        /// </summary>
        private string CurrentHint()
        {
            if (step == 0)
            {
                if (scanRunning) return "正在扫描，请稍等…（文件多的时候要等一会儿）";
                if (!scanDone) return "先选一个盘，或点「添加文件夹…」选一个或多个文件夹，然后点「开始扫描」。";
                int c = ScanCheckedCount();
                if (c == 0) return "扫描完成。请在下面勾选要放进保险箱的内容（可以勾多个，点开文件夹还能选子文件夹）。";
                return "已经勾选 " + c + " 项，点「下一步」继续。";
            }
            if (step == 1)
            {
                if (!string.IsNullOrEmpty(planError)) return planError;
                if (specs.Count == 0) return "还没有要加密的内容，请回到第 1 步勾选。";
                return "空间检查通过。确认每一行的路径和大小后，点「下一步」继续。";
            }
            if (step == 2)
            {
                string p = PasswordProblem();
                if (p != null) return p;
                return "口令两次输入一致，并且已经确认抄写。点「下一步」继续。";
            }
            if (workRunning) return "正在加密，请不要关闭窗口。点「取消」会在当前这个保险箱做完后停止。";
            if (!executionDone) return "点上面的「开始加密」开始。加密过程中请保持电脑开着。";
            return "已经结束。可以点「安装一键开关」，或者点「完成」关闭窗口。";
        }

        /// <summary>
        /// Step 1 calls ValidatePlan here, so each RefreshNav on that page re-reads free space and
        /// repaints row colors as a side effect.
        /// </summary>
        private bool CanGoNext()
        {
            if (step == 0)
            {
                if (scanRunning || !scanDone) return false;
                return ScanCheckedCount() > 0;
            }
            if (step == 1)
            {
                ValidatePlan();
                return string.IsNullOrEmpty(planError);
            }
            if (step == 2)
            {
                return PasswordProblem() == null;
            }
            return executionDone && !workRunning;
        }

        /// <summary>
        /// Mirrors CanGoNext, giving the reason shown in a warning box when Next is clicked while
        /// blocked.
        /// </summary>
        private string NextBlockedReason()
        {
            if (step == 0)
            {
                if (scanRunning) return "正在扫描，请等扫描完成。";
                if (!scanDone) return "请先点「开始扫描」。";
                return "请至少勾选一项要放进保险箱的内容。";
            }
            if (step == 1)
            {
                string r = planError;
                if (string.IsNullOrEmpty(r)) r = "请先把规划检查通过。";
                return r;
            }
            if (step == 2)
            {
                string r = PasswordProblem();
                if (r == null) r = "请先设置口令。";
                return r;
            }
            return "请先完成加密。";
        }

        /// <summary>
        /// Next is re-checked here because CanGoNext can change between the last refresh and the
        /// click. On step 3 the button closes the form, which goes through MainForm_FormClosing.
        /// </summary>
        private void NextClick(object sender, EventArgs e)
        {
            if (Busy()) return;
            if (step < 3)
            {
                if (!CanGoNext())
                {
                    ShowWarn(NextBlockedReason());
                    return;
                }
                SetStep(step + 1);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Back is refused once a run has started or finished, so the plan and passphrase cannot
        /// change under a completed run.
        /// </summary>
        private void BackClick(object sender, EventArgs e)
        {
            if (Busy()) return;
            if (workRunning || executionDone) return;
            SetStep(step - 1);
        }

        // ================================================================
        // 硬盘下拉框
        // ================================================================
        private sealed class DriveItem
        {
            /// <summary>
            /// Drive root, for example "D:\", used as the scan root when no custom folders are
            /// chosen; Text is the combo display string that ToString returns.
            /// </summary>
            public string Path;
            public string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Lists only fixed drives that report ready; a drive that throws while being queried is
        /// skipped. Setting SelectedIndex to 0 raises DriveChanged, which writes the initial
        /// location text.
        /// </summary>
        private void LoadDrives()
        {
            try
            {
                cboDrive.Items.Clear();
                DriveInfo[] all = DriveInfo.GetDrives();
                int count = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    DriveInfo d = all[i];
                    try
                    {
                        if (d.DriveType != DriveType.Fixed) continue;
                        if (!d.IsReady) continue;
                        DriveItem it = new DriveItem();
                        it.Path = d.Name;
                        it.Text = d.Name + "   可用 " + Format.Size(d.AvailableFreeSpace)
                                  + " / 共 " + Format.Size(d.TotalSize);
                        cboDrive.Items.Add(it);
                        count++;
                    }
                    catch (Exception) { }
                }
                if (count > 0)
                {
                    cboDrive.SelectedIndex = 0;
                }
                else
                {
                    lblScanStatus.Text = "没有找到固定硬盘。请点「添加文件夹…」选择文件夹。";
                    lblScanStatus.ForeColor = DangerRed;
                }
            }
            catch (Exception ex)
            {
                lblScanStatus.Text = "读取硬盘列表失败：" + ex.Message;
                lblScanStatus.ForeColor = DangerRed;
            }
            RefreshScanLocationSummary();
        }

        /// <summary>
        /// Ignored during a scan. When custom folders exist they take precedence, so the status
        /// line is left alone.
        /// </summary>
        private void DriveChanged(object sender, EventArgs e)
        {
            if (scanRunning) return;
            RefreshScanLocationSummary();
            if (customFolders.Count == 0)
            {
                string p = CurrentDrivePath();
                if (!string.IsNullOrEmpty(p))
                    SetScanStatus("当前扫描位置：整盘 " + p + "。点「开始扫描」开始。", false);
            }
        }

        private string CurrentDrivePath()
        {
            DriveItem d = (cboDrive == null) ? null : (cboDrive.SelectedItem as DriveItem);
            return (d == null) ? null : d.Path;
        }

        /// <summary>
        /// Without custom folders it describes the whole-drive scan. With them it lists at most
        /// three paths separated by "；" and appends "；……" when there are more; for five folders,
        /// the first three are shown followed by the ellipsis.
        /// </summary>
        private void RefreshScanLocationSummary()
        {
            if (lblScanLocations == null) return;
            bool hasCustom = (customFolders.Count > 0);
            if (btnClearFolders != null) btnClearFolders.Visible = hasCustom;
            if (cboDrive != null) cboDrive.Enabled = (!hasCustom && !scanRunning);
            if (!hasCustom)
            {
                string p = CurrentDrivePath();
                lblScanLocations.Text = string.IsNullOrEmpty(p)
                    ? "当前：未选择位置。点「添加文件夹…」选择要扫描的文件夹。"
                    : "当前：扫描整盘 " + p + "（如果只想扫描某个文件夹，请点「添加文件夹…」）";
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("已选 ").Append(customFolders.Count).Append(" 个文件夹：");
            int show = customFolders.Count < 3 ? customFolders.Count : 3;
            for (int i = 0; i < show; i++)
            {
                if (i > 0) sb.Append("；");
                sb.Append(customFolders[i]);
            }
            if (customFolders.Count > show) sb.Append("；……");
            lblScanLocations.Text = sb.ToString();
        }

        /// <summary>
        /// Custom folders win outright; otherwise the selected drive is the only root. The result
        /// is empty when neither exists.
        /// </summary>
        private List<string> GetScanRoots()
        {
            List<string> roots = new List<string>();
            if (customFolders.Count > 0)
            {
                for (int i = 0; i < customFolders.Count; i++) roots.Add(customFolders[i]);
                return roots;
            }
            string drive = CurrentDrivePath();
            if (!string.IsNullOrEmpty(drive)) roots.Add(drive);
            return roots;
        }

        // ================================================================
        // 浏览文件夹
        // ================================================================
        private void BrowseClick(object sender, EventArgs e)
        {
            if (scanRunning) return;
            try
            {
                // The picker starts from the current folder list. On OK its SelectedFolders
                // replaces customFolders entirely, so an empty result clears the selection; on
                // cancel nothing changes.
                using (FolderPickerForm fp = new FolderPickerForm(customFolders))
                {
                    if (fp.ShowDialog(this) != DialogResult.OK) return;
                    customFolders = new List<string>(fp.SelectedFolders);
                    RefreshScanLocationSummary();
                    if (customFolders.Count == 0)
                        SetScanStatus("没有选择任何文件夹。请点「添加文件夹…」重新选择。", false);
                    else
                        SetScanStatus("已选 " + customFolders.Count + " 个文件夹。点「开始扫描」开始。", false);
                    RefreshNav();
                }
            }
            catch (Exception ex) { ShowError("打开文件夹选择窗口失败：" + ex.Message); }
        }

        /// <summary>
        /// Dropping all custom folders re-enables the drive combo, and the next scan covers the
        /// whole selected drive.
        /// </summary>
        private void ClearFoldersClick(object sender, EventArgs e)
        {
            if (scanRunning) return;
            customFolders.Clear();
            RefreshScanLocationSummary();
            string drive = CurrentDrivePath();
            if (string.IsNullOrEmpty(drive))
                SetScanStatus("已清除已选文件夹。请点「添加文件夹…」选择文件夹。", false);
            else
                SetScanStatus("已清除已选文件夹。现在会扫描整盘 " + drive + "。", false);
            RefreshNav();
        }

        // ================================================================
        // 扫描（后台线程，不卡界面）
        // ================================================================
        private void ScanClick(object sender, EventArgs e)
        {
            // Checks that the engine exists, collects roots and keeps those that exist. It resets
            // the tree and scan totals, then scans each remaining root on a background thread and
            // adds one root node per root as results arrive.
            if (scanRunning) return;
            if (AppServices.Engine == null)
            {
                ShowError("程序没有正确初始化（引擎为空），无法扫描。请联系技术人员。");
                return;
            }
            List<string> roots = GetScanRoots();
            if (roots.Count == 0)
            {
                ShowWarn("请先选择一个盘，或点「添加文件夹…」选一个或多个文件夹。");
                return;
            }
            // Missing roots are skipped with a warning; the scan is aborted only when none of the
            // roots exist.
            List<string> valid = new List<string>();
            StringBuilder bad = new StringBuilder();
            for (int i = 0; i < roots.Count; i++)
            {
                string root = roots[i];
                bool exists;
                try { exists = Directory.Exists(root); } catch (Exception) { exists = false; }
                if (exists) valid.Add(root);
                else
                {
                    if (bad.Length > 0) bad.Append("\r\n");
                    bad.Append(root);
                }
            }
            if (valid.Count == 0)
            {
                ShowError("这些位置找不到或无法访问：\r\n" + bad.ToString() + "\r\n\r\n请重新选择。");
                return;
            }
            if (bad.Length > 0)
                ShowWarn("下面这些位置找不到，已跳过：\r\n" + bad.ToString());

            // The previous tree and totals are discarded before the thread starts; lazy scans
            // still running for old nodes find those nodes detached and drop their results.
            tvScan.Nodes.Clear();
            treeLoadedNodes.Clear();
            lastScanItems.Clear();
            lastScanBytes = 0;
            lastScanRootCount = 0;
            scanDone = false;
            scanRunning = true;
            SetScanBusy(true);
            SetScanStatus("正在扫描…（文件多的时候要等一会儿）", false);
            RefreshNav();

            // The thread works on a private copy of the roots, so later edits to customFolders
            // cannot affect a running scan.
            List<string> rootsSnapshot = new List<string>(valid);
            // scanMode true routes the engine's log and progress messages to the scan status line
            // instead of the run page.
            UiSink sink = new UiSink(this, true);
            scanThread = new Thread(() =>
            {
                try
                {
                    // Roots are scanned one after another. A failure on one root is logged and the
                    // loop continues with the next root.
                    for (int i = 0; i < rootsSnapshot.Count; i++)
                    {
                        string root = rootsSnapshot[i];
                        try
                        {
                            List<ScanItem> items = AppServices.Engine.Scan(root, sink);
                            // The root's totals are computed on the worker thread from the
                            // engine's items; only the finished node data crosses to the UI
                            // thread.
                            ScanItem rootItem = BuildRootScanItem(root, items);
                            // A fresh list is handed to the UI thread, so the posted callback does
                            // not share the engine's returned list.
                            List<ScanItem> snapshot = (items == null)
                                ? new List<ScanItem>() : new List<ScanItem>(items);
                            RunOnUi(() => AddScanRootNode(rootItem, snapshot));
                        }
                        catch (Exception ex)
                        {
                            string message = root + "：" + ex.Message;
                            RunOnUi(() => AppendLog("扫描失败：" + message));
                        }
                    }
                    // Posted after every AddScanRootNode post from this thread, so it runs after
                    // all roots are in the tree.
                    RunOnUi(() => ScanFinishedAll());
                }
                catch (Exception ex)
                {
                    Exception captured = ex;
                    RunOnUi(() => ScanFinishedError(captured));
                }
            });
            // Background thread, so it does not keep the process alive after the window closes.
            scanThread.IsBackground = true;
            scanThread.Name = "VaultScan";
            scanThread.Start();
        }

        /// <summary>
        /// Enables or disables every scan control together; the tree is disabled during a scan so
        /// check marks cannot change while results are arriving.
        /// </summary>
        private void SetScanBusy(bool busy)
        {
            scanRunning = busy;
            if (cboDrive != null) cboDrive.Enabled = (!busy && customFolders.Count == 0);
            if (btnBrowse != null) btnBrowse.Enabled = !busy;
            if (btnScan != null)
            {
                btnScan.Enabled = !busy;
                btnScan.Text = busy ? "正在扫描…" : "开始扫描";
            }
            if (btnClearFolders != null) btnClearFolders.Enabled = !busy;
            if (btnCheckAll != null) btnCheckAll.Enabled = !busy;
            if (btnUncheckAll != null) btnUncheckAll.Enabled = !busy;
            if (tvScan != null) tvScan.Enabled = !busy;
            if (pbScan != null)
            {
                if (busy)
                {
                    // The bar goes through Blocks with Value 0 before switching to Marquee, then
                    // is shown; when idle it is reset the same way and hidden.
                    pbScan.Style = ProgressBarStyle.Blocks;
                    pbScan.Value = 0;
                    pbScan.Style = ProgressBarStyle.Marquee;
                    pbScan.Visible = true;
                }
                else
                {
                    pbScan.Style = ProgressBarStyle.Blocks;
                    pbScan.Value = 0;
                    pbScan.Visible = false;
                }
            }
            RefreshNav();
        }

        /// <summary>
        /// Builds the synthetic node item for a scan root. Its name is the last path segment, with
        /// trailing separators trimmed first, and its bytes and files are sums over the engine's
        /// items, skipping nulls. Example: "D:\Photos\" → "Photos". For a drive root like "D:\",
        /// trimming gives "D:", which has no file name, so the full root stays the label.
        /// </summary>
        private static ScanItem BuildRootScanItem(string root, List<ScanItem> items)
        {
            ScanItem it = new ScanItem();
            it.Path = root;
            it.IsDir = true;
            string displayName = root;
            try
            {
                string trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string leaf = Path.GetFileName(trimmed);
                if (!string.IsNullOrEmpty(leaf)) displayName = leaf;
            }
            catch (Exception) { displayName = root; }
            it.Name = displayName;
            long bytes = 0;
            int files = 0;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ScanItem c = items[i];
                    if (c == null) continue;
                    bytes += c.Bytes;
                    files += c.Files;
                }
            }
            it.Bytes = bytes;
            it.Files = files;
            return it;
        }

        /// <summary>
        /// Label text: the name, or the path's file name, or a fixed placeholder when both are
        /// empty. Folders add size and file count with thousands separators; files add size only.
        /// </summary>
        private static string ScanNodeText(ScanItem si)
        {
            string name = (si == null) ? "" : si.Name;
            if (string.IsNullOrEmpty(name) && si != null && !string.IsNullOrEmpty(si.Path))
            {
                try { name = Path.GetFileName(si.Path); }
                catch (Exception) { name = si.Path; }
            }
            if (string.IsNullOrEmpty(name)) name = "(未命名)";
            string info;
            if (si != null && si.IsDir)
                info = "  （" + Format.Size(si.Bytes) + "，" + si.Files.ToString("N0") + " 个文件）";
            else
                info = "  （" + Format.Size(si == null ? 0 : si.Bytes) + "）";
            return name + info;
        }

        /// <summary>
        /// The ScanItem goes in Tag, which every selection and plan step reads later. Folders get
        /// the placeholder child so they can be expanded and lazily loaded.
        /// </summary>
        private TreeNode CreateScanNode(ScanItem si)
        {
            TreeNode node = new TreeNode(ScanNodeText(si));
            node.Tag = si;
            node.ToolTipText = (si == null || si.Path == null) ? "" : si.Path;
            if (si != null && si.IsDir) node.Nodes.Add(TreeLoadingText);
            return node;
        }

        /// <summary>
        /// Root nodes are bold and marked as a scan location. Their children come straight from the
        /// full scan, so the root is registered in treeLoadedNodes and never lazily rescanned.
        /// </summary>
        private void AddScanRootNode(ScanItem rootItem, List<ScanItem> items)
        {
            if (tvScan == null || tvScan.IsDisposed) return;
            TreeNode rootNode = new TreeNode(ScanNodeText(rootItem) + "   ← 扫描位置");
            rootNode.Tag = rootItem;
            rootNode.ToolTipText = (rootItem == null || rootItem.Path == null) ? "" : rootItem.Path;
            rootNode.ForeColor = Color.FromArgb(24, 38, 70);
            try { rootNode.NodeFont = UiFont(10F, FontStyle.Bold); } catch (Exception) { }
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ScanItem si = items[i];
                    if (si != null) rootNode.Nodes.Add(CreateScanNode(si));
                }
            }
            // BeginUpdate/EndUpdate keep the tree from redrawing while the node is inserted.
            tvScan.BeginUpdate();
            try { tvScan.Nodes.Add(rootNode); }
            finally { tvScan.EndUpdate(); }
            treeLoadedNodes.Add(rootNode);
            lastScanRootCount++;
            if (rootItem != null)
            {
                lastScanItems.Add(rootItem);
                lastScanBytes += rootItem.Bytes;
            }
            try { rootNode.Expand(); } catch (Exception) { }
        }

        /// <summary>
        /// Checking a node does not cascade to its children; CollectCheckedNodes instead treats a
        /// checked ancestor as covering everything below it.
        /// </summary>
        private void TreeAfterCheck(object sender, TreeViewEventArgs e)
        {
            if (suppressTreeCheck) return;
            UpdateScanSummary();
            if (step == 0) RefreshNav();
        }

        /// <summary>
        /// Runs only for folder nodes not yet loaded. It resets the children to a single
        /// placeholder and starts a background scan of that folder; the expansion itself goes ahead
        /// and shows the placeholder meanwhile.
        /// </summary>
        private void TreeBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            TreeNode node = e.Node;
            if (node == null) return;
            if (treeLoadedNodes.Contains(node)) return;
            ScanItem si = node.Tag as ScanItem;
            if (si == null || !si.IsDir || string.IsNullOrEmpty(si.Path)) return;
            node.Nodes.Clear();
            node.Nodes.Add(TreeLoadingText);
            StartLazyScan(node, si.Path);
        }

        /// <summary>
        /// Scans one folder with the engine on its own background thread and posts the child list
        /// back to the UI thread.
        /// </summary>
        private void StartLazyScan(TreeNode node, string path)
        {
            UiSink sink = new UiSink(this, true);
            Thread t = new Thread(() =>
            {
                try
                {
                    List<ScanItem> items = AppServices.Engine.Scan(path, sink);
                    List<ScanItem> snapshot = (items == null)
                        ? new List<ScanItem>() : new List<ScanItem>(items);
                    RunOnUi(() => PopulateChildNodes(node, snapshot));
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    RunOnUi(() =>
                    {
                        // A node that has left the tree, for example after a new full scan cleared
                        // it, is ignored.
                        if (node.TreeView == null) return;
                        node.Nodes.Clear();
                        node.Nodes.Add("读取失败：" + message);
                        // A failed folder is marked loaded, so expanding it again shows the error
                        // line instead of retrying.
                        treeLoadedNodes.Add(node);
                    });
                }
            });
            t.IsBackground = true;
            t.Name = "VaultScanChild";
            t.Start();
        }

        /// <summary>
        /// Replaces the placeholder with real child nodes and marks the parent loaded. It drops
        /// results for a parent no longer in the tree, then expands it and refreshes the summary
        /// and navigation, since the selection may now span more nodes.
        /// </summary>
        private void PopulateChildNodes(TreeNode parent, List<ScanItem> items)
        {
            if (parent == null || parent.TreeView == null) return;
            parent.Nodes.Clear();
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ScanItem si = items[i];
                    if (si != null) parent.Nodes.Add(CreateScanNode(si));
                }
            }
            treeLoadedNodes.Add(parent);
            try { parent.Expand(); } catch (Exception) { }
            UpdateScanSummary();
            RefreshNav();
        }

        /// <summary>
        /// scanDone is set only when at least one root node was added; an empty tree counts as an
        /// unusable scan and keeps Next disabled.
        /// </summary>
        private void ScanFinishedAll()
        {
            scanThread = null;
            scanRunning = false;
            SetScanBusy(false);
            if (tvScan == null) return;
            if (tvScan.Nodes.Count == 0)
            {
                scanDone = false;
                SetScanStatus("没有扫描到任何内容。请检查选择的位置是否可以访问。", true);
                AppendLog("扫描完成，但没有扫描到内容。");
                RefreshNav();
                return;
            }
            scanDone = true;
            UpdateScanSummary();
            AppendLog("扫描完成：共 " + lastScanRootCount + " 个位置，合计 "
                      + Format.Size(lastScanBytes) + "。");
            RefreshNav();
        }

        /// <summary>
        /// Reached only when something outside the per-root handler failed. It ends the scan as not
        /// done and reports the message in the status line, the log and an error box.
        /// </summary>
        private void ScanFinishedError(Exception error)
        {
            scanThread = null;
            scanRunning = false;
            SetScanBusy(false);
            scanDone = false;
            string msg = (error == null) ? "未知错误" : error.Message;
            SetScanStatus("扫描失败：" + msg, true);
            AppendLog("扫描失败：" + msg);
            ShowError("扫描时出错了：\r\n" + msg + "\r\n\r\n请换一个位置再试，"
                      + "或检查这个文件夹是不是被别的程序占用。");
            RefreshNav();
        }

        // ================================================================
        // 复选树工具
        // ================================================================
        private List<ScanItem> GetCheckedScanItems()
        {
            // Returns the top-most checked items, so a checked folder and its checked descendants
            // yield a single entry.
            List<ScanItem> found = new List<ScanItem>();
            if (tvScan == null) return found;
            CollectCheckedNodes(tvScan.Nodes, false, found);
            return found;
        }

        /// <summary>
        /// Depth-first walk that adds a node only when it is checked and no ancestor is checked,
        /// but still descends into every node. Example: root R unchecked, folder A checked, A's
        /// child B checked → only A is returned; with A unchecked and B checked → B is returned.
        /// Nodes without a ScanItem tag or path, such as placeholders and error lines, are skipped.
        /// </summary>
        private static void CollectCheckedNodes(TreeNodeCollection nodes, bool ancestorChecked,
                                                List<ScanItem> result)
        {
            if (nodes == null) return;
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode node = nodes[i];
                if (node == null) continue;
                bool nodeChecked = node.Checked;
                if (nodeChecked && !ancestorChecked)
                {
                    ScanItem si = node.Tag as ScanItem;
                    if (si != null && !string.IsNullOrEmpty(si.Path)) result.Add(si);
                }
                CollectCheckedNodes(node.Nodes, (ancestorChecked || nodeChecked), result);
            }
        }

        /// <summary>
        /// Walks the whole tree on each call; RefreshNav reaches it through the hint and Next
        /// checks on step 0.
        /// </summary>
        private int ScanCheckedCount()
        {
            return GetCheckedScanItems().Count;
        }

        /// <summary>
        /// Shows scan totals plus the selection count and bytes. Because only top-most checked
        /// items are summed, a folder's bytes are not counted twice through its descendants. It
        /// does nothing before a scan has finished.
        /// </summary>
        private void UpdateScanSummary()
        {
            if (lblScanStatus == null) return;
            if (!scanDone || scanRunning) return;
            List<ScanItem> selected = GetCheckedScanItems();
            int count = selected.Count;
            long bytes = 0;
            for (int i = 0; i < selected.Count; i++)
            {
                ScanItem s = selected[i];
                if (s != null) bytes += s.Bytes;
            }
            SetScanStatus("扫描完成：共 " + lastScanRootCount + " 个位置，合计 " + Format.Size(lastScanBytes)
                          + "。已勾选 " + count + " 项，合计 " + Format.Size(bytes) + "。", false);
        }

        private void SetScanStatus(string text, bool isError)
        {
            if (lblScanStatus == null) return;
            lblScanStatus.Text = (text == null) ? "" : text;
            lblScanStatus.ForeColor = isError ? DangerRed : TextDark;
        }

        /// <summary>
        /// Check marks are set with suppressTreeCheck raised, avoiding one summary per node; the
        /// summary and navigation are refreshed once afterwards. Since roots become checked too,
        /// the selection collapses to the root items.
        /// </summary>
        private void CheckAllClick(object sender, EventArgs e)
        {
            if (scanRunning || tvScan == null) return;
            suppressTreeCheck = true;
            try { SetAllNodesChecked(tvScan.Nodes, true); }
            finally { suppressTreeCheck = false; }
            UpdateScanSummary();
            RefreshNav();
        }

        private void UncheckAllClick(object sender, EventArgs e)
        {
            if (scanRunning || tvScan == null) return;
            suppressTreeCheck = true;
            try { SetAllNodesChecked(tvScan.Nodes, false); }
            finally { suppressTreeCheck = false; }
            UpdateScanSummary();
            RefreshNav();
        }

        /// <summary>
        /// Recurses into every child, placeholders included; placeholders have no tag and are
        /// ignored by selection.
        /// </summary>
        private static void SetAllNodesChecked(TreeNodeCollection nodes, bool value)
        {
            if (nodes == null) return;
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode node = nodes[i];
                if (node == null) continue;
                node.Checked = value;
                SetAllNodesChecked(node.Nodes, value);
            }
        }

        // ================================================================
        // 规划
        // ================================================================
        private void BuildPlanFromScan()
        {
            // Rebuilds specs from the checked items. An existing spec is reused when its first
            // source path equals a checked item's path, compared case-insensitively, so edited
            // container paths, sizes and destination names survive going back and forward.
            List<ScanItem> selected = GetCheckedScanItems();
            Dictionary<string, ContainerSpec> oldByPath =
                new Dictionary<string, ContainerSpec>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < specs.Count; i++)
            {
                ContainerSpec s = specs[i];
                if (s != null && s.Sources != null && s.Sources.Count > 0 && s.Sources[0] != null)
                    oldByPath[s.Sources[0]] = s;
            }

            // Source sizes are taken fresh from the current scan for every spec, reused or new.
            sourceBytesById = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            List<ContainerSpec> newSpecs = new List<ContainerSpec>();
            HashSet<string> usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A reused spec whose Id was already added in this pass gets a new Id, keeping
            // sourceBytesById keys distinct within the pass.
            HashSet<string> idsInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every reused spec's path is reserved before any new spec is created, so CreateSpec
            // cannot hand out a path that a reused spec later in the list keeps.
            for (int i = 0; i < selected.Count; i++)
            {
                if (selected[i] != null && !string.IsNullOrEmpty(selected[i].Path) && oldByPath.ContainsKey(selected[i].Path))
                    usedPaths.Add(oldByPath[selected[i].Path].ContainerPath);
            }
            for (int i = 0; i < selected.Count; i++)
            {
                ScanItem item = selected[i];
                if (item == null || string.IsNullOrEmpty(item.Path)) continue;

                ContainerSpec spec = null;
                if (oldByPath.ContainsKey(item.Path)) spec = oldByPath[item.Path];
                if (spec == null)
                {
                    // New specs get a container path that is not among the reserved paths and does
                    // not exist on disk.
                    spec = CreateSpec(item, usedPaths);
                }
                else
                {
                    if (idsInUse.Contains(spec.Id)) spec.Id = Guid.NewGuid().ToString("N");
                }
                idsInUse.Add(spec.Id);
                sourceBytesById[spec.Id] = item.Bytes;
                newSpecs.Add(spec);
            }

            // The grid is rebuilt from the new list in the same order, so row index equals spec
            // index, and validation then colors the rows.
            specs = newSpecs;
            BindPlanGrid();
            ValidatePlan();
            RefreshNav();
        }

        /// <summary>
        /// Default spec for one item: one source, DeleteSource on, recommended size, and a
        /// container "&lt;drive&gt;\Vault\&lt;name&gt;.hc" on the source's drive (or "C:\" when no
        /// root can be found). Example: D:\Photos → D:\Vault\Photos.hc; if that path is reserved or
        /// the file exists → D:\Vault\Photos_2.hc, then _3, and so on.
        /// </summary>
        private ContainerSpec CreateSpec(ScanItem item, HashSet<string> usedPaths)
        {
            ContainerSpec s = new ContainerSpec();
            s.Id = Guid.NewGuid().ToString("N");
            s.Label = string.IsNullOrEmpty(item.Name) ? "保险箱" : item.Name;
            s.Sources = new List<string>();
            s.Sources.Add(item.Path);
            s.DeleteSource = true;

            string baseDir = null;
            try { baseDir = item.IsDir ? item.Path : Path.GetDirectoryName(item.Path); }
            catch (Exception) { baseDir = null; }
            // Only the root matters here, so for a folder the folder path itself is used and for a
            // file its directory.
            string drive = DriveRoot(baseDir);
            if (drive == null) drive = "C:\\";
            string vaultRoot = Path.Combine(drive, "Vault");
            string stem = "";
            // Files drop their extension from the container name; names are sanitized so they form
            // a valid file name.
            try { stem = item.IsDir ? SafeFileName(item.Name) : SafeFileName(Path.GetFileNameWithoutExtension(item.Name)); }
            catch (Exception) { stem = SafeFileName(item.Name); }
            if (string.IsNullOrEmpty(stem)) stem = "保险箱";
            string path = Path.Combine(vaultRoot, stem + ".hc");
            int suffix = 2;
            while (usedPaths.Contains(path) || File.Exists(path))
            {
                path = Path.Combine(vaultRoot, stem + "_" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".hc");
                suffix++;
            }
            s.ContainerPath = path;

            long bytes = item.Bytes;
            if (bytes < 0) bytes = 0;
            s.SizeBytes = RecommendedBytes(bytes);

            // The destination folder name is the folder's leaf name or the file name without
            // extension, falling back to the sanitized label and then to a fixed default.
            string dest = "";
            try
            {
                dest = item.IsDir
                    ? Path.GetFileName(item.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : Path.GetFileNameWithoutExtension(item.Path);
            }
            catch (Exception) { dest = ""; }
            if (string.IsNullOrEmpty(dest)) dest = SafeFileName(s.Label);
            if (string.IsNullOrEmpty(dest)) dest = "内容";
            s.DestFolder = dest;
            return s;
        }

        /// <summary>
        /// Replaces each character Windows forbids in file names with '_', trims spaces and
        /// trailing dots, and cuts to 60 characters. Example: " a:b. " → "a_b". A null input gives
        /// "".
        /// </summary>
        private static string SafeFileName(string name)
        {
            if (name == null) return "";
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool bad = false;
                for (int k = 0; k < invalid.Length; k++) { if (invalid[k] == c) { bad = true; break; } }
                sb.Append(bad ? '_' : c);
            }
            string r = sb.ToString().Trim().TrimEnd('.');
            if (r.Length > 60) r = r.Substring(0, 60);
            return r;
        }

        /// <summary>
        /// Rounds up to the next whole MiB; 0 and negative values give 0. Example: 1,500,000 →
        /// remainder 451,424 → 1,500,000 + 597,152 = 2,097,152 (2 MiB).
        /// </summary>
        private static long RoundUpToMb(long bytes)
        {
            if (bytes <= 0) return 0;
            long rem = bytes % MB;
            if (rem == 0) return bytes;
            return bytes + (MB - rem);
        }

        /// <summary>
        /// Clears and refills the grid from specs in order; each row's Tag holds its spec object,
        /// which edit and delete handlers use to find the spec again.
        /// </summary>
        private void BindPlanGrid()
        {
            if (gridPlan == null) return;
            gridPlan.Rows.Clear();
            for (int i = 0; i < specs.Count; i++)
            {
                ContainerSpec spec = specs[i];
                int r = gridPlan.Rows.Add();
                DataGridViewRow row = gridPlan.Rows[r];
                row.Tag = spec;
                row.Cells[ColName].Value = spec.Label;
                row.Cells[ColSources].Value = DescribeSources(spec);
                row.Cells[ColSources].ToolTipText = DescribeSources(spec);
                row.Cells[ColContainer].Value = spec.ContainerPath;
                row.Cells[ColSize].Value = FormatGb(spec.SizeBytes);
                // The size tooltip shows the recommended size computed from the scanned source
                // bytes, independent of the size currently set.
                long needed = RecommendedBytes(SourceBytes(spec));
                row.Cells[ColSize].ToolTipText = "推荐 " + FormatGb(needed)
                    + " GB（源内容 × 1.05 + 32MB 余量）。双击这一格，或点下方蓝色按钮「设置选中行大小…」，可以自己选。";
                row.Cells[ColDest].Value = spec.DestFolder;
                row.Cells[ColDelete].Value = "删除";
            }
        }

        private static string DescribeSources(ContainerSpec spec)
        {
            if (spec == null || spec.Sources == null || spec.Sources.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < spec.Sources.Count; i++)
            {
                if (i > 0) sb.Append("；");
                sb.Append(spec.Sources[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the current culture, matching how a user types into the cell.
        /// </summary>
        private static string CellText(DataGridViewCell cell)
        {
            if (cell == null || cell.Value == null) return "";
            return Convert.ToString(cell.Value, System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Re-reads all three editable cells whichever one was edited, writes the values into the
        /// spec, and writes normalized text back. Size text that is an auto keyword becomes the
        /// recommended size; text that cannot be parsed becomes 0, which ValidatePlan then rejects
        /// as under 32 MB. Other values are rounded up to whole MiB; "1.5" → 1,610,612,736 bytes,
        /// shown as "1.500".
        /// </summary>
        private void GridCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= gridPlan.Rows.Count) return;
            DataGridViewRow row = gridPlan.Rows[e.RowIndex];
            ContainerSpec spec = row.Tag as ContainerSpec;
            if (spec == null) return;
            string containerPath = CellText(row.Cells[ColContainer]).Trim();
            spec.ContainerPath = containerPath;
            string sizeText = CellText(row.Cells[ColSize]);
            long newBytes;
            if (IsAutoSizeText(sizeText))
            {
                newBytes = RecommendedBytes(SourceBytes(spec));
            }
            else if (!TryParseSizeText(sizeText, out newBytes))
            {
                newBytes = 0;
            }
            if (newBytes > 0) newBytes = RoundUpToMb(newBytes);
            spec.SizeBytes = newBytes;
            spec.DestFolder = CellText(row.Cells[ColDest]).Trim();
            row.Cells[ColContainer].Value = spec.ContainerPath;
            row.Cells[ColSize].Value = FormatGb(spec.SizeBytes);
            row.Cells[ColDest].Value = spec.DestFolder;
            ValidatePlan();
            RefreshNav();
        }

        private void GridContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex != ColDelete) return;
            if (e.RowIndex >= gridPlan.Rows.Count) return;
            ContainerSpec spec = gridPlan.Rows[e.RowIndex].Tag as ContainerSpec;
            if (spec == null) return;
            // Deletion is posted to run after this event returns, so the rows are not rebuilt
            // while the grid is still inside its own click handling.
            this.BeginInvoke(new MethodInvoker(delegate { DeletePlanRow(spec); }));
        }

        /// <summary>
        /// Commits any pending cell edit first, then drops the spec and its source size. It
        /// unchecks the matching tree node, so the row does not come back when step 1 is entered
        /// again, and rebuilds the grid. No files are touched.
        /// </summary>
        private void DeletePlanRow(ContainerSpec spec)
        {
            if (spec == null) return;
            try { gridPlan.EndEdit(); } catch (Exception) { }
            specs.Remove(spec);
            sourceBytesById.Remove(spec.Id);
            UncheckScanItem(spec);
            BindPlanGrid();
            ValidatePlan();
            RefreshNav();
            AppendLog("已从规划里移除：" + spec.Label);
        }

        /// <summary>
        /// Finds the first tree node whose path matches the spec's first source and unchecks it
        /// with suppressTreeCheck raised, then refreshes the scan summary once.
        /// </summary>
        private void UncheckScanItem(ContainerSpec spec)
        {
            if (spec == null || spec.Sources == null || spec.Sources.Count == 0) return;
            string wanted = spec.Sources[0];
            if (wanted == null || tvScan == null) return;
            TreeNode node = FindScanNodeByPath(tvScan.Nodes, wanted);
            if (node == null) return;
            suppressTreeCheck = true;
            try { node.Checked = false; }
            finally { suppressTreeCheck = false; }
            UpdateScanSummary();
        }

        /// <summary>
        /// Depth-first search comparing ScanItem paths case-insensitively; returns the first match
        /// or null.
        /// </summary>
        private static TreeNode FindScanNodeByPath(TreeNodeCollection nodes, string path)
        {
            if (nodes == null) return null;
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode node = nodes[i];
                if (node == null) continue;
                ScanItem si = node.Tag as ScanItem;
                if (si != null && si.Path != null
                    && string.Equals(si.Path, path, StringComparison.OrdinalIgnoreCase))
                    return node;
                TreeNode inner = FindScanNodeByPath(node.Nodes, path);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Stops the grid from throwing or showing its own dialog for cell value errors.
        /// </summary>
        private void GridDataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        /// <summary>
        /// Binary gigabytes with precision by magnitude: no decimals from 1000 up, one from 100,
        /// two from 10, three below. Example: 33,554,432 bytes → 0.03125 → "0.031". The invariant
        /// culture always prints '.' as the decimal separator.
        /// </summary>
        private static string FormatGb(long bytes)
        {
            double gb = bytes / 1073741824.0;
            if (gb >= 1000.0) return gb.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            if (gb >= 100.0) return gb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            if (gb >= 10.0) return gb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return gb.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts one of four fixed keywords, including "auto", compared after trimming and
        /// lower-casing.
        /// </summary>
        private static bool IsAutoSizeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim().ToLowerInvariant();
            return t == "自动" || t == "auto" || t == "推荐" || t == "自动推荐";
        }

        /// <summary>
        /// Parses a size in binary units: a T/TB, G/GB or M/MB suffix, with no suffix meaning GB.
        /// The invariant culture is tried first, then the current one. Zero, negative, NaN,
        /// infinite values and anything over 8000 GB are rejected. Example: "500M" → 500/1024 GB →
        /// 524,288,000 bytes; "2T" → 2048 GB.
        /// </summary>
        private static bool TryParseSizeText(string text, out long bytes)
        {
            bytes = 0;
            if (text == null) return false;
            string t = text.Trim();
            if (t.Length == 0) return false;
            t = t.ToUpperInvariant();
            char unit = 'G';
            // Two-letter suffixes are tested before their one-letter forms, so "GB" is not left
            // with a trailing "G".
            if (t.EndsWith("TB")) { unit = 'T'; t = t.Substring(0, t.Length - 2); }
            else if (t.EndsWith("T")) { unit = 'T'; t = t.Substring(0, t.Length - 1); }
            else if (t.EndsWith("GB")) { unit = 'G'; t = t.Substring(0, t.Length - 2); }
            else if (t.EndsWith("G")) { unit = 'G'; t = t.Substring(0, t.Length - 1); }
            else if (t.EndsWith("MB")) { unit = 'M'; t = t.Substring(0, t.Length - 2); }
            else if (t.EndsWith("M")) { unit = 'M'; t = t.Substring(0, t.Length - 1); }
            t = t.Trim();
            if (t.Length == 0) return false;
            double value;
            bool okNum = double.TryParse(t,
                System.Globalization.NumberStyles.AllowLeadingWhite
                | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands
                | System.Globalization.NumberStyles.AllowExponent,
                System.Globalization.CultureInfo.InvariantCulture, out value);
            if (!okNum)
                okNum = double.TryParse(t,
                    System.Globalization.NumberStyles.AllowLeadingWhite
                    | System.Globalization.NumberStyles.AllowTrailingWhite
                    | System.Globalization.NumberStyles.AllowLeadingSign
                    | System.Globalization.NumberStyles.AllowDecimalPoint
                    | System.Globalization.NumberStyles.AllowThousands
                    | System.Globalization.NumberStyles.AllowExponent,
                    System.Globalization.CultureInfo.CurrentCulture, out value);
            if (!okNum) return false;
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) return false;
            double gbValue;
            if (unit == 'T') gbValue = value * 1024.0;
            else if (unit == 'M') gbValue = value / 1024.0;
            else gbValue = value;
            if (gbValue > 8000.0) return false;
            double bytesDouble = gbValue * 1073741824.0;
            if (bytesDouble > 9.0e18) return false;
            bytes = (long)Math.Round(bytesDouble);
            if (bytes <= 0) return false;
            return true;
        }

        /// <summary>
        /// Recommended size = source × 1.05 + 32 MiB, rounded up to whole MiB, never below 32 MiB.
        /// Example: 10 GiB (10,737,418,240) → 11,274,289,152 + 33,554,432 = 11,307,843,584, already
        /// whole MiB, shown as "10.53". An empty or unknown source gives 32 MiB.
        /// </summary>
        private static long RecommendedBytes(long sourceBytes)
        {
            if (sourceBytes < 0) sourceBytes = 0;
            double calc = sourceBytes * 1.05 + MinContainerBytes;
            long result = (long)Math.Ceiling(calc);
            result = RoundUpToMb(result);
            if (result < MinContainerBytes) result = MinContainerBytes;
            return result;
        }

        /// <summary>
        /// Returns the path's root, or null when the path is empty, relative or otherwise unusable.
        /// Example: "D:\Vault\a.hc" → "D:\"; "Vault\a.hc" has no root → null; "\Vault\a.hc" has the
        /// one-character root "\" → null.
        /// </summary>
        private static string DriveRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return null;
                if (root.Length < 2) return null;
                return root;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// Scanned size of the spec's source, or 0 when the spec or its Id is missing or not in the
        /// map.
        /// </summary>
        private long SourceBytes(ContainerSpec spec)
        {
            if (spec == null || spec.Id == null) return 0;
            long value = 0;
            sourceBytesById.TryGetValue(spec.Id, out value);
            return value;
        }

        /// <summary>
        /// Free space at a drive or path: the engine's answer when it is positive, otherwise
        /// DriveInfo for the path's root when ready. -1 means unknown, and callers treat it as an
        /// error.
        /// </summary>
        private long GetFreeBytesSafe(string driveOrPath)
        {
            long free = -1;
            try
            {
                if (AppServices.Engine != null)
                    free = AppServices.Engine.GetFreeBytes(driveOrPath);
            }
            catch (Exception) { free = -1; }
            if (free > 0) return free;
            try
            {
                string root = DriveRoot(driveOrPath);
                if (root != null)
                {
                    DriveInfo d = new DriveInfo(root);
                    if (d.IsReady) return d.AvailableFreeSpace;
                }
            }
            catch (Exception) { free = -1; }
            return -1;
        }

        /// <summary>
        /// Recomputes planError, planWarning and planSummary, colors the grid rows and returns the
        /// error text (null when none). Per row it checks the path, size and destination folder;
        /// per drive it checks that free space covers the containers created there plus the source
        /// bytes of specs whose source is on the same drive. Example: D: has 50 GB free, a 21 GB
        /// container and 20 GB of same-drive source → 41 GB needed, which passes; with 40 GB free
        /// the drive fails.
        /// </summary>
        private string ValidatePlan()
        {
            planError = null;
            planWarning = null;
            planSummary = "";
            // Before the page is built there is nothing to validate.
            if (gridPlan == null) return null;

            if (specs.Count == 0)
            {
                planError = "还没有要放进保险箱的内容。请回到第 1 步勾选内容。";
                UpdatePlanMessage();
                return planError;
            }

            List<string> errors = new List<string>();
            List<string> warnings = new List<string>();
            Dictionary<string, long> neededByDrive =
                new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> sourceOnDrive =
                new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<int>> rowsByDrive =
                new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> pathsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<bool> rowBad = new List<bool>();
            List<string> rowErrorText = new List<string>();

            for (int i = 0; i < specs.Count; i++)
            {
                ContainerSpec spec = specs[i];
                List<string> rowErrors = new List<string>();
                bool anyBad = false;
                // Computed before the checks and reused by the space accounting; stays null for
                // paths without a usable root.
                string drive = DriveRoot(spec.ContainerPath);

                if (string.IsNullOrEmpty(spec.ContainerPath))
                {
                    anyBad = true; rowErrors.Add("容器路径不能为空");
                }
                else if (drive == null)
                {
                    anyBad = true; rowErrors.Add("容器路径要写成完整路径，例如 D:\\Vault\\名称.hc");
                }
                else
                {
                    try
                    {
                        // The drive root must exist as a directory.
                        if (!Directory.Exists(drive))
                        {
                            anyBad = true; rowErrors.Add("盘 " + drive + " 不存在或没有插好");
                        }
                    }
                    catch (Exception) { anyBad = true; rowErrors.Add("盘 " + drive + " 读不到"); }

                    string ext = "";
                    try { ext = Path.GetExtension(spec.ContainerPath); }
                    catch (Exception) { ext = ""; }
                    if (!string.Equals(ext, ".hc", StringComparison.OrdinalIgnoreCase))
                    {
                        anyBad = true; rowErrors.Add("容器路径要以 .hc 结尾");
                    }
                    // The first occurrence of a path passes and later ones are flagged; the
                    // comparison ignores case but does not normalize paths, so differently written
                    // forms of one path count as distinct.
                    if (pathsSeen.Contains(spec.ContainerPath))
                    {
                        anyBad = true; rowErrors.Add("容器路径和别的行重复了");
                    }
                    else
                    {
                        pathsSeen.Add(spec.ContainerPath);
                    }
                }

                // Covers unparsable input too, since GridCellEndEdit stores 0 for it.
                if (spec.SizeBytes < MinContainerBytes)
                {
                    anyBad = true;
                    rowErrors.Add("大小至少 32 MB（约 0.031 GB），请填数字");
                }
                else
                {
                    long srcBytes = SourceBytes(spec);
                    long needBytes = RecommendedBytes(srcBytes);
                    // Below the source size is an error, and between the source size and the
                    // recommended size only a warning. Both checks are skipped when the source
                    // size is 0 or unknown.
                    if (srcBytes > 0 && spec.SizeBytes < srcBytes)
                    {
                        anyBad = true;
                        rowErrors.Add("容器大小 " + FormatGb(spec.SizeBytes) + " GB 比要装的内容 "
                                      + FormatGb(srcBytes) + " GB 还小，装不下");
                    }
                    else if (srcBytes > 0 && spec.SizeBytes < needBytes)
                    {
                        warnings.Add("「" + spec.Label + "」大小偏紧：源内容 " + FormatGb(srcBytes)
                                     + " GB，建议至少 " + FormatGb(needBytes) + " GB");
                    }
                }

                if (string.IsNullOrEmpty(spec.DestFolder))
                {
                    anyBad = true; rowErrors.Add("目标文件夹名不能为空");
                }
                else
                {
                    bool bad = false;
                    try
                    {
                        char[] invalid = Path.GetInvalidFileNameChars();
                        for (int k = 0; k < spec.DestFolder.Length; k++)
                        {
                            char c = spec.DestFolder[k];
                            // Separators and colons are rejected on top of the invalid-name list,
                            // so the destination must be a single folder name rather than a path.
                            if (c == '\\' || c == '/' || c == ':') { bad = true; break; }
                            for (int j = 0; j < invalid.Length; j++)
                            {
                                if (invalid[j] == c) { bad = true; break; }
                            }
                            if (bad) break;
                        }
                    }
                    catch (Exception) { bad = false; }
                    if (bad)
                    {
                        anyBad = true; rowErrors.Add("目标文件夹名不能包含 \\ / : * ? \" < > | 这些符号");
                    }
                }

                // Only rows with a drive root enter the per-drive accounting; rows without one
                // already have a path error.
                if (drive != null)
                {
                    long need = spec.SizeBytes > 0 ? spec.SizeBytes : 0;
                    long prev = 0;
                    if (neededByDrive.ContainsKey(drive)) prev = neededByDrive[drive];
                    neededByDrive[drive] = prev + need;

                    List<int> rows = null;
                    if (rowsByDrive.ContainsKey(drive)) rows = rowsByDrive[drive];
                    else { rows = new List<int>(); rowsByDrive[drive] = rows; }
                    rows.Add(i);

                    // Source bytes count against a drive only when one of the spec's sources is on
                    // that same drive.
                    bool deleteMatters = false;
                    if (spec.Sources != null)
                    {
                        for (int s = 0; s < spec.Sources.Count; s++)
                        {
                            string sd = DriveRoot(spec.Sources[s]);
                            if (sd != null
                                && string.Equals(sd, drive, StringComparison.OrdinalIgnoreCase))
                            {
                                deleteMatters = true; break;
                            }
                        }
                    }
                    if (deleteMatters)
                    {
                        long already = 0;
                        if (sourceOnDrive.ContainsKey(drive)) already = sourceOnDrive[drive];
                        sourceOnDrive[drive] = already + SourceBytes(spec);
                    }
                }

                rowBad.Add(anyBad);
                rowErrorText.Add(string.Join("；", rowErrors.ToArray()));
            }

            // Row errors are gathered after the loop so messages follow row order, one line per
            // bad row.
            for (int i = 0; i < rowBad.Count; i++)
            {
                if (rowBad[i] && rowErrorText[i].Length > 0)
                    errors.Add("「" + specs[i].Label + "」：" + rowErrorText[i] + "。");
            }

            StringBuilder driveSummary = new StringBuilder();
            // Each drive either fails (unknown free space or not enough room), marking all its
            // rows bad, or adds an entry to the summary; drives that fail do not appear in the
            // summary.
            foreach (KeyValuePair<string, long> pair in neededByDrive)
            {
                string drive = pair.Key;
                long created = pair.Value;
                long deleted = sourceOnDrive.ContainsKey(drive) ? sourceOnDrive[drive] : 0;
                long free = GetFreeBytesSafe(drive);
                if (free < 0)
                {
                    errors.Add("读不到 " + drive + " 的可用空间，无法确认能不能放下。请检查这个盘是不是插好了。");
                    List<int> affected = null;
                    if (rowsByDrive.ContainsKey(drive)) affected = rowsByDrive[drive];
                    if (affected != null)
                        for (int k = 0; k < affected.Count; k++) if (!rowBad[affected[k]]) rowBad[affected[k]] = true;
                    continue;
                }
                if (created + deleted > free)
                {
                    errors.Add(drive + " 空间不够：要放 " + Format.Size(created)
                               + " 的加密文件，加上这个盘上还没搬走的 " + Format.Size(deleted)
                               + "，一共需要 " + Format.Size(created + deleted)
                               + "，但只剩 " + Format.Size(free)
                               + "。请把某些行的容器路径改到别的盘，或把大小改小。");
                    List<int> affected = null;
                    if (rowsByDrive.ContainsKey(drive)) affected = rowsByDrive[drive];
                    if (affected != null)
                        for (int k = 0; k < affected.Count; k++) if (!rowBad[affected[k]]) rowBad[affected[k]] = true;
                    continue;
                }
                // Drive entries are separated by an ideographic (full-width) space.
                if (driveSummary.Length > 0) driveSummary.Append("　");
                driveSummary.Append(drive).Append(" 需要 ").Append(Format.Size(created + deleted))
                            .Append("（可用 ").Append(Format.Size(free)).Append("）");
            }

            // Rows are painted by index, which relies on grid rows being in the same order as
            // specs; the path cell's tooltip carries that row's errors.
            for (int i = 0; i < gridPlan.Rows.Count; i++)
            {
                bool bad = (i < rowBad.Count) && rowBad[i];
                DataGridViewRow row = gridPlan.Rows[i];
                row.DefaultCellStyle.BackColor = bad ? RowBad : Color.White;
                row.DefaultCellStyle.ForeColor = bad
                    ? Color.FromArgb(150, 24, 24) : TextDark;
                if (bad && i < rowErrorText.Count && rowErrorText[i].Length > 0)
                    row.Cells[ColContainer].ToolTipText = rowErrorText[i];
                else
                    row.Cells[ColContainer].ToolTipText = "";
            }

            // The summary and warnings are kept only when there are no errors; planWarning stays
            // null otherwise.
            if (errors.Count > 0)
            {
                planError = string.Join("\r\n", errors.ToArray());
            }
            else
            {
                planError = null;
                long totalAll = 0;
                for (int i = 0; i < specs.Count; i++) totalAll += specs[i].SizeBytes;
                planSummary = "共 " + specs.Count + " 个保险箱，合计约 " + Format.Size(totalAll) + "。" + driveSummary.ToString();
                if (warnings.Count > 0) planWarning = string.Join("\r\n", warnings.ToArray());
            }
            UpdatePlanMessage();
            return planError;
        }

        /// <summary>
        /// Red text when blocked; otherwise green, or orange with the tight-size warnings placed
        /// above the summary. The tooltip repeats the full error or warning text, which the label
        /// may clip.
        /// </summary>
        private void UpdatePlanMessage()
        {
            if (lblPlanMsg == null) return;
            if (!string.IsNullOrEmpty(planError))
            {
                lblPlanMsg.ForeColor = DangerRed;
                lblPlanMsg.Text = "⚠ 还有问题，暂时不能继续：" + planError;
                if (tips != null) tips.SetToolTip(lblPlanMsg, planError);
            }
            else
            {
                string s = "✔ 空间检查通过：" + planSummary;
                lblPlanMsg.ForeColor = OkGreen;
                if (!string.IsNullOrEmpty(planWarning))
                {
                    lblPlanMsg.ForeColor = WarnOrange;
                    s = "⚠ 空间检查通过，但大小偏紧：" + planWarning + "\r\n" + s;
                }
                lblPlanMsg.Text = s;
                if (tips != null) tips.SetToolTip(lblPlanMsg, planWarning == null ? "" : planWarning);
            }
        }

        /// <summary>
        /// Double-clicking any cell of the size column opens the size dialog for that row.
        /// </summary>
        private void PlanCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= gridPlan.Rows.Count) return;
            if (e.ColumnIndex != ColSize) return;
            OpenSizeDialog(e.RowIndex);
        }

        /// <summary>
        /// Right-clicking moves the current cell to the clicked row so the context menu's items act
        /// on it.
        /// </summary>
        private void PlanCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            try { gridPlan.CurrentCell = gridPlan.Rows[e.RowIndex].Cells[e.ColumnIndex]; }
            catch (Exception) { }
        }

        /// <summary>
        /// Commits a pending edit first, so GridCellEndEdit has updated the spec, then returns the
        /// current or first selected row. It returns -1 when nothing is selected or the index falls
        /// outside specs.
        /// </summary>
        private int SelectedPlanRowIndex()
        {
            if (gridPlan == null) return -1;
            try { if (gridPlan.IsCurrentCellInEditMode) gridPlan.EndEdit(); } catch (Exception) { }
            DataGridViewRow row = gridPlan.CurrentRow;
            if (row == null && gridPlan.SelectedRows.Count > 0) row = gridPlan.SelectedRows[0];
            if (row == null) return -1;
            if (row.Index < 0 || row.Index >= specs.Count) return -1;
            return row.Index;
        }

        private void SetSelectedSizeClick(object sender, EventArgs e)
        {
            int idx = SelectedPlanRowIndex();
            if (idx < 0)
            {
                ShowInfo("请先在表格里点一下要设置大小的那一行，再点「设置选中行大小…」。");
                return;
            }
            OpenSizeDialog(idx);
        }

        /// <summary>
        /// Applies the recommended size to the spec and its cell only, then revalidates; no edit
        /// event runs.
        /// </summary>
        private void ResetSelectedRowSize()
        {
            int idx = SelectedPlanRowIndex();
            if (idx < 0)
            {
                ShowInfo("请先在表格里点一下要设置大小的那一行。");
                return;
            }
            ContainerSpec spec = specs[idx];
            spec.SizeBytes = RecommendedBytes(SourceBytes(spec));
            if (idx < gridPlan.Rows.Count) gridPlan.Rows[idx].Cells[ColSize].Value = FormatGb(spec.SizeBytes);
            ValidatePlan();
            RefreshNav();
            AppendLog("已把「" + spec.Label + "」恢复成推荐大小。");
        }

        /// <summary>
        /// Asks for confirmation and then removes the row through DeletePlanRow; the prompt states
        /// that no files are deleted.
        /// </summary>
        private void DeleteSelectedRow()
        {
            int idx = SelectedPlanRowIndex();
            if (idx < 0)
            {
                ShowInfo("请先在表格里点一下要删除的那一行。");
                return;
            }
            ContainerSpec spec = specs[idx];
            if (spec == null) return;
            DialogResult r = MessageBox.Show(this,
                "确定把「" + spec.Label + "」从规划里去掉吗？（这一步不会删除任何文件）",
                "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            DeletePlanRow(spec);
        }

        /// <summary>
        /// Opens the size dialog with the source bytes, the current size and the container drive's
        /// free space (0 when unknown). On OK the returned size is stored as is, then the cell and
        /// validation are refreshed; cancelling leaves the spec unchanged.
        /// </summary>
        private void OpenSizeDialog(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= specs.Count) return;
            try { gridPlan.EndEdit(); } catch (Exception) { }
            ContainerSpec spec = specs[rowIndex];
            long needBytes = SourceBytes(spec);

            long freeBytes = 0;
            string drive = null;
            try { drive = DriveRoot(spec.ContainerPath); } catch (Exception) { drive = null; }
            if (!string.IsNullOrEmpty(drive))
            {
                long free = GetFreeBytesSafe(drive);
                if (free > 0) freeBytes = free;
            }

            using (SizePickerForm d = new SizePickerForm(spec.Label, needBytes, spec.SizeBytes,
                                                         freeBytes, drive))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                spec.SizeBytes = d.SelectedBytes;
                if (rowIndex < gridPlan.Rows.Count)
                    gridPlan.Rows[rowIndex].Cells[ColSize].Value = FormatGb(spec.SizeBytes);
                ValidatePlan();
                AppendLog("「" + spec.Label + "」的大小已设为 " + FormatGb(spec.SizeBytes) + " GB。");
                RefreshNav();
            }
        }

        /// <summary>
        /// Resets every spec to its recommended size and revalidates once at the end.
        /// </summary>
        private void ResetAllSizesClick(object sender, EventArgs e)
        {
            if (gridPlan == null || specs.Count == 0) return;
            try { gridPlan.EndEdit(); } catch (Exception) { }
            for (int i = 0; i < specs.Count; i++)
            {
                ContainerSpec spec = specs[i];
                spec.SizeBytes = RecommendedBytes(SourceBytes(spec));
                if (i < gridPlan.Rows.Count) gridPlan.Rows[i].Cells[ColSize].Value = FormatGb(spec.SizeBytes);
            }
            ValidatePlan();
            RefreshNav();
            AppendLog("已按源内容重新计算所有保险箱的大小。");
        }

        /// <summary>
        /// Sum of all planned container sizes, used for the run count label and the start
        /// confirmation.
        /// </summary>
        private long TotalSpecBytes()
        {
            long total = 0;
            for (int i = 0; i < specs.Count; i++) total += specs[i].SizeBytes;
            return total;
        }

        private void UpdateRunCountLabel()
        {
            if (lblRunCount == null) return;
            lblRunCount.Text = "共 " + specs.Count + " 个保险箱，合计约 " + Format.Size(TotalSpecBytes());
        }

        // ================================================================
        // 密码
        // ================================================================
        private void PasswordChanged(object sender, EventArgs e)
        {
            UpdatePasswordFeedback();
            RefreshNav();
        }

        /// <summary>
        /// '\0' turns masking off, so both boxes show plain text while the box is checked.
        /// </summary>
        private void ShowPasswordChanged(object sender, EventArgs e)
        {
            char c = chkShowPwd.Checked ? '\0' : '●';
            if (txtPwd != null) txtPwd.PasswordChar = c;
            if (txtPwd2 != null) txtPwd2.PasswordChar = c;
        }

        /// <summary>
        /// Strength goes by character count only: 0 empty, under 12 too short, 12–19 acceptable, 20
        /// and up good. The match line stays blank until the second box has text, then compares the
        /// two exactly.
        /// </summary>
        private void UpdatePasswordFeedback()
        {
            if (txtPwd == null || lblStrength == null) return;
            string p1 = txtPwd.Text;
            int len = p1.Length;
            if (len == 0)
            {
                lblStrength.Text = "还没有输入口令。";
                lblStrength.ForeColor = TextGray;
            }
            else if (len < 12)
            {
                lblStrength.Text = "太短：现在只有 " + len + " 位，至少要 12 位（建议 20 位以上）。";
                lblStrength.ForeColor = DangerRed;
            }
            else if (len < 20)
            {
                lblStrength.Text = "还可以：现在 " + len + " 位，能到 20 位以上更安全。";
                lblStrength.ForeColor = WarnOrange;
            }
            else
            {
                lblStrength.Text = "很好：现在 " + len + " 位，长度足够。";
                lblStrength.ForeColor = OkGreen;
            }
            string p2 = txtPwd2.Text;
            if (p2.Length == 0) { lblMatch.Text = ""; return; }
            if (p2 == p1)
            {
                lblMatch.Text = "✔ 两次输入一致。";
                lblMatch.ForeColor = OkGreen;
            }
            else
            {
                lblMatch.Text = "✘ 两次输入不一样，请检查。";
                lblMatch.ForeColor = DangerRed;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure's message is returned; null means the
        /// passphrase can be used. It gates Next on step 2, the red hint and StartRunClick.
        /// </summary>
        private string PasswordProblem()
        {
            if (txtPwd == null) return "口令组件没有准备好。";
            string p1 = txtPwd.Text;
            if (p1.Length == 0) return "还没有输入口令。";
            if (p1.Length < 12) return "口令太短：至少要 12 位（建议 20 位以上）。";
            if (txtPwd2.Text.Length == 0) return "请再输一遍同样的口令。";
            if (txtPwd2.Text != p1) return "两次输入的口令不一样，请检查。";
            if (chkWritten == null || !chkWritten.Checked) return "请先勾选「我已经把口令抄在纸上，知道忘记就永久打不开」。";
            return null;
        }

        // ================================================================
        // 执行
        // ================================================================
        private void StartRunClick(object sender, EventArgs e)
        {
            // Re-checks everything before starting: plan not empty, passphrase acceptable, engine
            // present and plan valid. The plan is validated again because free space may have
            // changed since step 2. Possible in-use sources and a final count-and-size
            // confirmation are shown, each defaulting to No.
            if (workRunning || executionDone) return;
            if (specs.Count == 0)
            {
                ShowWarn("还没有要加密的内容。请回到第 1、2 步准备。");
                return;
            }
            // The passphrase is read once here and handed to the worker, so later edits to the box
            // cannot affect the run.
            string password = txtPwd.Text;
            string problem = PasswordProblem();
            if (problem != null)
            {
                ShowWarn(problem);
                return;
            }
            if (AppServices.Engine == null)
            {
                ShowError("程序没有正确初始化（引擎为空），无法加密。请联系技术人员。");
                return;
            }
            string planProblem = ValidatePlan();
            if (!string.IsNullOrEmpty(planProblem))
            {
                ShowError("规划还有问题，不能开始：\r\n" + planProblem);
                return;
            }

            List<string> warnings = FindSourceWarnings();
            if (warnings.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("发现这些源文件夹可能正被程序使用，搬的时候原文件可能删不干净：\r\n\r\n");
                // At most eight warnings are listed, followed by the total count when there are
                // more.
                for (int i = 0; i < warnings.Count && i < 8; i++) sb.Append("· ").Append(warnings[i]).Append("\r\n");
                if (warnings.Count > 8) sb.Append("…等共 ").Append(warnings.Count).Append(" 项\r\n");
                sb.Append("\r\n建议先关闭相关程序（活目录最好重启电脑后再搬）。\r\n");
                sb.Append("如果继续：数据仍会复制进保险箱，但原文件可能删不掉。\r\n\r\n要现在继续吗？");
                DialogResult go = MessageBox.Show(this, sb.ToString(), "发现正在使用的文件",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (go != DialogResult.Yes) return;
            }

            DialogResult confirm = MessageBox.Show(this,
                "即将开始加密 " + specs.Count + " 个保险箱，合计约 " + Format.Size(TotalSpecBytes()) + "。\r\n\r\n"
                + "加密完成后，原来的文件夹会在校验通过后被删除。\r\n"
                + "过程中请保持电脑开着、不要关窗口。\r\n\r\n确定现在开始吗？",
                "开始加密", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            // All run counters and result lists are reset before the thread starts, since the
            // worker and ExecutionFinished read them.
            cancelRequested = false;
            workRunning = true;
            executionDone = false;
            completedContainers = 0;
            succeededCount = 0;
            failedCount = 0;
            failureReasons = new List<string>();
            succeededSpecs = new List<ContainerSpec>();
            leftoverSources = new List<string>();
            lastEngineError = null;
            totalContainers = specs.Count;

            btnStart.Enabled = false;
            btnCancelRun.Enabled = true;
            btnInstall.Visible = false;
            btnInstall.Enabled = false;
            btnInstall.Text = "安装一键开关（在桌面生成快捷方式）";
            if (lblInstHint != null) lblInstHint.Visible = false;
            if (lblShortcutName != null) lblShortcutName.Visible = false;
            if (txtShortcutName != null) { txtShortcutName.Visible = false; txtShortcutName.Enabled = true; }
            lblSummary.Text = "";
            lblSummary.ForeColor = TextDark;
            pbMain.Value = 0;
            lblPhase.Text = "准备开始…";
            lblDetail.Text = "正在检查环境，请稍等。";
            txtLog.Clear();
            AppendLog("==== 开始加密，共 " + totalContainers + " 个保险箱 ====");
            RefreshNav();

            // The worker gets a copy of specs, so the plan list and the run list stay separate.
            List<ContainerSpec> snapshot = new List<ContainerSpec>(specs);
            workThread = new Thread(() => ExecuteWorker(snapshot, password));
            workThread.IsBackground = true;
            workThread.Name = "VaultMigrate";
            workThread.Start();
        }

        /// <summary>
        /// Migrates containers one at a time. Cancellation is checked only before each container,
        /// so a container already in progress always runs to completion. Each result updates the
        /// counters and lists, progress is posted after every container, and ExecutionFinished is
        /// posted once at the end.
        /// </summary>
        private void ExecuteWorker(List<ContainerSpec> runList, string password)
        {
            // scanMode false routes engine progress to ApplyRunProgress and the run page.
            UiSink sink = new UiSink(this, false);
            for (int i = 0; i < runList.Count; i++)
            {
                if (cancelRequested)
                {
                    AppendLogSafe("已取消：后面的保险箱不再处理。");
                    break;
                }
                ContainerSpec spec = runList[i];
                // Copied into a local for the posted delegate.
                int index = i;
                // Cleared so a fallback failure reason can only come from this container's own
                // error reports.
                lastEngineError = null;
                RunOnUi(delegate
                {
                    lblPhase.Text = "第 " + (index + 1) + " / " + totalContainers + " 个：" + spec.Label;
                    lblDetail.Text = "正在准备加密文件…";
                });
                AppendLogSafe("---- 开始处理：" + spec.Label + "　容器：" + spec.ContainerPath);

                bool ok = false;
                string errorText = null;
                try
                {
                    // Failure is either a false return or an exception; an exception's message
                    // becomes the reason and is also reported through the sink so it reaches the
                    // log.
                    ok = AppServices.Engine.Migrate(spec, password, sink);
                }
                catch (Exception ex)
                {
                    ok = false;
                    errorText = ex.Message;
                    try { sink.Error("处理「" + spec.Label + "」时出错：" + ex.Message); } catch (Exception) { }
                }

                // Updated before the progress post, so the bar reflects this container as done.
                completedContainers = i + 1;
                if (ok)
                {
                    succeededCount++;
                    succeededSpecs.Add(spec);
                    AppendLogSafe("✔ 完成：" + spec.Label);
                    // After a success, any source path that still exists is recorded as a
                    // leftover.
                    CheckSourceLeftovers(spec);
                }
                else
                {
                    failedCount++;
                    // Reason order: the exception message, else the last error the engine reported
                    // through the sink, else a generic text.
                    if (string.IsNullOrEmpty(errorText)) errorText = lastEngineError;
                    if (string.IsNullOrEmpty(errorText)) errorText = "原因不明，请查看上面的日志。";
                    failureReasons.Add(spec.Label + "：" + errorText);
                    AppendLogSafe("✘ 失败：" + spec.Label + "（" + errorText + "）");
                }

                RunOnUi(delegate { UpdateOverallProgress(); });
            }

            // Posted last, after every per-container post, with the cancel flag as it stands when
            // the loop ends.
            RunOnUi(delegate { ExecutionFinished(cancelRequested); });
        }

        /// <summary>
        /// Whole-run percentage from finished containers only, using integer division. Example: 2
        /// of 6 → 33.
        /// </summary>
        private void UpdateOverallProgress()
        {
            if (pbMain == null) return;
            int total = (totalContainers > 0) ? totalContainers : 1;
            int done = completedContainers;
            if (done > total) done = total;
            int percent = (done * 100) / total;
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            if (pbMain.Value != percent) pbMain.Value = percent;
        }

        /// <summary>
        /// Blends finished containers with the engine's percentage for the current one. Example: 4
        /// containers, 1 done, engine at 50 → (1 + 0.5) × 100 / 4 = 37.5 → 38. The phase line is
        /// prefixed with the position (done + 1 of total) while containers remain. SinkProgress
        /// passes "" rather than null for detail, so the detail line is overwritten on each report.
        /// </summary>
        private void ApplyRunProgress(string phase, int percent, string detail)
        {
            if (pbMain == null) return;
            int total = (totalContainers > 0) ? totalContainers : 1;
            int done = completedContainers;
            if (done > total) done = total;
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            int overall = (int)Math.Round((done + percent / 100.0) * 100.0 / total);
            if (overall < 0) overall = 0;
            if (overall > 100) overall = 100;
            if (pbMain.Value != overall) pbMain.Value = overall;
            if (!string.IsNullOrEmpty(phase))
            {
                if (done < total)
                    lblPhase.Text = "第 " + (done + 1) + " / " + total + " 个：" + phase;
                else
                    lblPhase.Text = phase;
            }
            if (detail != null) lblDetail.Text = detail;
        }

        /// <summary>
        /// Runs on the UI thread once the worker stops. It marks the run ended and writes the
        /// summary, with containers not processed because of cancellation counted as pending. It
        /// saves the config when anything succeeded, reveals the shortcut controls, then either
        /// closes the form (deferred close) or shows one result box.
        /// </summary>
        private void ExecutionFinished(bool cancelled)
        {
            workRunning = false;
            executionDone = true;
            btnCancelRun.Enabled = false;
            btnStart.Enabled = false;
            btnStart.Text = "已结束";
            // A cancelled run keeps its partial bar; otherwise the bar is filled.
            if (!cancelled && pbMain.Value < 100) pbMain.Value = 100;

            int pending = totalContainers - succeededCount - failedCount;
            if (pending < 0) pending = 0;
            string head = cancelled ? "已取消" : (failedCount == 0 ? "全部完成！" : "完成，但有失败");
            lblPhase.Text = head;
            lblDetail.Text = "成功 " + succeededCount + " 个，失败 " + failedCount + " 个"
                             + (pending > 0 ? "，未处理 " + pending + " 个" : "") + "。";

            StringBuilder sb = new StringBuilder();
            sb.Append(head).Append("：成功 ").Append(succeededCount).Append(" 个，失败 ")
              .Append(failedCount).Append(" 个");
            if (pending > 0) sb.Append("，未处理 ").Append(pending).Append(" 个");
            sb.Append("。");
            if (failureReasons.Count > 0)
            {
                sb.Append("\r\n失败原因：");
                for (int i = 0; i < failureReasons.Count; i++) sb.Append("\r\n· ").Append(failureReasons[i]);
            }
            if (leftoverSources.Count > 0)
            {
                sb.Append("\r\n注意：有 ").Append(leftoverSources.Count).Append(" 个原文件夹没有删干净（多半是正被程序占用）：");
                for (int i = 0; i < leftoverSources.Count && i < 4; i++) sb.Append("\r\n· ").Append(leftoverSources[i]);
                if (leftoverSources.Count > 4) sb.Append("\r\n…还有 ").Append(leftoverSources.Count - 4).Append(" 个");
            }
            lblSummary.Text = sb.ToString();
            // Red if anything failed, orange if only leftovers remain, otherwise green.
            lblSummary.ForeColor = (failedCount > 0) ? DangerRed : ((leftoverSources.Count > 0) ? WarnOrange : OkGreen);
            AppendLog("==== 处理结束：成功 " + succeededCount + " 个，失败 " + failedCount + " 个 ====");

            if (succeededCount > 0) SaveConfigSafely();

            btnInstall.Visible = true;
            // Install is shown in every case but enabled only when at least one container
            // succeeded and the shortcut service exists.
            btnInstall.Enabled = (succeededCount > 0 && AppServices.Shortcuts != null);
            if (lblShortcutName != null) lblShortcutName.Visible = true;
            if (txtShortcutName != null)
            {
                txtShortcutName.Enabled = true;
                txtShortcutName.Visible = true;
                // An empty name box is prefilled from the saved shortcut name or the default.
                if (txtShortcutName.Text.Trim().Length == 0)
                    txtShortcutName.Text = LoadShortcutName();
            }
            if (lblInstHint != null)
            {
                lblInstHint.Visible = true;
                UpdateShortcutHint();
            }
            StylePrimaryState(btnInstall, btnInstall.Enabled);
            AppendLog("配置保存完成，可以在「打开保险箱」里看到成功创建的保险箱。");
            RefreshNav();

            // A close confirmed during the run happens now; workRunning is already false, so
            // FormClosing lets it through, and the result box is skipped.
            if (closePending) { closePending = false; Close(); return; }

            if (failedCount > 0)
            {
                ShowError("有 " + failedCount + " 个保险箱没有加密成功，原因写在下面的汇总里。\r\n"
                          + "原来的文件夹没有删除，请放心。");
            }
            else if (leftoverSources.Count > 0)
            {
                StringBuilder msg = new StringBuilder();
                msg.Append("加密完成，数据已经安全放进保险箱（逐文件校验通过）。\r\n\r\n");
                msg.Append("但是原来这些文件夹还有内容没删干净（多半是正被程序占用）：\r\n");
                for (int i = 0; i < leftoverSources.Count && i < 5; i++) msg.Append("· ").Append(leftoverSources[i]).Append("\r\n");
                if (leftoverSources.Count > 5) msg.Append("…\r\n");
                msg.Append("\r\n请先关闭相关程序，再手动删除它们即可；保险箱里的数据不受影响。");
                ShowWarn(msg.ToString());
            }
            else if (!cancelled)
            {
                ShowInfo("加密完成！成功 " + succeededCount + " 个。\r\n"
                         + "原来的文件夹已经在校验通过后删除。\r\n\r\n"
                         + "下一步：想好快捷方式名字，点「安装一键开关」，以后在桌面上点一下就能打开或关闭保险箱。");
            }
        }

        /// <summary>
        /// Only raises the flag: the worker stops before the next container, and the cancel button
        /// stays disabled afterwards.
        /// </summary>
        private void CancelRunClick(object sender, EventArgs e)
        {
            if (!workRunning) return;
            DialogResult r = MessageBox.Show(this,
                "确定要取消吗？\r\n\r\n正在处理的这个保险箱会先做完，然后才停下来（这样不会损坏数据）。",
                "取消加密", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
            cancelRequested = true;
            btnCancelRun.Enabled = false;
            lblPhase.Text = "正在停止…";
            lblDetail.Text = "当前这个保险箱处理完就会停下来，请稍等。";
            AppendLog("你点了取消：当前保险箱做完后停止。");
        }

        /// <summary>
        /// Merges the successful specs into the saved config. It loads the existing list (a load
        /// failure counts as empty), drops entries whose container path matches a new success,
        /// appends the successes and saves. Failed specs are never written. Example: saved A and B,
        /// run succeeds for B' (same path as B) and C → saved A, B', C. A save failure is logged
        /// and reported, since the containers already exist.
        /// </summary>
        private void SaveConfigSafely()
        {
            try
            {
                string path = AppServices.ConfigPath;
                if (string.IsNullOrEmpty(path)) path = ConfigStore.DefaultPath;
                List<ContainerSpec> old = new List<ContainerSpec>();
                try { old = ConfigStore.Load(path); }
                catch (Exception) { old = new List<ContainerSpec>(); }
                if (old == null) old = new List<ContainerSpec>();

                HashSet<string> newPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < succeededSpecs.Count; i++)
                    if (succeededSpecs[i].ContainerPath != null) newPaths.Add(succeededSpecs[i].ContainerPath);

                List<ContainerSpec> merged = new List<ContainerSpec>();
                for (int i = 0; i < old.Count; i++)
                {
                    ContainerSpec o = old[i];
                    if (o == null) continue;
                    if (o.ContainerPath != null && newPaths.Contains(o.ContainerPath)) continue;
                    merged.Add(o);
                }
                for (int i = 0; i < succeededSpecs.Count; i++) merged.Add(succeededSpecs[i]);

                ConfigStore.Save(path, merged);
                AppendLog("配置已保存：" + path + "（共 " + merged.Count + " 个保险箱）");
            }
            catch (Exception ex)
            {
                AppendLog("保存配置失败：" + ex.Message);
                ShowError("保险箱已经创建成功，但保存配置时出错：\r\n" + ex.Message
                          + "\r\n\r\n请记下刚才成功的位置，必要时联系技术人员。");
            }
        }

        /// <summary>
        /// Ignored while an install thread is alive. The name is sanitized, written back into the
        /// box and saved to disk before the install thread starts; the box stays locked until
        /// InstallFinished.
        /// </summary>
        private void InstallClick(object sender, EventArgs e)
        {
            if (AppServices.Shortcuts == null)
            {
                ShowError("程序没有正确初始化（快捷方式组件为空）。请联系技术人员。");
                return;
            }
            if (installThread != null && installThread.IsAlive) return;

            string shortcutName = (txtShortcutName == null) ? null : txtShortcutName.Text.Trim();
            if (string.IsNullOrEmpty(shortcutName)) shortcutName = DefaultShortcutName();
            shortcutName = ShortcutInstaller.SanitizeShortcutName(shortcutName);
            if (txtShortcutName != null)
            {
                txtShortcutName.Text = shortcutName;
                txtShortcutName.Enabled = false;
            }
            SaveShortcutName(shortcutName);

            btnInstall.Enabled = false;
            btnInstall.Text = "正在安装…";
            StylePrimaryState(btnInstall, false);
            AppendLog("开始安装桌面快捷方式和一键开关（快捷方式名字：" + shortcutName + "）…");
            UiSink sink = new UiSink(this, false);
            installThread = new Thread(() => InstallWorker(sink, shortcutName));
            installThread.IsBackground = true;
            installThread.Name = "VaultShortcut";
            installThread.Start();
        }

        /// <summary>
        /// Runs on the install thread. It passes the executable path and the config path to the
        /// shortcut service and posts the outcome back; an exception becomes the error text with ok
        /// left false.
        /// </summary>
        private void InstallWorker(IEngineSink sink, string shortcutName)
        {
            bool ok = false;
            string errorText = null;
            try
            {
                string path = AppServices.ConfigPath;
                if (string.IsNullOrEmpty(path)) path = ConfigStore.DefaultPath;
                ok = AppServices.Shortcuts.InstallNamed(Application.ExecutablePath, path,
                                                        shortcutName, sink);
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
            }
            string captured = errorText;
            RunOnUi(delegate { InstallFinished(ok, captured); });
        }

        /// <summary>
        /// Re-enables the button and name box in both cases, so the user can install again under
        /// another name. The success message shows the sanitized name.
        /// </summary>
        private void InstallFinished(bool ok, string error)
        {
            btnInstall.Text = "安装一键开关（在桌面生成快捷方式）";
            btnInstall.Enabled = true;
            if (txtShortcutName != null) txtShortcutName.Enabled = true;
            StylePrimaryState(btnInstall, true);
            if (ok)
            {
                string name = "保险箱";
                try
                {
                    if (txtShortcutName != null && txtShortcutName.Text.Trim().Length > 0)
                        name = ShortcutInstaller.SanitizeShortcutName(txtShortcutName.Text);
                }
                catch (Exception) { }
                AppendLog("✔ 一键开关和桌面快捷方式安装完成。");
                RefreshNav();
                ShowInfo("桌面已生成「打开" + name + "」「关闭" + name + "」快捷方式。\r\n"
                         + "以后点桌面上的图标，输入口令就能打开保险箱。\r\n"
                         + "如果还想改名字，改上面的「桌面快捷方式名字」再点一次安装即可。");
            }
            else
            {
                string detail = string.IsNullOrEmpty(error) ? "原因不明确，请查看处理日志。" : error;
                AppendLog("✘ 安装失败：" + detail);
                RefreshNav();
                ShowError("快捷方式安装失败：" + detail);
            }
        }

        private void ShortcutNameChanged(object sender, EventArgs e)
        {
            UpdateShortcutHint();
        }

        /// <summary>
        /// Previews the two shortcut names built from the sanitized text, and appends a suggestion
        /// to pick another name when the result equals the default name.
        /// </summary>
        private void UpdateShortcutHint()
        {
            if (lblInstHint == null || txtShortcutName == null) return;
            string safe = ShortcutInstaller.SanitizeShortcutName(txtShortcutName.Text);
            lblInstHint.Text = "安装后桌面上会出现「打开" + safe + "」「关闭" + safe + "」两个图标。";
            if (safe == "保险箱")
                lblInstHint.Text += " 建议换个名字（例如 codex），免得和旧的一键开关重名。";
        }

        /// <summary>
        /// Uses the single container's label, trimmed and without leading dots, only when exactly
        /// one container is planned; otherwise the fixed default name.
        /// </summary>
        private string DefaultShortcutName()
        {
            try
            {
                if (specs != null && specs.Count == 1 && specs[0] != null
                    && !string.IsNullOrEmpty(specs[0].Label))
                {
                    string label = specs[0].Label.Trim().TrimStart('.').Trim();
                    if (label.Length > 0) return label;
                }
            }
            catch (Exception) { }
            return "保险箱";
        }

        /// <summary>
        /// A text file stored in the same directory as the config file; null when that directory
        /// cannot be determined.
        /// </summary>
        private static string ShortcutNameFilePath()
        {
            try
            {
                string path = AppServices.ConfigPath;
                if (string.IsNullOrEmpty(path)) path = ConfigStore.DefaultPath;
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return null;
                return Path.Combine(dir, "shortcut-name.txt");
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the saved name trimmed, or the default when the file is missing, empty or
        /// unreadable.
        /// </summary>
        private string LoadShortcutName()
        {
            try
            {
                string f = ShortcutNameFilePath();
                if (!string.IsNullOrEmpty(f) && File.Exists(f))
                {
                    string t = File.ReadAllText(f, Encoding.UTF8).Trim();
                    if (t.Length > 0) return t;
                }
            }
            catch (Exception) { }
            return DefaultShortcutName();
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark; write failures are ignored, since the name is
        /// only a convenience.
        /// </summary>
        private void SaveShortcutName(string name)
        {
            try
            {
                string f = ShortcutNameFilePath();
                if (string.IsNullOrEmpty(f)) return;
                File.WriteAllText(f, name, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        // ================================================================
        // 迁移结果检查
        // ================================================================
        private void CheckSourceLeftovers(ContainerSpec spec)
        {
            // Runs on the migration thread after a successful container, and only for specs that
            // delete their sources. A source that still exists, or whose existence cannot be
            // checked, is recorded as a leftover.
            if (spec == null || !spec.DeleteSource || spec.Sources == null) return;
            for (int i = 0; i < spec.Sources.Count; i++)
            {
                string path = spec.Sources[i];
                if (string.IsNullOrEmpty(path)) continue;
                bool still;
                try { still = Directory.Exists(path) || File.Exists(path); }
                catch (Exception) { still = true; }
                if (still)
                {
                    leftoverSources.Add(path);
                    AppendLogSafe("提示：原文件夹仍然存在（可能被占用），请在关闭相关程序后手动删除：" + path);
                }
            }
        }

        /// <summary>
        /// Pre-run check of every source: a name-based test for folders that look like live program
        /// data, plus a probe of up to 200 files for one held open by another process. Each finding
        /// becomes one warning line.
        /// </summary>
        private List<string> FindSourceWarnings()
        {
            List<string> warnings = new List<string>();
            for (int i = 0; i < specs.Count; i++)
            {
                ContainerSpec spec = specs[i];
                if (spec == null || spec.Sources == null) continue;
                for (int k = 0; k < spec.Sources.Count; k++)
                {
                    string path = spec.Sources[k];
                    if (string.IsNullOrEmpty(path)) continue;
                    string liveReason = LiveFolderReason(path);
                    if (liveReason != null) warnings.Add("「" + spec.Label + "」" + liveReason);
                    string locked = FindLockedFile(path, 200);
                    if (locked != null)
                    {
                        string shown;
                        try { shown = Path.GetFileName(locked); }
                        catch (Exception) { shown = locked; }
                        warnings.Add("「" + spec.Label + "」有文件正被占用（例如 " + shown + "），请先关闭相关程序");
                    }
                }
            }
            return warnings;
        }

        /// <summary>
        /// Matches the lower-cased full path against a fixed list of folder names, only as whole
        /// path segments: either "\name\" inside the path or "\name" at its end. Example:
        /// "C:\Users\x\AppData\Local" matches "appdata"; "C:\myappdata" does not. An unresolvable
        /// path gives no warning.
        /// </summary>
        private static string LiveFolderReason(string path)
        {
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return null; }
            string lower = full.ToLowerInvariant();
            string[] badNames = { ".codex", ".dsh", ".ssh", ".cache", ".git", "appdata", "program files", "windows" };
            for (int i = 0; i < badNames.Length; i++)
            {
                if (lower.IndexOf("\\" + badNames[i] + "\\") >= 0 || lower.EndsWith("\\" + badNames[i]))
                    return "看起来是程序正在使用的数据目录（" + badNames[i] + "），搬之前请先关闭相关程序";
            }
            return null;
        }

        /// <summary>
        /// Iterative depth-first walk with a stack that checks at most maxFiles files and returns
        /// the first one that cannot be opened exclusively, or null. Unreadable directories count
        /// as empty, and reparse points are not followed, so the walk stays inside the source tree.
        /// A single file as root is tested directly.
        /// </summary>
        private static string FindLockedFile(string root, int maxFiles)
        {
            try
            {
                if (File.Exists(root)) return IsLockedFile(root) ? root : null;
                if (!Directory.Exists(root)) return null;
                Stack<string> stack = new Stack<string>();
                stack.Push(root);
                int seen = 0;
                while (stack.Count > 0 && seen < maxFiles)
                {
                    string dir = stack.Pop();
                    string[] files;
                    string[] subs;
                    try { files = Directory.GetFiles(dir); }
                    catch (Exception) { files = new string[0]; }
                    try { subs = Directory.GetDirectories(dir); }
                    catch (Exception) { subs = new string[0]; }
                    for (int i = 0; i < files.Length && seen < maxFiles; i++)
                    {
                        seen++;
                        if (IsLockedFile(files[i])) return files[i];
                    }
                    for (int i = 0; i < subs.Length; i++)
                    {
                        try
                        {
                            FileAttributes attr = File.GetAttributes(subs[i]);
                            if ((attr & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch (Exception) { continue; }
                        stack.Push(subs[i]);
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static bool IsLockedFile(string path)
        {
            // Opening with FileShare.None fails with an IOException while another handle is open,
            // and that counts as locked. Other failures, such as denied access, do not.
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fs.Close();
                }
                return false;
            }
            catch (IOException) { return true; }
            catch (Exception) { return false; }
        }

        // ================================================================
        // 日志与进度回调
        // ================================================================
        private void SinkLog(string text, bool scanMode)
        {
            // Null text becomes "". In scan mode the line also replaces the scan status text.
            string line = (text == null) ? "" : text;
            RunOnUi(delegate
            {
                AppendLog(line);
                if (scanMode) SetScanStatus(line, false);
            });
        }

        private void SinkError(string text, bool scanMode)
        {
            string line = (text == null) ? "" : text;
            // Stored on the calling thread before posting, so ExecuteWorker can read it right
            // after Migrate returns, without waiting for the UI thread.
            lastEngineError = line;
            RunOnUi(delegate
            {
                AppendLog("【错误】" + line);
                if (scanMode) SetScanStatus("扫描出错：" + line, true);
            });
        }

        private void SinkProgress(string phase, int percent, string detail, bool scanMode)
        {
            string phaseText = (phase == null) ? "" : phase;
            string detailText = (detail == null) ? "" : detail;
            RunOnUi(delegate
            {
                if (scanMode)
                {
                    // Scan mode joins phase and detail with a full-width colon, shows whichever
                    // part is present, and ignores the percentage. Run mode passes all three to
                    // ApplyRunProgress.
                    string shown = phaseText;
                    if (detailText.Length > 0)
                    {
                        if (shown.Length > 0) shown = shown + "：" + detailText;
                        else shown = detailText;
                    }
                    if (shown.Length > 0) SetScanStatus(shown, false);
                    if (pbScan != null && phaseText.Length > 0) pbScan.Visible = true;
                }
                else
                {
                    ApplyRunProgress(phaseText, percent, detailText);
                }
            });
        }

        /// <summary>
        /// Thread-safe form of AppendLog for the worker thread.
        /// </summary>
        private void AppendLogSafe(string text)
        {
            string line = (text == null) ? "" : text;
            RunOnUi(delegate { AppendLog(line); });
        }

        /// <summary>
        /// Must run on the UI thread. Past 300,000 characters the log is cut to its last 500 lines
        /// before appending, which bounds its size on long runs. Each line gets a local HH:mm:ss
        /// timestamp, and the view scrolls to the end.
        /// </summary>
        private void AppendLog(string text)
        {
            if (txtLog == null || txtLog.IsDisposed) return;
            string line = (text == null) ? "" : text;
            try
            {
                if (txtLog.TextLength > 300000)
                {
                    string[] lines = txtLog.Lines;
                    int start = lines.Length > 500 ? lines.Length - 500 : 0;
                    StringBuilder sb = new StringBuilder();
                    for (int i = start; i < lines.Length; i++) sb.Append(lines[i]).Append("\r\n");
                    txtLog.Text = sb.ToString();
                }
                txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + "\r\n");
                txtLog.SelectionStart = txtLog.TextLength;
                txtLog.ScrollToCaret();
            }
            catch (Exception) { }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused outright during a scan.
            if (scanRunning)
            {
                e.Cancel = true;
                ShowWarn("正在扫描，请等扫描完成后再关闭窗口。");
                return;
            }
            if (workRunning)
            {
                DialogResult r = MessageBox.Show(this,
                    "正在加密，现在直接关窗口有风险。\r\n\r\n建议点「取消」，等当前这个保险箱处理完再关闭。\r\n\r\n还是要现在退出吗？",
                    "确认退出", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // Even after Yes the close is cancelled: closePending and cancelRequested are set,
                // and ExecutionFinished closes the form once the current container is done.
                e.Cancel = true;
                closePending = true;
                cancelRequested = true;
                btnCancelRun.Enabled = false;
                lblPhase.Text = "正在安全停止…";
                lblDetail.Text = "当前保险箱处理完成后会自动关闭窗口，请稍等。";
                AppendLog("收到退出请求：当前保险箱处理完后自动关闭窗口。");
            }
        }

        /// <summary>
        /// IEngineSink adapter handed to the engine, one per operation. It forwards log, error and
        /// progress calls to the form with its scanMode, and those form methods marshal to the UI
        /// thread, so the engine may call it from any thread.
        /// </summary>
        private sealed class UiSink : IEngineSink
        {
            private readonly MainForm form;
            private readonly bool scanMode;

            public UiSink(MainForm form, bool scanMode)
            {
                this.form = form;
                this.scanMode = scanMode;
            }

            public void Log(string text)
            {
                if (form != null) form.SinkLog(text, scanMode);
            }

            public void Error(string text)
            {
                if (form != null) form.SinkError(text, scanMode);
            }

            public void Progress(string phase, int percent, string detail)
            {
                if (form != null) form.SinkProgress(phase, percent, detail, scanMode);
            }
        }
    }
}
