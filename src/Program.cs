/*
 * Chooses the run mode from the first command-line argument. The modes are an engine self-test
 * without UI, unmounting all vaults with a summary box, a small form that opens the saved vaults,
 * or the main wizard. Shared services are registered on AppServices before any mode runs, so every
 * mode uses the same engine and config path. The open and wizard modes first offer to install
 * VeraCrypt when it is missing. TextSink collects engine messages as plain text for those message
 * boxes and result cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using VaultKeeper.Engine;

namespace VaultKeeper
{
    // 程序入口：
    //   （无参数）   加密向导 MainForm
    //   --open       「打开保险箱」小窗口（计划任务 VaultOpen_<名> 运行它）
    //   --close      卸载 V–Z 上的全部保险箱（计划任务 VaultClose_<名> 运行它）
    //   --selftest   引擎自检（无界面），返回自检退出码
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Set before dispatch so Selftest and VeraCryptInstaller, which read
            // AppServices.Engine, use this engine instance.
            AppServices.Engine = new VaultEngine();
            AppServices.Shortcuts = new ShortcutInstaller();
            AppServices.ConfigPath = ConfigStore.DefaultPath;

            // Only the first argument counts and case is ignored; anything unrecognised opens the
            // wizard.
            string mode = (args.Length > 0) ? args[0].ToLowerInvariant() : "";
            // The self-test returns before any WinForms setup and never triggers the install
            // offer.
            if (mode == "--selftest") return Selftest.Run();

            // These must run before the first window is created, so they come before every message
            // box and form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Closing never offers an installation; it reports whatever the engine logged, errors
            // included.
            if (mode == "--close")
            {
                TextSink sink = new TextSink();
                AppServices.Engine.UnmountAll(sink);
                MessageBox.Show(sink.Text, "关闭保险箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // The chosen form still opens if the user declines or the installation fails.
            OfferVeraCryptInstall();
            // The config is read at startup, so the list shows the vaults saved at that moment.
            if (mode == "--open") Application.Run(new OpenVaultForm(ConfigStore.Load(AppServices.ConfigPath)));
            else Application.Run(new MainForm());
            return 0;
        }

        // 没装 VeraCrypt 时：有随附安装包就问要不要现在装；没有就提示手动安装。
        private static void OfferVeraCryptInstall()
        {
            if (VeraCryptInstaller.IsInstalled()) return;
            string msi = VeraCryptInstaller.FindMsi();
            if (msi == null)
            {
                MessageBox.Show("没有检测到 VeraCrypt。\r\n请先把 VeraCrypt 安装到 C:\\Program Files\\VeraCrypt，再使用保险箱助手。",
                    "需要 VeraCrypt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult r = MessageBox.Show("没有检测到 VeraCrypt，保险箱需要它才能加密。\r\n\r\n要现在安装随附的 VeraCrypt 吗？\r\n" + msi,
                "需要 VeraCrypt", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            // No progress callback is passed; the call blocks until msiexec ends or times out.
            int code = VeraCryptInstaller.Install(msi, null);
            // 3010 counts as installed even though a restart is pending.
            bool installed = (code == 0 || code == 3010);
            // Gives the engine up to 60 s to see the new installation; the result is not used, and
            // the message below reflects only the exit code.
            if (installed) VeraCryptInstaller.WaitUntilInstalled(60000);
            MessageBox.Show(VeraCryptInstaller.DescribeExitCode(code), "安装 VeraCrypt",
                MessageBoxButtons.OK, installed ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
    }

    // 把引擎汇报的日志和错误攒成一段文字（进度不记）。
    internal sealed class TextSink : IEngineSink
    {
        private readonly StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Trim removes the trailing line break added after the last message.
        /// </summary>
        public string Text { get { return sb.ToString().Trim(); } }

        public void Log(string text) { sb.Append(text).Append("\r\n"); }
        public void Error(string text) { sb.Append(text).Append("\r\n"); }
        /// <summary>
        /// Progress is dropped, so Text holds only log and error lines.
        /// </summary>
        public void Progress(string phase, int percent, string detail) { }
    }

    // 「打开保险箱」：列出配置里的保险箱，输入一次口令，逐个挂载并显示得到的盘符或错误。
    internal sealed class OpenVaultForm : Form
    {
        /// <summary>
        /// Row i of lvVaults shows vaults[i]; OpenClick relies on this index match to place each
        /// result.
        /// </summary>
        private readonly List<ContainerSpec> vaults;
        internal ListView lvVaults;
        internal TextBox txtPwd;

        public OpenVaultForm(List<ContainerSpec> vaults)
        {
            this.vaults = vaults;
            Text = "打开保险箱";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 400);
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 10F);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 3;
            root.RowCount = 3;
            root.Padding = new Padding(12);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            Label hint = new Label();
            hint.AutoSize = true;
            hint.Text = vaults.Count == 0
                ? "还没有保存的保险箱。请先用保险箱助手创建保险箱。"
                : "共 " + vaults.Count + " 个保险箱。输入口令后点「打开」，每个保险箱会挂载成一个盘符。";
            root.Controls.Add(hint, 0, 0);
            root.SetColumnSpan(hint, 3);

            lvVaults = new ListView();
            lvVaults.Dock = DockStyle.Fill;
            lvVaults.View = View.Details;
            lvVaults.FullRowSelect = true;
            lvVaults.Columns.Add("保险箱", 140);
            lvVaults.Columns.Add("容器位置", 320);
            lvVaults.Columns.Add("结果", 220);
            for (int i = 0; i < vaults.Count; i++)
            {
                ListViewItem item = new ListViewItem(vaults[i].Label);
                item.SubItems.Add(vaults[i].ContainerPath);
                item.SubItems.Add("");
                lvVaults.Items.Add(item);
            }
            root.Controls.Add(lvVaults, 0, 1);
            root.SetColumnSpan(lvVaults, 3);

            Label lblPwd = new Label();
            lblPwd.AutoSize = true;
            lblPwd.Text = "口令：";
            lblPwd.Anchor = AnchorStyles.Left;
            root.Controls.Add(lblPwd, 0, 2);

            txtPwd = new TextBox();
            txtPwd.Dock = DockStyle.Fill;
            txtPwd.UseSystemPasswordChar = true;
            root.Controls.Add(txtPwd, 1, 2);

            Button btnOpen = new Button();
            btnOpen.Text = "打开";
            btnOpen.AutoSize = true;
            // With no saved vaults there is nothing to mount, so the button starts disabled.
            btnOpen.Enabled = vaults.Count > 0;
            btnOpen.Click += OpenClick;
            root.Controls.Add(btnOpen, 2, 2);
            // Enter in the password box triggers the open.
            AcceptButton = btnOpen;
            ActiveControl = txtPwd;
        }

        internal void OpenClick(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // Mounts run one after another on the UI thread with the same password, and each
                // vault gets its own sink so its cell shows only its own messages.
                for (int i = 0; i < vaults.Count; i++)
                {
                    TextSink sink = new TextSink();
                    char letter = AppServices.Engine.Mount(vaults[i], txtPwd.Text, sink);
                    // '\0' is taken as "no drive letter", and then the collected log and error
                    // text is shown instead.
                    lvVaults.Items[i].SubItems[2].Text = (letter != '\0') ? "已打开：" + letter + ": 盘" : sink.Text;
                }
            }
            finally { Cursor = Cursors.Default; }
        }
    }
}
