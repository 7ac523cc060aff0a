/*
 * A dialog that lets the user tick one or more folders in a tree of drives whose contents are read
 * lazily. The constructor builds the layout and adds one node per ready, non-CD drive with a
 * placeholder child. It then walks the tree down to each preselected path so that folder can be
 * ticked. A node's children are read once, on expand or during that walk, and loadedNodes records
 * which nodes are done. Each check change recomputes the checked folders for the hint label; OK
 * stores them in SelectedFolders and closes with DialogResult.OK only when the list is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VaultKeeper
{
    public class FolderPickerForm : Form
    {
        /// <summary>
        /// Placeholder child that gives an unread node an expand glyph; LoadChildren clears it when
        /// the real children are read.
        /// </summary>
        private const string LoadingText = "正在读取…";
        private static readonly Color TextGray = Color.FromArgb(96, 104, 118);
        private static readonly Color DangerRed = Color.FromArgb(196, 32, 32);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);

        private TreeView tree;
        private Label lblHint;
        private readonly List<string> initialFolders;
        /// <summary>
        /// True while ClearCheckClick unticks every node, so AfterCheck does not rebuild the hint
        /// once per node; the hint is updated once afterwards.
        /// </summary>
        private bool suppressCheck;
        /// <summary>
        /// A node enters this set before its folder is read, so each node is read at most once for
        /// the life of the form, even when reading failed.
        /// </summary>
        private readonly HashSet<TreeNode> loadedNodes = new HashSet<TreeNode>();

        /// <summary>
        /// Read by the caller after OK; replaced by OkClick, and empty until then.
        /// </summary>
        public List<string> SelectedFolders = new List<string>();

        public FolderPickerForm(List<string> preselected)
        {
            // Copies the caller's list, and a null list becomes empty.
            initialFolders = preselected == null ? new List<string>() : new List<string>(preselected);
            BuildUi();
            AddRoots();
            // Order matters: PreloadInitial needs the drive nodes from AddRoots and the hint label
            // from BuildUi.
            PreloadInitial();
        }

        private void BuildUi()
        {
            Text = "选择要扫描的文件夹（可以一次勾选多个）";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(780, 620);
            MinimumSize = new Size(640, 480);
            BackColor = Color.White;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = MakeFont(10F, FontStyle.Regular);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // 说明文字
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // 勾选状态提示（固定高度）
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            // TreeView 树（让它占据剩余所有空间）
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // 按钮行
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            // Rows from top: auto-sized guidance, fixed-height hint, the tree taking all remaining
            // height, then the button row.
            root.Padding = new Padding(14, 12, 14, 12);
            root.Margin = new Padding(0);
            Controls.Add(root);

            // 第 0 行：说明文字（指南）
            Label info = new Label();
            info.AutoSize = true;
            info.Text = "勾选要扫描的一个或多个文件夹；勾选父文件夹表示连同子文件夹一起扫描。也可以展开文件夹后只勾选里面的子文件夹。";
            info.Font = MakeFont(9.5F, FontStyle.Regular);
            info.ForeColor = TextGray;
            info.MaximumSize = new Size(720, 0);
            root.Controls.Add(info, 0, 0);

            // 第 1 行：勾选状态提示
            lblHint = new Label();
            lblHint.AutoSize = false;
            lblHint.Dock = DockStyle.Fill;
            lblHint.TextAlign = ContentAlignment.MiddleLeft;
            lblHint.Font = MakeFont(9.5F, FontStyle.Regular);
            lblHint.ForeColor = TextGray;
            lblHint.Text = "还没有勾选任何文件夹。";
            root.Controls.Add(lblHint, 0, 1);

            // 第 2 行：TreeView 树（占据剩余所有空间）
            tree = new TreeView();
            tree.Dock = DockStyle.Fill;
            tree.CheckBoxes = true;
            tree.HideSelection = false;
            tree.ShowLines = true;
            tree.ShowRootLines = true;
            tree.ShowNodeToolTips = true;
            tree.FullRowSelect = true;
            tree.BorderStyle = BorderStyle.FixedSingle;
            tree.Font = MakeFont(10F, FontStyle.Regular);
            tree.AfterCheck += TreeAfterCheck;
            tree.BeforeExpand += TreeBeforeExpand;
            root.Controls.Add(tree, 0, 2);

            // 第 3 行：按钮区（56px 高，按钮自身 34px）
            TableLayoutPanel btnRow = new TableLayoutPanel();
            btnRow.Dock = DockStyle.Fill;
            btnRow.ColumnCount = 4;
            btnRow.RowCount = 1;
            // The first column takes the spare width and pushes the three 110px button columns to
            // the right edge.
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            btnRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            btnRow.Margin = new Padding(0);
            root.Controls.Add(btnRow, 0, 3);

            Button btnClear = MakeButton("清除勾选", 100, 34, false);
            btnClear.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnClear.Margin = new Padding(0, 8, 8, 0);
            btnClear.Click += ClearCheckClick;
            btnRow.Controls.Add(btnClear, 1, 0);

            Button btnOk = MakeButton("确定", 100, 34, true);
            btnOk.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnOk.Margin = new Padding(0, 8, 8, 0);
            btnOk.Click += OkClick;
            btnRow.Controls.Add(btnOk, 2, 0);

            Button btnCancel = MakeButton("取消", 100, 34, false);
            btnCancel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            btnCancel.Margin = new Padding(0, 8, 0, 0);
            // Cancel closes through its DialogResult alone. OK instead uses a click handler, so
            // OkClick can keep the dialog open when nothing is ticked.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnRow.Controls.Add(btnCancel, 3, 0);

            // Enter runs OkClick and Esc acts as Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Uses the system message-box font family, or generic sans-serif if that cannot be read.
        /// </summary>
        private static Font MakeFont(float size, FontStyle style)
        {
            FontFamily family = null;
            try { family = SystemFonts.MessageBoxFont.FontFamily; } catch (Exception) { family = null; }
            if (family == null) family = FontFamily.GenericSansSerif;
            return new Font(family, size, style, GraphicsUnit.Point);
        }

        private static Button MakeButton(string text, int width, int height, bool primary)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Width = width;
            btn.Height = height;
            btn.Font = MakeFont(9.5F, primary ? FontStyle.Bold : FontStyle.Regular);
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.UseVisualStyleBackColor = false;
            btn.Cursor = Cursors.Hand;
            if (primary)
            {
                btn.BackColor = Accent;
                btn.ForeColor = Color.White;
                btn.FlatAppearance.BorderColor = Color.FromArgb(28, 74, 186);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 116, 246);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(26, 72, 180);
            }
            else
            {
                btn.BackColor = Color.FromArgb(244, 246, 250);
                btn.ForeColor = Color.FromArgb(36, 46, 66);
                btn.FlatAppearance.BorderColor = Color.FromArgb(198, 205, 216);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(233, 239, 249);
                btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(218, 228, 244);
            }
            return btn;
        }

        private void AddRoots()
        {
            tree.BeginUpdate();
            try
            {
                // Drives that are not ready, CD-ROM drives and drives without a root are skipped,
                // and an exception on one drive skips only that drive.
                DriveInfo[] drives = DriveInfo.GetDrives();
                for (int i = 0; i < drives.Length; i++)
                {
                    DriveInfo d = drives[i];
                    try
                    {
                        if (!d.IsReady) continue;
                        if (d.DriveType == DriveType.CDRom) continue;
                        if (d.DriveType == DriveType.NoRootDirectory) continue;
                        string label = "";
                        try { label = d.VolumeLabel; } catch (Exception) { label = ""; }
                        // Shows the drive name plus the label after two spaces, while Tag keeps
                        // the bare drive name that FindOrCreateFolder matches against
                        // Path.GetPathRoot.
                        string text = d.Name + (string.IsNullOrEmpty(label) ? "" : "  " + label);
                        TreeNode node = new TreeNode(text);
                        node.Tag = d.Name;
                        node.ToolTipText = d.Name;
                        node.Nodes.Add(LoadingText);
                        tree.Nodes.Add(node);
                    }
                    catch (Exception) { }
                }
            }
            finally
            {
                tree.EndUpdate();
            }
        }

        private void PreloadInitial()
        {
            // Empty entries and paths that cannot be reached in the tree are skipped silently.
            // Each Checked assignment raises AfterCheck, which refreshes the hint, and the hint is
            // refreshed once more at the end.
            for (int i = 0; i < initialFolders.Count; i++)
            {
                string p = initialFolders[i];
                if (string.IsNullOrEmpty(p)) continue;
                try
                {
                    TreeNode node = FindOrCreateFolder(p);
                    if (node != null)
                    {
                        node.Checked = true;
                        node.EnsureVisible();
                    }
                }
                catch (Exception) { }
            }
            UpdateHint();
        }

        /// <summary>
        /// Creates no directory; it only builds tree nodes while walking down from the drive node.
        /// Example: "D:\a\b" gives root "D:\" and parts "a", "b", so it matches "D:\a" and then
        /// "D:\a\b" against child Tags. It returns null when a level has no match, such as a
        /// hidden-by-attribute folder or a UNC root.
        /// </summary>
        private TreeNode FindOrCreateFolder(string path)
        {
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return null; }

            string root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return null;

            TreeNode cur = FindNodeByPath(tree.Nodes, root);
            if (cur == null) return null;

            LoadChildren(cur);

            string tail = full.Length > root.Length ? full.Substring(root.Length) : "";
            string[] parts = tail.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            string builder = root;
            for (int i = 0; i < parts.Length; i++)
            {
                try { builder = Path.Combine(builder, parts[i]); }
                catch (Exception) { return null; }

                // Expanding raises BeforeExpand, which loads the children; the explicit
                // LoadChildren call then finds the node in loadedNodes and does nothing.
                cur.Expand();
                LoadChildren(cur);

                TreeNode next = FindNodeByPath(cur.Nodes, builder);
                if (next == null) return null;
                cur = next;
            }
            // Also reads the target's own children so its placeholder is replaced.
            LoadChildren(cur);
            return cur;
        }

        private static TreeNode FindNodeByPath(TreeNodeCollection nodes, string path)
        {
            if (nodes == null) return null;
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode n = nodes[i];
                if (n == null) continue;
                string p = n.Tag as string;
                if (string.IsNullOrEmpty(p)) continue;
                // Case-insensitive, so "c:\Data" finds the node tagged "C:\Data".
                if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) return n;
            }
            return null;
        }

        private void TreeBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node == null) return;
            LoadChildren(e.Node);
        }

        private void LoadChildren(TreeNode node)
        {
            if (node == null) return;
            // Because the node is recorded before reading, a folder that fails is not retried. The
            // error is shown as a red child with no Tag, which searching and collecting then skip.
            if (loadedNodes.Contains(node)) return;

            string path = node.Tag as string;
            // Drops the placeholder; a node without a path, such as a placeholder or error node,
            // is left with no children.
            node.Nodes.Clear();
            loadedNodes.Add(node);

            if (string.IsNullOrEmpty(path)) return;

            List<string> subdirs = new List<string>();
            try
            {
                string[] dirs = Directory.GetDirectories(path);
                for (int i = 0; i < dirs.Length; i++)
                {
                    try
                    {
                        FileAttributes a = File.GetAttributes(dirs[i]);
                        // Junctions and symbolic links are not listed, and entries whose
                        // attributes cannot be read are dropped too.
                        if ((a & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch (Exception) { continue; }
                    subdirs.Add(dirs[i]);
                }
            }
            catch (Exception ex)
            {
                TreeNode errNode = new TreeNode("（无法读取：" + ex.Message + "）");
                errNode.ForeColor = DangerRed;
                node.Nodes.Add(errNode);
                return;
            }

            subdirs.Sort(StringComparer.OrdinalIgnoreCase);

            node.Nodes.Clear();
            for (int i = 0; i < subdirs.Count; i++)
            {
                string sub = subdirs[i];
                TreeNode child = new TreeNode(Path.GetFileName(sub));
                child.Tag = sub;
                child.ToolTipText = sub;
                child.Nodes.Add(LoadingText);
                node.Nodes.Add(child);
            }
        }

        /// <summary>
        /// Runs for user ticks and for preselection alike. Ticking a parent does not tick its
        /// children; CollectNodes covers them instead.
        /// </summary>
        private void TreeAfterCheck(object sender, TreeViewEventArgs e)
        {
            if (suppressCheck) return;
            UpdateHint();
        }

        private void UpdateHint()
        {
            if (lblHint == null) return;
            List<string> selected = CollectSelected();
            if (selected.Count == 0)
            {
                lblHint.Text = "还没有勾选任何文件夹。";
                lblHint.ForeColor = TextGray;
            }
            else
            {
                lblHint.Text = "已勾选 " + selected.Count + " 个文件夹。点「确定」带回主窗口。";
                lblHint.ForeColor = Color.FromArgb(20, 122, 60);
            }
        }

        private List<string> CollectSelected()
        {
            List<string> result = new List<string>();
            CollectNodes(tree.Nodes, false, result);
            return result;
        }

        /// <summary>
        /// A ticked node adds its path only when no ancestor is ticked, and recursion carries the
        /// ancestor flag down. Example: with "C:\a" and "C:\a\b" both ticked, only "C:\a" is
        /// returned; with only "C:\a\b" ticked, that is returned. Folders that no longer exist are
        /// dropped, yet a ticked missing folder still hides its ticked descendants. Only nodes
        /// already read are visited.
        /// </summary>
        private static void CollectNodes(TreeNodeCollection nodes, bool ancestorChecked, List<string> result)
        {
            if (nodes == null) return;
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode n = nodes[i];
                if (n == null) continue;
                bool isChecked = n.Checked;
                if (isChecked && !ancestorChecked)
                {
                    string path = n.Tag as string;
                    if (!string.IsNullOrEmpty(path))
                    {
                        bool exists = false;
                        try { exists = Directory.Exists(path); }
                        catch (Exception) { exists = false; }
                        if (exists) result.Add(path);
                    }
                }
                CollectNodes(n.Nodes, ancestorChecked || isChecked, result);
            }
        }

        private void ClearCheckClick(object sender, EventArgs e)
        {
            // Set before unticking and reset in finally, so AfterCheck events raised by
            // SetAllChecked are ignored even if one throws.
            suppressCheck = true;
            try
            {
                SetAllChecked(tree.Nodes, false);
            }
            finally
            {
                suppressCheck = false;
            }
            UpdateHint();
        }

        /// <summary>
        /// Visits every node, placeholders and error nodes included, recursing through loaded
        /// children.
        /// </summary>
        private static void SetAllChecked(TreeNodeCollection nodes, bool value)
        {
            if (nodes == null) return;
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode n = nodes[i];
                if (n == null) continue;
                n.Checked = value;
                SetAllChecked(n.Nodes, value);
            }
        }

        private void OkClick(object sender, EventArgs e)
        {
            // Recomputes the list rather than trusting the hint. With nothing ticked it shows a
            // message and returns, leaving the dialog open.
            SelectedFolders = CollectSelected();
            if (SelectedFolders.Count == 0)
            {
                MessageBox.Show(this, "还没有勾选文件夹。请至少勾选一个文件夹，或点「取消」返回。",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
