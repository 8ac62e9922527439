/*
 * This part of the main window builds a three-tab layout from panels that already exist, fills a
 * checkable tree of shared files, and keeps a virtual task grid and its buttons in step with
 * snapshots from TaskRepository. Resuming a task is routed by the task's kind, V2 instance and
 * binding version. Each route that needs authorization loads the "universal" grant from a fresh
 * AuthorizationStore in DataFolder, checks its server origin, and then starts a download session.
 * Four busy flags (isCheckingUpdate, isOperating, isQuerying, isClosing) are shared state. Most
 * user actions and background operations first check that all four are clear and otherwise do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Media;
using WangpanClient;

namespace App.Sharing
{
    internal sealed partial class MainForm : Form
    {
        private void BuildLayout(System.Windows.Forms.TableLayoutPanel oldPanel, System.Windows.Forms.TableLayoutPanel headerPanel, System.Windows.Forms.FlowLayoutPanel actionBar,
            System.Windows.Forms.TableLayoutPanel downloadPanel, System.Windows.Forms.Button browseButton)
        {
                        // The old panel is detached from the form here but disposed only at the
                        // end. Dispose on a container also disposes the children still inside it,
                        // so controls this method reuses, such as statusLabel, must be taken off
                        // it first.
                        this.Controls.Remove(oldPanel);
                        this.MainTabs.Dock = System.Windows.Forms.DockStyle.Fill;
                        // TabControl.Padding is a Point: 24 pixels of horizontal and 10 of
                        // vertical space around each tab's caption.
                        this.MainTabs.Padding = new System.Drawing.Point(24, 10);
                        System.Windows.Forms.TabPage filePage = new System.Windows.Forms.TabPage("文件");
                        filePage.Padding = new System.Windows.Forms.Padding(16);
                        System.Windows.Forms.TabPage downloadPage = new System.Windows.Forms.TabPage("下载");
                        downloadPage.Padding = new System.Windows.Forms.Padding(16);
                        System.Windows.Forms.TabPage myPage = new System.Windows.Forms.TabPage("我的");
                        myPage.Padding = new System.Windows.Forms.Padding(16);
                        // AddRange order sets the visible tab order: files, downloads, then the
                        // personal page.
                        this.MainTabs.TabPages.AddRange(new System.Windows.Forms.TabPage[] { filePage, downloadPage, myPage });
                        System.Windows.Forms.TableLayoutPanel filePageLayout = new System.Windows.Forms.TableLayoutPanel();
                        filePageLayout.Dock = System.Windows.Forms.DockStyle.Fill;
                        filePageLayout.ColumnCount = 1;
                        // Rows 0 and 1 (input fields and action bar) size to their content. Row 2
                        // (the file tree) takes all the remaining height.
                        filePageLayout.RowCount = 3;
                        filePageLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                        filePageLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                        filePageLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        filePageLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        filePage.Controls.Add(filePageLayout);
                        System.Windows.Forms.TableLayoutPanel sourceFields = new System.Windows.Forms.TableLayoutPanel();
                        sourceFields.Dock = System.Windows.Forms.DockStyle.Fill;
                        sourceFields.AutoSize = true;
                        sourceFields.ColumnCount = 2;
                        sourceFields.RowCount = 2;
                        sourceFields.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
                        sourceFields.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        // Each AddLabeledRow call appends one RowStyle. The calls must therefore
                        // run in row order, 0 then 1, for each style to land on the row it belongs
                        // to.
                        AddLabeledRow(sourceFields, 0, "分享链接或分享文本", ShareLinkTextBox);
                        AddLabeledRow(sourceFields, 1, "提取码（链接已包含时可留空）", CodeTextBox);
                        filePageLayout.Controls.Add(sourceFields, 0, 0);
                        filePageLayout.Controls.Add(actionBar, 0, 1);
                        filePageLayout.Controls.Add(FileTree, 0, 2);
                        // downloadPanel arrives already built. It only gets one full-width column
                        // here before it moves into the download tab.
                        downloadPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        downloadPage.Controls.Add(downloadPanel);
                        // CreateMyPage fills the personal tab and returns a button. That button is
                        // handed to SetUpGuide together with browseButton, but only after the new
                        // layout is on the form.
                        Button button = CreateMyPage(myPage, browseButton);
                        System.Windows.Forms.TableLayoutPanel content = new System.Windows.Forms.TableLayoutPanel();
                        content.Dock = System.Windows.Forms.DockStyle.Fill;
                        content.ColumnCount = 1;
                        content.RowCount = 2;
                        content.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        content.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        // The bottom row has a fixed height of 42 pixels and holds the
                        // authorization hint under the tabs.
                        content.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42f));
                        // Adding MainTabs to content re-parents it, so it leaves the form's own
                        // Controls collection.
                        content.Controls.Add(MainTabs, 0, 0);
                        oldPanel.Controls.Remove(statusLabel);
                        authHintLabel.Text = HintText;
                        authHintLabel.Dock = System.Windows.Forms.DockStyle.Fill;
                        // With AutoEllipsis, a hint longer than the row is cut off with an
                        // ellipsis instead of wrapping past the fixed-height row.
                        authHintLabel.AutoEllipsis = true;
                        System.Windows.Forms.TableLayoutPanel hintHost = new System.Windows.Forms.TableLayoutPanel();
                        hintHost.Dock = System.Windows.Forms.DockStyle.Fill;
                        hintHost.ColumnCount = 1;
                        hintHost.Padding = new System.Windows.Forms.Padding(16, 0, 16, 0);
                        hintHost.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
                        hintHost.Controls.Add(authHintLabel, 0, 0);
                        content.Controls.Add(hintHost, 0, 1);
                        Controls.Add(content);
                        // SetUpGuide runs only after content has been added to the form, so the
                        // buttons it receives are already placed in the final layout.
                        SetUpGuide(button, browseButton);
                        oldPanel.Dispose();
        }
        /// <summary>
        /// Makes a button that fills its layout cell. Callers set anything else.
        /// </summary>
        private static Button CreateButton(string text)
        {
                    Button button = new System.Windows.Forms.Button();
                    button.Text = text;
                    button.Dock = System.Windows.Forms.DockStyle.Fill;
                    return button;
        }
        /// <summary>
        /// Text-box variant: appends an auto-sized row, puts a caption label in column 0 and the
        /// filling text box in column 1. The 6-pixel top padding lowers the label to line up with
        /// the box's text. The row argument should equal the number of rows already styled, so the
        /// style and the controls share a row.
        /// </summary>
        private static void AddLabeledRow(System.Windows.Forms.TableLayoutPanel panel, int row, string caption,
            System.Windows.Forms.TextBox textBox)
        {
                panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                label.Text = caption;
                label.AutoSize = true;
                label.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
                panel.Controls.Add(label, 0, row);
                textBox.Dock = System.Windows.Forms.DockStyle.Fill;
                panel.Controls.Add(textBox, 1, row);
        }
        /// <summary>
        /// Number-box variant of the row helper. The only difference is a fixed 35-pixel row in
        /// place of an auto-sized one.
        /// </summary>
        private static void AddLabeledRow(System.Windows.Forms.TableLayoutPanel panel, int row, string caption, System.Windows.Forms.NumericUpDown numberBox)
        {
                panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35f));
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                label.Text = caption;
                label.AutoSize = true;
                label.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
                panel.Controls.Add(label, 0, row);
                numberBox.Dock = System.Windows.Forms.DockStyle.Fill;
                panel.Controls.Add(numberBox, 1, row);
        }
        /// <summary>
        /// Every call opens a new store over universal-authorizations.json in DataFolder. Callers
        /// never share an instance, so each one reads the file's current contents.
        /// </summary>
        private AuthorizationStore CreateAuthorizationStore()
        {
            return new AuthorizationStore(Path.Combine(DataFolder, "universal-authorizations.json"));
        }
        /// <summary>
        /// Reads the "universal" grant and returns it only after its ServerUrl has gone through
        /// ServerOriginGuard.EnsureOfficialServer.
        /// </summary>
        private AuthorizationChoice.AccessGrant GetUniversalGrant(Dictionary<string, object> item)
        {
            AuthorizationChoice.AccessGrant grant = this.CreateAuthorizationStore().GetGrant("universal").Grant;
            ServerOriginGuard.EnsureOfficialServer(grant.ServerUrl);
            return grant;
        }
        /// <summary>
        /// Resume delegate for media tasks, passed to TaskRepository.ResumeTask. The closure holds
        /// the task, this form, a fresh store and the universal grant. The origin check runs before
        /// RunWithGrant executes StartBilibiliDownload under that grant. Then a MediaLinkSession is
        /// started with the repository, a new DownloadStateStore over DataFolder, and the closure's
        /// ResolveBilibiliLink as its link resolver, and the session's task is returned.
        /// </summary>
        private Task<ResumeItem> ResolveMediaAsync(DownloadTask task, bool resume, CancellationToken token)
        {
            BilibiliDownloadClosure closure = new BilibiliDownloadClosure();
            closure.Task = task;
            closure.Owner = this;
            closure.Resolvers = this.CreateAuthorizationStore();
            closure.Profile = closure.Resolvers.GetGrant("universal");
            ServerOriginGuard.EnsureOfficialServer(closure.Profile.Grant.ServerUrl);
            closure.Resolvers.RunWithGrant<bool>(closure.Profile, closure.StartBilibiliDownload);
            return new MediaLinkSession(TaskRepository, new DownloadStateStore(DataFolder), closure.ResolveBilibiliLink).StartAsync(closure.Task, resume, token);
        }
        /// <summary>
        /// Same sequence as the media delegate, for share-link tasks. It runs StartBaiduDownload
        /// under the grant and then starts a ShareLinkSession that resolves links through
        /// ResolveBaiduLink.
        /// </summary>
        private Task<MediaDescriptor> StartBaiduTask(DownloadTask task, bool resume, CancellationToken token)
        {
            BaiduDownloadClosure closure = new BaiduDownloadClosure();
            closure.Task = task;
            closure.Owner = this;
            closure.Resolvers = this.CreateAuthorizationStore();
            closure.Profile = closure.Resolvers.GetGrant("universal");
            ServerOriginGuard.EnsureOfficialServer(closure.Profile.Grant.ServerUrl);
            closure.Resolvers.RunWithGrant<bool>(closure.Profile, closure.StartBaiduDownload);
            return new ShareLinkSession(TaskRepository, new DownloadStateStore(DataFolder), closure.ResolveBaiduLink).StartAsync(closure.Task, resume, token);
        }
        private void ResumeTask(string key, string server, string token)
        {
            // First throws InvalidOperationException when no task has this key, so callers must
            // pass a key that is still in the repository.
            DownloadTask task = TaskRepository.GetAllTasks().First(t => t.Key == key);
            // A task holding a PendingPublishSha256 is handed to RetryTask and never reaches any
            // resolver, whatever its kind.
            if (!string.IsNullOrEmpty(task.PendingPublishSha256))
            {
                TaskRepository.RetryTask(key);
                return;
            }
            if (task.Kind == "media")
            {
                TaskRepository.ResumeTask(key, new Func<DownloadTask, bool, CancellationToken, Task<ResumeItem>>(ResolveMediaAsync));
                return;
            }
            // Tasks without a V2 instance are routed to the fallback resolver built from the given
            // server and token.
            if (string.IsNullOrEmpty(task.V2Instance))
            {
                TaskRepository.ResumeTask(key, new FallbackUrlResolver(server, token));
                return;
            }
            // Binding version 0 resumes without a binding key. Any other version also passes
            // DownloadQueue.GetBindingKey(task). For example, a non-media task with a V2 instance
            // and version 2 takes the last call below.
            if (task.V2BindingVersion == 0)
            {
                TaskRepository.ResumeTask(key, new Func<DownloadTask, bool, CancellationToken, Task<MediaDescriptor>>(StartBaiduTask));
                return;
            }
            TaskRepository.ResumeTask(key, DownloadQueue.GetBindingKey(task), new Func<DownloadTask, bool, CancellationToken, Task<MediaDescriptor>>(StartBaiduTask));
        }
        /// <summary>
        /// Reads the server and token boxes at call time, so the resolver reflects whatever is
        /// typed in them at that moment.
        /// </summary>
        private FallbackUrlResolver CreateFallbackResolver()
        {
            return new FallbackUrlResolver(ServerTextBox.Text, AccessTokenTextBox.Text);
        }
        /// <summary>
        /// The output path, server text and outputEdited flag are captured when this is called.
        /// Later edits do not reach this save.
        /// </summary>
        private Task SaveSettings()
        {
            // The running save is kept in saveTask so other code can observe or await it.
            this.saveTask = this.SaveSettingsAsync(OutputTextBox.Text, ServerTextBox.Text, outputEdited);
            return saveTask;
        }
        /// <summary>
        /// Sets the status label, disposes the optional resource before the message is shown, and
        /// then passes the same text to Dialogs.ShowMessage with this form as owner.
        /// </summary>
        internal void ShowStatus(string text, IDisposable resource = null)
        {
            this.statusLabel.Text = text;
            if (resource != null)
            {
                resource.Dispose();
            }
            Dialogs.ShowMessage(this, text);
        }
        /// <summary>
        /// Builds tree nodes for slash-separated paths, creating missing ancestors on demand. For
        /// "a/b/c": a node titled "c" is stored under "a/b/c", then "a/b" is looked up or created,
        /// which in turn creates "a" at the tree root. The shared dictionary keeps a path from ever
        /// getting two nodes. A path with no slash becomes a root node titled with the whole path.
        /// </summary>
        private TreeNode FindOrCreateNode(Dictionary<string, TreeNode> nodes, string path)
        {
                    TreeNode treeNode;
                    if (nodes.TryGetValue(path, out treeNode))
                    {
                        return treeNode;
                    }
                    int num = path.LastIndexOf('/');
                    TreeNode treeNode2 = new System.Windows.Forms.TreeNode((num < 0) ? path : path.Substring(num + 1));
                    nodes[path] = treeNode2;
                    if (num < 0)
                    {
                        FileTree.Nodes.Add(treeNode2);
                    }
                    else
                    {
                        this.FindOrCreateNode(nodes, path.Substring(0, num)).Nodes.Add(treeNode2);
                    }
                    return treeNode2;
        }
        /// <summary>
        /// The count covers nodes at every depth that IsCheckedWithTag accepts, not just root
        /// nodes.
        /// </summary>
        private void UpdateQueueButtonText()
        {
                    QueueButton.Text = "加入下载队列（" + EnumerateNodes(FileTree.Nodes).Count(IsCheckedWithTag) + "）";
        }
        private void ClearChecks()
        {
            // updatingChecks stops OnNodeChecked from cascading and recounting for each node. The
            // count is refreshed once, after the loop.
            this.updatingChecks = true;
            // BeginUpdate holds off repainting during the loop. The finally block restores both
            // the painting and the flag even if the loop throws.
            FileTree.BeginUpdate();
            try
            {
                foreach (System.Windows.Forms.TreeNode item in EnumerateNodes(FileTree.Nodes))
                {
                    item.Checked = false;
                }
            }
            finally
            {
                FileTree.EndUpdate();
                this.updatingChecks = false;
            }
            UpdateQueueButtonText();
        }
        /// <summary>
        /// Assigning Checked to child nodes raises the tree's check events again. While
        /// updatingChecks is set, those nested calls return at once, so one user click runs the
        /// cascade and the recount only once.
        /// </summary>
        private void OnNodeChecked(object sender, TreeViewEventArgs e)
        {
                    if (updatingChecks)
                    {
                        return;
                    }
                    updatingChecks = true;
                    try
                    {
                        SetChildrenChecked(e.Node, e.Node.Checked);
                    }
                    finally
                    {
                        updatingChecks = false;
                    }
                    UpdateQueueButtonText();
        }
        /// <summary>
        /// Depth-first: every descendant, not just direct children, takes the same checked value.
        /// </summary>
        private static void SetChildrenChecked(TreeNode node, bool isChecked)
        {
                    foreach (TreeNode child in node.Nodes)
                    {
                        child.Checked = isChecked;
                        SetChildrenChecked(child, isChecked);
                    }
        }
        /// <summary>
        /// Lazy pre-order walk that yields each node before its children. For a root A with child
        /// B, followed by root C, the order is A, B, C.
        /// </summary>
        private static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes)
        {
                    foreach (System.Windows.Forms.TreeNode treeNode2 in nodes)
                    {
                        yield return treeNode2;
                        foreach (System.Windows.Forms.TreeNode treeNode in MainForm.EnumerateNodes(treeNode2.Nodes))
                        {
                            yield return treeNode;
                        }
                    }
        }
        /// <summary>
        /// While any busy flag is set this returns an already completed task, and `work` never
        /// runs. Otherwise the running DeleteTasksCoreAsync task is kept in deleteTask and
        /// returned.
        /// </summary>
        internal Task RunTaskOperation(Func<int> work, bool keepInUse)
        {
                if (isCheckingUpdate || isOperating || isQuerying || isClosing)
                {
                    return Task.FromResult(0);
                }
                deleteTask = DeleteTasksCoreAsync(work, keepInUse);
                return deleteTask;
        }
        /// <summary>
        /// Walks the whole control tree. Only Buttons and DataGridViews are disabled, and each
        /// one's previous Enabled value is recorded in `states` so the caller can restore it. Other
        /// controls are only descended into.
        /// </summary>
        private static void DisableControls(Control control, Dictionary<Control, bool> states)
        {
            if (control is Button || control is DataGridView)
            {
                states[control] = control.Enabled;
                control.Enabled = false;
            }
            foreach (Control child in control.Controls)
            {
                DisableControls(child, states);
            }
        }
        /// <summary>
        /// Grid rows map one-to-one onto downloadTasks indexes. A key is returned only for a
        /// selected current row whose index is still inside the array, otherwise null.
        /// </summary>
        private string GetSelectedTaskKey()
        {
                DataGridViewRow currentRow = TaskGrid.CurrentRow;
                if (currentRow == null || !currentRow.Selected)
                {
                    return null;
                }
                int index = currentRow.Index;
                if (index < 0 || index >= downloadTasks.Length)
                {
                    return null;
                }
                return downloadTasks[index].Key;
        }
        /// <summary>
        /// Same busy check as RunTaskOperation. When no flag is set, the running operation is kept
        /// in operationTask.
        /// </summary>
        internal Task RunQueueOperation(Func<string> operation)
        {
            if (isOperating || isCheckingUpdate || isQuerying || isClosing)
            {
                return Task.FromResult(0);
            }
            operationTask = RunOperationCoreAsync(operation);
            return operationTask;
        }
        /// <summary>
        /// Only a task in the "完成" state is opened. Each stage is logged: a missing selection, the
        /// request with whether the file exists, the shell's return, and any failure.
        /// </summary>
        private void OpenTaskFile(string key)
        {
            DownloadTask item = downloadTasks.FirstOrDefault(t => t.Key == key);
            if (item == null || item.State != "完成")
            {
                ShowStatus("请选择已完成任务");
                WriteOpenFailureLog("selection_missing", false, null, null);
                return;
            }
            try
            {
                bool exists = File.Exists(item.Output);
                WriteOpenFailureLog("requested", exists, null, null);
                // Shell execution with the "open" verb hands the path to the program associated
                // with its file type. ErrorDialog lets Windows show its own error box, owned by
                // this form's handle.
                var psi = new ProcessStartInfo(item.Output);
                psi.UseShellExecute = true;
                psi.Verb = "open";
                psi.ErrorDialog = true;
                psi.ErrorDialogParentHandle = Handle;
                // With shell execution, Process.Start can return null when no new process is
                // started. The using statement accepts null, so the log may receive a null
                // process.
                using (var process = Process.Start(psi))
                {
                    WriteOpenFailureLog("shell_returned", exists, process, null);
                }
            }
            catch (Exception ex)
            {
                WriteOpenFailureLog("failed", File.Exists(item.Output), null, ex);
                ShowStatus("无法打开，请在保存目录查看文件");
            }
        }
        /// <summary>
        /// True only when all four busy flags are clear and TaskRepository.TryGetRunning returns
        /// true.
        /// </summary>
        internal bool DeletionAllowed
        {
            get
            {
                bool running;
                return !isOperating && !isCheckingUpdate && !isQuerying && !isClosing && TaskRepository.TryGetRunning(out running);
            }
        }
        /// <summary>
        /// A row can be deleted only when it is inside the current array, deletion is allowed, and
        /// its task key is not in PendingIds.
        /// </summary>
        private bool CanDelete(int row)
        {
            return row >= 0 && row < downloadTasks.Length && DeletionAllowed && !PendingIds.Contains(downloadTasks[row].Key);
        }
        private void UpdateDeleteState()
        {
            var deletionAllowed = DeletionAllowed;
            ClearCompletedButton.Enabled = deletionAllowed;
            // deletionAllowedShown holds the last deletion state that was drawn. Column 6 (the delete
            // buttons) is repainted only when that state changes, and only once the grid has a
            // handle.
            if (deletionAllowed != deletionAllowedShown)
            {
                deletionAllowedShown = deletionAllowed;
                if (TaskGrid.IsHandleCreated)
                {
                    TaskGrid.InvalidateColumn(6);
                }
            }
        }
        /// <summary>
        /// Column 6 always reads "删除". Column 5 depends on the task state, and every other column
        /// is blank. The state checks come before the resumable check, so a completed or queued
        /// task never shows a resume label. A resumable task shows "重试保存" when a publish hash is
        /// pending, and "继续" otherwise.
        /// </summary>
        internal static string GetActionText(DownloadTask task, int column)
        {
                    if (column == 6)
                    {
                        return "删除";
                    }
                    if (column != 5)
                    {
                        return "";
                    }
                    if (task.State == "下载中" || task.State == "排队")
            {
                return "暂停";
            }
                    if (task.State == "完成")
                    {
                        return "打开文件";
                    }
                    if (task.State == "待确认内容版本")
                    {
                        return "重新下载";
                    }
                    if (DownloadQueue.IsResumable(task))
                    {
                    if (string.IsNullOrEmpty(task.PendingPublishSha256))
                    {
                        return "继续";
                    }
                    return "重试保存";
                }
                    return "";
        }
        /// <summary>
        /// Scales by 1000 per step, up to TB at most. For example, 1,536,000 bytes becomes 1536 KB
        /// and then 1.536 MB, shown as "1.54 MB". Plain bytes get no decimals, so 999 shows as "999
        /// B". A negative size means unknown.
        /// </summary>
        internal static string FormatSize(DownloadTask task)
        {
                    if (task.Size < 0)
                    {
                        return "未知";
                    }
                    double num = task.Size;
                    string[] array = new string[]
                    {
                        "B",
                        "KB",
                        "MB",
                        "GB",
                        "TB"
                    };
                    int num2 = 0;
                    while (num >= 1000.0 && num2 < array.Length - 1)
                    {
                        num /= 1000.0;
                        num2++;
                    }
                    return num.ToString((num2 == 0) ? "0" : "0.##") + " " + array[num2];
        }
        private object GetCellValue(DownloadTask task, int column)
        {
            object result;
            switch (column)
            {
                case 7:
                    result = FormatSize(task);
                    break;
                default:
                    // Columns below 5 come from the row cache. Columns 5 and 6 are the action
                    // texts, and column 7 is the formatted size.
                    result = (column < 5) ? rowCache.GetCell(task, column) : GetActionText(task, column);
                    break;
            }
            return result;
        }
        /// <summary>
        /// Does nothing while an update check or an operation runs, or when TryGetSnapshot returns
        /// false, so the grid keeps showing the previous array.
        /// </summary>
        private void RefreshTasks()
        {
            if (isCheckingUpdate || isOperating)
            {
                return;
            }
            // The display revision is read before the snapshot is taken.
            long displayRevision = TaskRepository.DisplayRevision;
            DownloadTask[] tasks;
            bool locked;
            HashSet<string> failing;
            if (TaskRepository.TryGetSnapshot(out tasks, out locked, out failing))
            {
                // The grid shows the snapshot in reverse of the repository's order.
                Array.Reverse(tasks);
                // The selected key must be read before downloadTasks is replaced, because
                // GetSelectedTaskKey indexes that array by grid row.
                string text = GetSelectedTaskKey();
                DownloadTask[] old = downloadTasks;
                HashSet<string> previousPendingIds = PendingIds;
                downloadTasks = tasks;
                PendingIds = failing;
                hasActiveTasks = tasks.Any(IsPendingOrRunning);
                hasResumableTasks = tasks.Any(DownloadQueue.IsResumable);
                // When the row count changes, indexes shift. The current cell is moved to wherever
                // the selected key now sits, and the whole grid is repainted.
                bool countChanged = TaskGrid.RowCount != tasks.Length;
                if (countChanged)
                {
                    TaskGrid.RowCount = tasks.Length;
                    if (text != null)
                    {
                        int index = Array.FindIndex(tasks, t => t.Key == text);
                        if (index >= 0)
                        {
                            TaskGrid.CurrentCell = TaskGrid.Rows[index].Cells[0];
                        }
                    }
                }
                if (countChanged)
                {
                    TaskGrid.Invalidate();
                }
                else if (TaskGrid.IsHandleCreated && tasks.Length > 0)
                {
                    // With equal counts, only rows near the visible window are compared, position
                    // by position, against the previous array. For example, with first row 10, 8
                    // rows displayed and 30 tasks, rows 10 to 19 are checked. A row is repainted
                    // when its task differs or its pending-failure membership changed. Indexing
                    // `old` is safe here because its length equals the new one.
                    int first = Math.Max(0, TaskGrid.FirstDisplayedScrollingRowIndex);
                    int last = Math.Min(tasks.Length - 1, first
                        + Math.Max(1, TaskGrid.DisplayedRowCount(false)) + 1);
                    for (int index = first; index <= last; index++)
                    {
                        DownloadTask before = old[index];
                        DownloadTask after = tasks[index];
                        if (!RowCache.SameTask(before, after)
                            || previousPendingIds.Contains(before.Key) != failing.Contains(after.Key))
                        {
                            TaskGrid.InvalidateRow(index);
                        }
                    }
                }
                displayedRevision = displayRevision;
                tasksLocked = locked;
                UpdateButtons(tasks, locked);
            }
        }
        /// <summary>
        /// The delete state is refreshed even while busy. The other buttons are recomputed only
        /// when no update check or operation runs.
        /// </summary>
        private void UpdateButtons(DownloadTask[] tasks, bool locked)
        {
            UpdateDeleteState();
            if (isCheckingUpdate || isOperating)
            {
                return;
            }
            string text = GetSelectedTaskKey();
            int y = TaskGrid.CurrentCellAddress.Y;
            // The selected task is used only when the grid's current row index still holds the
            // same key in this snapshot, so buttons never act on a task that has moved.
            DownloadTask downloadTask = (text != null && y >= 0 && y < tasks.Length && tasks[y].Key == text)
                ? tasks[y] : null;
            PauseSelectedButton.Enabled = downloadTask != null && (downloadTask.State == "排队" || downloadTask.State == "下载中");
            ResumeSelectedButton.Enabled = downloadTask != null
                && (downloadTask.State == "暂停" || downloadTask.State == "失败" || downloadTask.State == "等待授权"
                    || downloadTask.State == "待重新获取下载地址" || downloadTask.State == "待保存");
            // The resume button's text switches to "重试保存" for an unfinished task with a pending
            // publish hash.
            ResumeSelectedButton.Text = downloadTask != null && downloadTask.State != "完成"
                && !string.IsNullOrEmpty(downloadTask.PendingPublishSha256)
                ? "重试保存" : "继续";
            PauseAllButton.Enabled = hasActiveTasks;
            // Resume-all is enabled only when the snapshot reported locked as false and at
            // least one task is resumable.
            ResumeAllButton.Enabled = !locked && hasResumableTasks;
            RedownloadButton.Enabled = downloadTask != null && downloadTask.State == "待确认内容版本";
            OpenFileButton.Enabled = downloadTask != null && downloadTask.State == "完成";
        }
        /// <summary>
        /// On close: disposes the update timer, detaches from AppUpdate.Changed, force-closes any
        /// open upgrade prompt, and finally clears AppUpdate's configuration with nulls.
        /// </summary>
        private void OnFormClosedUpdates(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
                    updateCheckTimer.Dispose();
                    AppUpdate.Changed -= OnUpdateChanged;
                    if (upgradePromptForm != null)
                    {
                        // AllowClose is set before Close, so the upgrade prompt accepts being
                        // closed from here.
                        upgradePromptForm.AllowClose = true;
                        upgradePromptForm.Close();
                    }
                    AppUpdate.Configure(null, null);
        }
        private void CloseForm()
        {
                    Close();
        }
        private void StartQueued()
        {
                    TaskRepository.StartQueued();
        }
        private bool IsQueueActive()
        {
                    return TaskRepository.Active;
        }
        /// <summary>
        /// The info label is shown only while it has non-empty text.
        /// </summary>
        private void OnInfoTextChanged(object sender, System.EventArgs e)
        {
            InfoLabel.Visible = !string.IsNullOrEmpty(InfoLabel.Text);
        }
        /// <summary>
        /// TextChanged also fires for text set in code, so any change to the box, not only typing,
        /// marks the output path as edited.
        /// </summary>
        private void OnOutputTextChanged(object sender, System.EventArgs e)
        {
            outputEdited = true;
        }
        private bool IsIdle()
        {
                    return !isCheckingUpdate && !isOperating && !isQuerying && !isClosing;
        }
        /// <summary>
        /// The download manager is refreshed only if it exists. When it is null, only the reload
        /// call happens.
        /// </summary>
        private void ReloadAndNavigate()
        {
                    ReloadAfterDialogAsync();
                    if (downloadManager != null)
                    {
                        downloadManager.Refresh();
                    }
        }
        private bool CanStartAction()
        {
                    return !isCheckingUpdate && !isOperating && !isQuerying && !isClosing;
        }
        private void OnAuthClick(object sender, System.EventArgs e)
        {
                    OpenDirectoryDialog();
        }
        private void OnFeedbackClick(object sender, System.EventArgs e)
        {
            // The same idle check as elsewhere: no feedback form opens while any busy flag is
            // set.
            if (isCheckingUpdate || isOperating || isQuerying || isClosing)
            {
                return;
            }
            // ShowDialog does not dispose a modal form when it closes, so the using block disposes
            // it once the dialog returns.
            using (FeedbackForm dialog = new FeedbackForm(DataFolder, null))
            {
                dialog.ShowDialog(this);
            }
        }
    }
}
