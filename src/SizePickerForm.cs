/*
 * Dialog for choosing the byte size of one container from the source size, an existing size and
 * the free space on the target drive. Three sizes are derived from the source: a recommended one
 * with fixed headroom, and 1.5× and 2× the source. Each is rounded up to whole MB and kept at or
 * above a 32 MB floor. A fourth option takes a GB value from a number box. Every change of option
 * or value goes through SelectionChanged into UpdatePreview, which refreshes the option texts and
 * the warning line and enables OK only for sizes that fit. OkClick repeats the checks and stores
 * the result in SelectedBytes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VaultKeeper
{
    // ==========================================
    // 容器大小挑选窗口（620×470）
    //  1) 信息区：2 行（保险箱 / 源内容+目标盘）；
    //  2) 4 个选项：自动推荐 / ×1.5 / ×2 / 自定义；
    //  3) 底部按钮：「确定」+「取消」；
    //  4) 字体：MakeFont 走系统消息框字体。
    // ==========================================
    public class SizePickerForm : Form
    {
        /// <summary>
        /// GB is a double for fractional conversions; MB is a long for exact integer rounding.
        /// </summary>
        private const double GB = 1024.0 * 1024.0 * 1024.0;
        private const long MB = 1048576L;
        /// <summary>
        /// Every computed or typed size is raised to at least this value.
        /// </summary>
        private const long MinContainerBytes = 32L * MB; // 32 MB （下限）

        private static readonly Color TextDark = Color.FromArgb(32, 44, 66);
        private static readonly Color TextGray = Color.FromArgb(96, 104, 118);
        private static readonly Color DangerRed = Color.FromArgb(196, 32, 32);
        private static readonly Color OkGreen = Color.FromArgb(20, 122, 60);
        private static readonly Color WarnOrange = Color.FromArgb(186, 108, 0);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);

        private readonly string label;
        private readonly long sourceBytes;
        /// <summary>
        /// An existing size used only to preselect an option; 0 or less means none.
        /// </summary>
        private readonly long currentBytes;
        /// <summary>
        /// 0 or less means unknown, which turns off the free-space check and shows "unknown" in the
        /// info text.
        /// </summary>
        private readonly long freeBytes;
        private readonly string drive;

        private RadioButton rbAuto;
        private RadioButton rb15;
        private RadioButton rb2;
        private RadioButton rbCustom;
        private NumericUpDown numCustom;
        private Label lblInfo;
        private Label lblWarn;
        private Label lblTip;
        private Button btnOk;

        /// <summary>
        /// Set only when OK passes its checks; after a cancel it stays 0.
        /// </summary>
        public long SelectedBytes { get; private set; }

        public SizePickerForm(string label, long sourceBytes, long currentBytes, long freeBytes, string drive)
        {
            this.label = (label == null) ? "保险箱" : label;
            // A negative source size is treated as 0, which sends all derived sizes to the 32 MB
            // floor.
            this.sourceBytes = (sourceBytes < 0L) ? 0L : sourceBytes;
            this.currentBytes = currentBytes;
            this.freeBytes = freeBytes;
            this.drive = drive;

            // BuildUi must create every control before PickInitial checks a radio. UpdatePreview
            // then fills the option texts and warning in every case, even when no CheckedChanged
            // fired.
            BuildUi();
            PickInitial();
            UpdatePreview();
        }

        private void BuildUi()
        {
            Text = "设置容器大小";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 470);
            MinimumSize = new Size(560, 430);
            BackColor = Color.White;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            this.Font = MakeFont(10.0f, FontStyle.Regular);

            // 4 行布局：信息区 / GroupBox / Warn / 按钮行
            TableLayoutPanel outer = new TableLayoutPanel();
            outer.Dock = DockStyle.Fill;
            outer.ColumnCount = 1;
            outer.RowCount = 4;
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 92f));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 218f));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            outer.Padding = new Padding(16, 14, 16, 12);
            outer.Margin = new Padding(0);
            Controls.Add(outer);

            // ① 信息区：2 行文字（保险箱 ／ 源 + 盘），左对齐
            lblInfo = new Label();
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.AutoSize = false;
            lblInfo.Font = MakeFont(10.0f, FontStyle.Regular);
            lblInfo.ForeColor = TextDark;
            lblInfo.Text = BuildInfoText();
            outer.Controls.Add(lblInfo, 0, 0);

            // ② 容器大小 GroupBox
            GroupBox box = new GroupBox();
            box.Dock = DockStyle.Fill;
            box.Text = "容器大小（建好后不能改，只能新建一个再搬）";
            box.Font = MakeFont(10.0f, FontStyle.Regular);
            box.ForeColor = TextDark;
            outer.Controls.Add(box, 0, 1);

            // All four radios share the GroupBox, so checking one unchecks the others.
            rbAuto = MakeRadio("自动推荐");
            rbAuto.Location = new Point(18, 30);
            rbAuto.CheckedChanged += SelectionChanged;
            box.Controls.Add(rbAuto);

            rb15 = MakeRadio("更宽裕：源内容 × 1.5");
            rb15.Location = new Point(18, 70);
            rb15.CheckedChanged += SelectionChanged;
            box.Controls.Add(rb15);

            rb2 = MakeRadio("更宽裕：源内容 × 2");
            rb2.Location = new Point(18, 110);
            rb2.CheckedChanged += SelectionChanged;
            box.Controls.Add(rb2);

            rbCustom = MakeRadio("自定义：");
            rbCustom.Location = new Point(18, 150);
            rbCustom.CheckedChanged += SelectionChanged;
            box.Controls.Add(rbCustom);

            numCustom = new NumericUpDown();
            numCustom.Location = new Point(120, 148);
            numCustom.Size = new Size(130, 28);
            numCustom.Font = MakeFont(10.5f, FontStyle.Regular);
            numCustom.DecimalPlaces = 2;
            // 0.03 GB is about 30.72 MB, under the floor, so GetChosenBytes lifts such a value to
            // 32 MB.
            numCustom.Minimum = 0.03m; // 0.03 GB
            numCustom.Maximum = 8000m;
            numCustom.Increment = 0.5m; // 0.5 GB
            numCustom.ThousandsSeparator = true;
            numCustom.ValueChanged += SelectionChanged;
            box.Controls.Add(numCustom);

            Label lbl = new Label();
            lbl.Text = "GB";
            lbl.AutoSize = true;
            lbl.Location = new Point(256, 152);
            lbl.Font = MakeFont(10.0f, FontStyle.Regular);
            lbl.ForeColor = TextGray;
            box.Controls.Add(lbl);

            // 单位说明
            lblTip = new Label();
            lblTip.Text = "提示：容器大小按「GB」计算，1 GB = 1024 MB；一般用「自动推荐」最省心。";
            lblTip.AutoSize = false;
            lblTip.Location = new Point(18, 182);
            lblTip.Size = new Size(560, 28);
            lblTip.Font = MakeFont(9.0f, FontStyle.Regular);
            lblTip.ForeColor = TextGray;
            box.Controls.Add(lblTip);

            // 警告 Label
            lblWarn = new Label();
            lblWarn.Dock = DockStyle.Fill;
            lblWarn.AutoSize = false;
            lblWarn.TextAlign = ContentAlignment.TopLeft;
            lblWarn.Font = MakeFont(9.5f, FontStyle.Bold);
            lblWarn.ForeColor = DangerRed;
            outer.Controls.Add(lblWarn, 0, 2);

            // 底部按钮行（确定 + 取消），右对齐
            TableLayoutPanel btnRow = new TableLayoutPanel();
            btnRow.Dock = DockStyle.Fill;
            btnRow.ColumnCount = 3;
            btnRow.RowCount = 1;
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            btnRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            btnRow.Margin = new Padding(0);
            outer.Controls.Add(btnRow, 0, 3);

            btnOk = MakeButton("确定", 100, 36, true);
            btnOk.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnOk.Margin = new Padding(0, 8, 8, 0);
            btnOk.Click += OkClick;
            btnRow.Controls.Add(btnOk, 1, 0);

            Button btnCancel = MakeButton("取消", 100, 36, false);
            btnCancel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnCancel.Margin = new Padding(0, 8, 0, 0);
            // Setting DialogResult on the button makes the modal dialog close with Cancel when it
            // is clicked.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnRow.Controls.Add(btnCancel, 2, 0);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private string BuildInfoText()
        {
            // A non-positive freeBytes is shown as unknown instead of as a size.
            string driveText = (freeBytes > 0L) ? FormatSize(freeBytes) : "未知";
            string driveLetter = string.IsNullOrEmpty(drive) ? "未知盘" : drive;
            return "保险箱：" + label + "\r\n" +
                   "源内容大小：" + FormatSize(sourceBytes) + "        目标盘：" + driveLetter + "（可用 " + driveText + "）";
        }

        private static RadioButton MakeRadio(string text)
        {
            RadioButton r = new RadioButton();
            r.Text = text;
            r.AutoSize = true;
            r.Font = MakeFont(10.0f, FontStyle.Regular);
            r.ForeColor = TextDark;
            return r;
        }

        private static Font MakeFont(float size, FontStyle style)
        {
            FontFamily ff = null;
            // Falls back to the generic sans-serif family if the system message-box font cannot be
            // read.
            try { ff = SystemFonts.MessageBoxFont.FontFamily; }
            catch { ff = null; }
            if (ff == null) ff = FontFamily.GenericSansSerif;
            return new Font(ff, size, style, GraphicsUnit.Point);
        }

        private static Button MakeButton(string text, int width, int height, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = width;
            b.Height = height;
            b.Font = MakeFont(10.0f, primary ? FontStyle.Bold : FontStyle.Regular);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.UseVisualStyleBackColor = false;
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

        // ---------- 算法 ----------

        private static long RoundMb(long bytes)
        {
            // Example: 1 byte becomes 1 MB, 1048577 bytes becomes 2 MB, and an exact multiple of
            // MB stays as it is.
            if (bytes <= 0) return 0;
            return ((bytes + MB - 1) / MB) * MB;
        }

        private long AutoBytes()
        {
            // 5% plus 32 MB of headroom; for a 100 MB source this is 105 MB + 32 MB = 137 MB,
            // already whole MB. A 0-byte source gives exactly 32 MB.
            double want = sourceBytes * 1.05 + 32.0 * MB;
            long size = (long)Math.Ceiling(want);
            size = RoundMb(size);
            if (size < MinContainerBytes) size = MinContainerBytes;
            return size;
        }

        private long WideBytes(double factor)
        {
            // For a 100 MB source, 1.5 gives 150 MB and 2.0 gives 200 MB; a 0-byte source gives 0,
            // which is raised to the 32 MB floor.
            double want = sourceBytes * factor;
            long size = (long)Math.Ceiling(want);
            size = RoundMb(size);
            if (size < MinContainerBytes) size = MinContainerBytes;
            return size;
        }

        private void PickInitial()
        {
            // Without an existing size the recommended option is the default.
            if (currentBytes <= 0)
            {
                rbAuto.Checked = true;
                return;
            }
            long autoB = AutoBytes();
            long w15 = WideBytes(1.5);
            long w2 = WideBytes(2.0);
            // The order breaks ties: for a 0-byte source all three presets are 32 MB, and the
            // recommended one wins.
            if (Near(currentBytes, autoB)) { rbAuto.Checked = true; return; }
            if (Near(currentBytes, w15)) { rb15.Checked = true; return; }
            if (Near(currentBytes, w2)) { rb2.Checked = true; return; }
            rbCustom.Checked = true;
            // Any other size is shown as custom GB rounded to two places and clamped to the box's
            // range, e.g. 5368709120 bytes shows 5.00.
            decimal gbv = (decimal)(currentBytes / GB);
            if (gbv < numCustom.Minimum) gbv = numCustom.Minimum;
            if (gbv > numCustom.Maximum) gbv = numCustom.Maximum;
            numCustom.Value = Math.Round(gbv, 2);
        }

        private static bool Near(long a, long b)
        {
            // Tolerance is 1 MB either way, inclusive, so an existing size that only differs by
            // rounding maps back to its preset.
            long d = a - b;
            if (d < 0) d = -d;
            // 差距不超过 1 MB 就当作同一档
            return d <= MB;
        }

        private void SelectionChanged(object sender, EventArgs e)
        {
            // These guards let events raised while BuildUi is still creating controls pass without
            // effect.
            if (numCustom == null) return;
            bool custom = (rbCustom != null && rbCustom.Checked);
            // The number box is editable only while the custom option is checked.
            numCustom.Enabled = custom;
            if (custom)
            {
                // 让自定义框带出当前已选的字节数
                long cand = GetChosenBytes();
                // The box is rewritten with the size the current selection yields, in GB rounded
                // to two places and clamped to the box's range. A typed 0.03 therefore comes back
                // as about 0.03 GB for 32 MB.
                decimal gbv = (decimal)((cand > 0 ? cand : AutoBytes()) / GB);
                if (gbv < numCustom.Minimum) gbv = numCustom.Minimum;
                if (gbv > numCustom.Maximum) gbv = numCustom.Maximum;
                numCustom.Value = Math.Round(gbv, 2);
            }
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (rbAuto == null) return;
            // The option texts are rebuilt on each call so they always show the current derived
            // sizes.
            rbAuto.Text = "自动推荐（约 " + FormatSize(AutoBytes()) + "）";
            rb15.Text = "更宽裕：源内容 × 1.5（约 " + FormatSize(WideBytes(1.5)) + "）";
            rb2.Text = "更宽裕：源内容 × 2（约 " + FormatSize(WideBytes(2.0)) + "）";

            long c = GetChosenBytes();
            bool ok = (c >= MinContainerBytes);

            if (lblWarn != null)
            {
                // Checks go in order. A size smaller than the source or larger than the known free
                // space shows red and disables OK. A size under the recommendation shows orange
                // but stays allowed. Example: a 100 MB source with 120 MB free makes the 137 MB
                // recommendation red, while custom 110 MB is orange.
                if (sourceBytes > 0 && c < sourceBytes)
                {
                    lblWarn.ForeColor = DangerRed;
                    lblWarn.Text = "⚠ 这个大小比源内容（" + FormatSize(sourceBytes) + "）还小，装不下，请改大。";
                    ok = false;
                }
                else if (freeBytes > 0 && c > freeBytes)
                {
                    lblWarn.ForeColor = DangerRed;
                    lblWarn.Text = "⚠ 超过目标盘可用空间（只剩 " + FormatSize(freeBytes) + "），请改小或换个盘。";
                    ok = false;
                }
                else if (sourceBytes > 0 && c < AutoBytes())
                {
                    // The orange hint only warns about tight headroom; ok stays true.
                    lblWarn.ForeColor = WarnOrange;
                    lblWarn.Text = "提示：当前大小比推荐值（" + FormatSize(AutoBytes()) + "）小，余量偏紧，搬运时可能空间不足。";
                }
                else
                {
                    lblWarn.ForeColor = OkGreen;
                    lblWarn.Text = "✔ 将创建约 " + FormatSize(c) + " 的容器。";
                }
            }
            // The null check covers calls made before the OK button exists.
            if (btnOk != null) btnOk.Enabled = ok;
        }

        private long GetChosenBytes()
        {
            if (rb15 != null && rb15.Checked) return WideBytes(1.5);
            if (rb2 != null && rb2.Checked) return WideBytes(2.0);
            if (rbCustom != null && rbCustom.Checked && numCustom != null)
            {
                decimal v = numCustom.Value;
                // GB is converted to bytes, then rounded up to whole MB and raised to the floor.
                // 1.5 GB gives exactly 1536 MB, while 0.03 GB gives 31 MB and is raised to 32 MB.
                long bytes = (long)Math.Round((double)v * GB);
                bytes = RoundMb(bytes);
                if (bytes < MinContainerBytes) bytes = MinContainerBytes;
                return bytes;
            }
            // With no preset or custom option checked, the recommended size is used.
            return AutoBytes();
        }

        private void OkClick(object sender, EventArgs e)
        {
            long c = GetChosenBytes();
            // Every path in GetChosenBytes applies the floor, so this guard passes for any size it
            // returns.
            if (c < MinContainerBytes) return;
            if (sourceBytes > 0 && c < sourceBytes)
            {
                // 理论上按钮已经禁用，这里再防一次
                lblWarn.ForeColor = DangerRed;
                lblWarn.Text = "⚠ 这个大小比源内容（" + FormatSize(sourceBytes) + "）还小，装不下，请改大。";
                return;
            }
            if (freeBytes > 0 && c > freeBytes)
            {
                lblWarn.ForeColor = DangerRed;
                lblWarn.Text = "⚠ 超过目标盘可用空间（只剩 " + FormatSize(freeBytes) + "），请改小或换个盘。";
                return;
            }
            // Stored only after every check has passed; the dialog then closes with OK.
            SelectedBytes = c;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static string FormatSize(long bytes)
        {
            return Format.Size(bytes);
        }
    }
}
