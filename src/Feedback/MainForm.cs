/*
 * Runs the main window of a share-download client. A share link is parsed, the matching platform
 * authorization is looked up, and a listing job is run through a download session. The result is
 * shown as a checkable tree, and checked entries are queued into DownloadManager. The queue is
 * shown in a virtual-mode grid that a 500 ms timer refreshes. The flags querying, deleting,
 * operating and closing keep long actions from overlapping. Background work goes through Task.Run
 * and resumes on the UI thread after each await. Closing is two-phase: the first close request is
 * cancelled, pending work is awaited, downloads are paused, settings are saved, and then Close is
 * called again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Licensing;
using WangpanClient;
using Timer = System.Windows.Forms.Timer;

namespace Feedback {
    internal sealed class MainForm : Form {
        /// <summary>
        /// Shown in the bottom hint label at startup, and again whenever RefreshAuthHint finds no
        /// stored platform authorization.
        /// </summary>
        private const string AuthHintText = "先到“我的”→“授权管理”激活对应平台，再填写链接查询。";
        private Timer updateCheckTimer;
        /// <summary>
        /// upgradePromptForm is built with true and used only while UpdateManager.Forced holds.
        /// updateReminderForm is built with false for an optional reminder. Each is replaced only
        /// after it has been disposed.
        /// </summary>
        private UpgradePromptForm upgradePromptForm, updateReminderForm;
        /// <summary>
        /// pausingForUpdate keeps a second forced notification from starting another pause-and-poll
        /// loop. checkingForUpdate keeps timer, Shown, Activated and button checks from
        /// overlapping.
        /// </summary>
        private bool pausingForUpdate, checkingForUpdate;
        /// <summary>
        /// Records each form's Enabled value from before a forced update disabled it, so the value
        /// can be put back when Forced clears. Only the first value seen per form is stored, so
        /// repeated notifications never record the disabled state as the original.
        /// </summary>
        private readonly Dictionary<Form, bool> formEnabledStates = new Dictionary<Form, bool>();
        /// <summary>
        /// serverTextBox and accessTokenTextBox supply the address and token for
        /// RemoteDownloadClient, which is used by tasks without a V2 instance. The server value is
        /// also saved to settings.json together with the output directory.
        /// </summary>
        private readonly TextBox serverTextBox = new TextBox(), accessTokenTextBox = new TextBox(), shareLinkTextBox = new TextBox(), extractCodeTextBox = new TextBox(), outputTextBox = new TextBox();
        private readonly Button readButton = new Button(), enqueueButton = new Button(), pauseSelectedButton = new Button(), resumeSelectedButton = new Button(), openFileButton = new Button(), redownloadButton = new Button(), pauseAllButton = new Button(), resumeAllButton = new Button(), deleteSelectedButton = new Button(), clearCompletedButton = new Button();
        private readonly TreeView fileTree = new TreeView();
        /// <summary>
        /// Created as TaskGridView so the constructor can cast it and install CanClickCell as the
        /// click filter for the delete column.
        /// </summary>
        private readonly DataGridView taskGrid = new TaskGridView();
        private readonly Label statusLabel = new Label(), authHintLabel = new Label();
        /// <summary>
        /// Polls DownloadManager every 500 ms through OnRefreshTick. Delete and queue operations
        /// stop it, and closing stops it without restarting.
        /// </summary>
        private readonly Timer refreshTimer = new Timer();
        private readonly TabControl tabs = new TabControl();
        private readonly string dataDirectory;
        private readonly DownloadManager downloads;
        /// <summary>
        /// shareData, shareSelection, shareIdentity and shareRef are set together by
        /// BuildTreeAndStatus and cleared together by ClearShare. Enqueueing relies on all of them
        /// describing the same listing.
        /// </summary>
        private Dictionary<string, object> shareData;
        private LicenseSelectionStore.SelectionState shareSelection;
        private string shareIdentity, shareRef;
        /// <summary>
        /// updatingChecks stops AfterCheck from cascading while code sets checkboxes.
        /// closeConfirmed lets the second Close pass through OnFormClosing. The other flags block
        /// user actions while async work is in progress.
        /// </summary>
        private bool updatingChecks, closeConfirmed, closing, querying, deleting, operating;
        /// <summary>
        /// Each task starts as an already-completed task, so OnFormClosing can await all three even
        /// when no query, operation or delete has run.
        /// </summary>
        private Task operationTask = Task.FromResult(0), queryTask = Task.FromResult(0), deleteTask = Task.FromResult(0);
        /// <summary>
        /// Shared by QueryShareAsync and EnqueueSelectedAsync. The overlay's cancel callback, a
        /// forced update and closing can all cancel it. The finally blocks dispose it and set it
        /// back to null.
        /// </summary>
        private CancellationTokenSource queryCancellation;
        private readonly BusyOverlay busyOverlay;
        /// <summary>
        /// Each RefreshAuthHint call takes a new number. A result is applied only if no newer call
        /// has started since, so a slow store read cannot overwrite a fresher hint.
        /// </summary>
        private int authHintVersion;
        /// <summary>
        /// The last task snapshot in grid order: row i shows visibleTasks[i]. Cell values,
        /// selection keys and button actions are all resolved through this array.
        /// </summary>
        private WangpanClient.DownloadTask[] visibleTasks = new WangpanClient.DownloadTask[0];
        /// <summary>
        /// The DownloadManager revision most recently drawn. -1 marks that no snapshot has been
        /// drawn yet.
        /// </summary>
        private long displayedRevision = -1;
        /// <summary>
        /// tasksLocked comes from TrySnapshot and disables resume-all and deletion. The other two
        /// flags are computed once per refresh so that button updates do not rescan the tasks.
        /// </summary>
        private bool tasksLocked, hasActiveTasks, hasResumableTasks;
        private readonly RowCache rowCache = new RowCache();
        /// <summary>
        /// The DeletionAllowed value last drawn in column 6. The column is repainted only when this
        /// value changes.
        /// </summary>
        private bool deletionAllowedShown;

        /// <summary>
        /// The parameterless form uses the default data directory and turns on update checking. The
        /// string overload keeps updates off.
        /// </summary>
        internal MainForm() : this(null, true) { }

        internal MainForm(string dataDirectory) : this(dataDirectory, false) { }

        internal MainForm(string dataDirectory, bool enableUpdates) {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "盘速速 · Windows " + Application.ProductVersion;
            Font = new Font("Microsoft YaHei UI", 9F);
            Size = new Size(1120, 850);
            MinimumSize = new Size(850, 700);
            StartPosition = FormStartPosition.CenterScreen;
            // With no directory given, data goes to LocalApplicationData\WangpanClient. The
            // directory is created before DownloadManager opens tasks.json inside it.
            // FeedbackHistory is started here and stopped by OnFormClosedHistory.
            this.dataDirectory = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WangpanClient"); Directory.CreateDirectory(this.dataDirectory); downloads = new DownloadManager(Path.Combine(this.dataDirectory, "tasks.json")); FeedbackHistory.Start(this.dataDirectory);
            FormClosed += OnFormClosedHistory;

            TableLayoutPanel layout;
            // Builds a five-row page: form fields, action buttons, tree, status, task area.
            // BuildTabs later moves these pieces into tab pages and disposes this layout.
            Controls.Add(layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5 });
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 260)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            TableLayoutPanel form;
            layout.Controls.Add(form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5 }, 0, 0);
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            // The fields go in rows 2–4 of the three-column form panel, and the browse button goes
            // in column 2 of row 4. BuildTabs moves the text boxes and the button to new parents.
            AddField(form, 2, "分享链接或分享文本", shareLinkTextBox);
            AddField(form, 3, "提取码", extractCodeTextBox);
            AddField(form, 4, "保存目录", outputTextBox);
            Button browseButton;
            form.Controls.Add(browseButton = CreateButton("选择目录"), 2, 4);
            browseButton.Click += OnBrowseClick;
            readButton.Text = "读取文件";
            enqueueButton.Text = "加入下载队列（0）";
            readButton.AutoSize = enqueueButton.AutoSize = true;
            FlowLayoutPanel flow;
            layout.Controls.Add(flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true }, 0, 1);
            flow.Controls.Add(readButton); flow.Controls.Add(enqueueButton);
            // Stays disabled until BuildTreeAndStatus loads a listing that has at least one file
            // entry.
            enqueueButton.Enabled = false;

            // AfterCheck copies a node's checked state to all of its descendants and updates the
            // queue count on the enqueue button.
            fileTree.Dock = DockStyle.Fill; fileTree.CheckBoxes = true; fileTree.AfterCheck += OnAfterCheck;
            layout.Controls.Add(fileTree, 0, 2);
            statusLabel.Text = "先在“我的”中选择授权，再填写分享链接读取文件。"; statusLabel.Dock = DockStyle.Fill; statusLabel.AutoEllipsis = true;
            layout.Controls.Add(statusLabel, 0, 3);

            TableLayoutPanel task;
            layout.Controls.Add(task = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 }, 0, 4);
            task.RowStyles.Add(new RowStyle(SizeType.AutoSize)); task.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel taskActions;
            taskActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            taskActions.Controls.Add(new Label { Text = "下载任务", AutoSize = true, Padding = new Padding(0, 8, 12, 0) });
            pauseSelectedButton.Text = "暂停所选任务"; resumeSelectedButton.Text = "继续所选任务"; openFileButton.Text = "打开完成文件"; redownloadButton.Text = "重新下载"; pauseAllButton.Text = "全部暂停"; resumeAllButton.Text = "全部继续"; deleteSelectedButton.Text = "删除所选任务"; clearCompletedButton.Text = "清除已完成记录";
            foreach (Button button in new[] { pauseAllButton, resumeAllButton, clearCompletedButton }) { button.AutoSize = true; taskActions.Controls.Add(button); }
            task.Controls.Add(taskActions, 0, 0);
            // In VirtualMode the grid holds no cell data. OnCellValueNeeded supplies each value
            // from visibleTasks, and RefreshTasks sets RowCount.
            taskGrid.VirtualMode = true; taskGrid.CellValueNeeded += OnCellValueNeeded; taskGrid.Dock = DockStyle.Fill; taskGrid.AllowUserToAddRows = false; taskGrid.AllowUserToDeleteRows = false; taskGrid.ReadOnly = true; taskGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; taskGrid.MultiSelect = false; taskGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; taskGrid.RowHeadersVisible = false;
            // Adds text columns 0–4 (file, state, progress, speed, note). RowCache.GetCell
            // provides their values by index.
            foreach (string name in new[] { "文件", "状态", "进度", "MiB/s", "说明" }) taskGrid.Columns.Add(name, name);
            // Only the header caption of column 3 changes. The name keeps the MiB/s string it was
            // added with.
            taskGrid.Columns[3].HeaderText = "速度MB/s"; taskGrid.Columns[3].HeaderCell.Style.WrapMode = DataGridViewTriState.False; taskGrid.Columns[0].FillWeight = 170; taskGrid.Columns[4].FillWeight = 230;
            // Adds button columns 5 (context action) and 6 (delete) with empty headers and fixed
            // widths. ConfigureTaskColumns later appends column 7 for the size.
            foreach (var item in new[] { new {Name="",Width=112}, new {Name="",Width=72} })
                taskGrid.Columns.Add(new DataGridViewButtonColumn { Name=item.Name, HeaderText=item.Name, AutoSizeMode=DataGridViewAutoSizeColumnMode.None, Width=item.Width, MinimumWidth=item.Width, FlatStyle=FlatStyle.Flat, SortMode=DataGridViewColumnSortMode.NotSortable });
            ((TaskGridView)taskGrid).CellClickFilter = CanClickCell;
            // Content clicks go to HandleCellAction. Painting draws a disabled delete button while
            // deletion is not allowed, and draws nothing in column 5 when the cell has no action.
            taskGrid.CellContentClick += OnCellContentClick; taskGrid.CellPainting += OnCellPainting;
            task.Controls.Add(taskGrid, 0, 1);

            // Defaults for the service address and save directory. Values from settings.json,
            // written by SaveSettingsAsync and on close, replace them below.
            serverTextBox.Text = "http://127.0.0.1:18765"; outputTextBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Wangpan");
            string settingsPath = Path.Combine(this.dataDirectory, "settings.json");
            if (File.Exists(settingsPath)) { var settings = JsonHelper.DeserializeJson(File.ReadAllText(settingsPath)); serverTextBox.Text = JsonHelper.GetString(settings, "server"); outputTextBox.Text = JsonHelper.GetString(settings, "output"); }
            // The refresh timer starts before the first RefreshTasks at the end of the
            // constructor. Its ticks only run once the message loop is running.
            readButton.Click += OnReadClick; enqueueButton.Click += OnEnqueueClick; pauseSelectedButton.Click += OnPauseSelectedClick; resumeSelectedButton.Click += OnResumeSelectedClick; deleteSelectedButton.Click += OnDeleteSelectedClick; clearCompletedButton.Click += OnClearCompletedClick; pauseAllButton.Click += OnPauseAllClick; resumeAllButton.Click += OnResumeAllClick; redownloadButton.Click += OnRedownloadClick; openFileButton.Click += OnOpenFileClick; taskGrid.SelectionChanged += OnSelectionChanged; refreshTimer.Interval = 500; refreshTimer.Tick += OnRefreshTick; refreshTimer.Start(); FormClosing += OnFormClosing;
            // Must come before ApplyTheme so the recursive colouring reaches the tab pages. It
            // must also come before ConfigureTaskColumns, which styles tabs.TabPages[1].
            BuildTabs(layout, form, flow, task, browseButton);
            ApplyTheme(); ButtonTheme.ApplyTheme(this); ButtonTheme.StylePrimaryButton(readButton);
            // After BuildTabs, outputTextBox's parent is the panel on the third tab. Cell (0,0) of
            // that panel holds the save-directory caption label, which is realigned here with the
            // box and the browse button.
            fileTree.ItemHeight = 34; outputTextBox.Dock = browseButton.Dock = DockStyle.None; outputTextBox.Anchor = browseButton.Anchor = AnchorStyles.Left | AnchorStyles.Right; outputTextBox.Margin = new Padding(0, 5, 0, 9); browseButton.Margin = new Padding(10, 5, 0, 9); browseButton.AutoSize = true; var textCaption = ((TableLayoutPanel)outputTextBox.Parent).GetControlFromPosition(0, 0); textCaption.Padding = Padding.Empty; textCaption.Anchor = AnchorStyles.Left; textCaption.Margin = new Padding(0, 5, 12, 9); ConfigureTaskColumns();
            // Created after all controls are in place. Every busy operation calls Begin on it and
            // disposes the returned token.
            busyOverlay = new BusyOverlay(this);
            if (enableUpdates) InitializeUpdates();
            // Fills the grid from the stored tasks right away. The hint read runs in the
            // background and updates the label when it finishes.
            RefreshTasks();
            RefreshAuthHint();
        }

        /// <summary>
        /// Hooks up update checks: once a minute, on first show, and on every activation.
        /// OnFormClosedUpdates undoes each hook.
        /// </summary>
        private void InitializeUpdates() {
            UpdateManager.Initialize(dataDirectory, null);
            UpdateManager.Changed += OnUpdateChanged;
            updateCheckTimer = new Timer { Interval = 60000 };
            updateCheckTimer.Tick += OnUpdateTimerTick;
            updateCheckTimer.Start();
            Shown += OnShown;
            Activated += OnActivated;
            FormClosed += OnFormClosedUpdates;
        }

        /// <summary>
        /// Runs one check unless a check is already running or the form is closing. A forced update
        /// locks the UI through OnUpdateChanged. With showResult true, the user is told about
        /// errors and about having no update; otherwise only an actual reminder appears.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool showResult) {
            if (checkingForUpdate || closing) return;
            checkingForUpdate = true;
            try {
                await UpdateManager.CheckForUpdateAsync(true, CancellationToken.None);
                // The form can close while the check is awaited. In that case no dialog is opened
                // on it.
                if (closing || IsDisposed) return;
                if (UpdateManager.Forced) { OnUpdateChanged(); return; }
                // An empty Error string means the check succeeded. A failure is shown only for
                // manual checks.
                if (UpdateManager.Error != "") { if (showResult) FormToast.ShowMessageBox(this, "检查更新未完成", UpdateManager.Error); return; }
                // A reminder that is still open blocks a new one, so repeated activations do not
                // stack windows.
                if (updateReminderForm != null && !updateReminderForm.IsDisposed) return;
                if (UpdateManager.ShouldShowReminder(showResult)) { updateReminderForm = new UpgradePromptForm(false); updateReminderForm.Show(this); }
                else if (showResult) FormToast.ShowToast(this, "当前版本无需升级。");
            } finally { checkingForUpdate = false; }
        }

        /// <summary>
        /// UpdateManager.Changed may be raised off the UI thread, so the call is posted back to it.
        /// Without a window handle there is nothing to marshal to, so it returns.
        /// </summary>
        private void OnUpdateChanged() {
            if (IsDisposed || closing || !IsHandleCreated) return;
            if (InvokeRequired) { BeginInvoke(new Action(OnUpdateChanged)); return; }
            PauseAllForUpdate();
        }

        /// <summary>
        /// If the update is not forced, this closes any forced prompt and restores the recorded
        /// Enabled values. If it is forced, it shows the prompt, disables every other open form,
        /// cancels any query, pauses all downloads, and polls until none is active.
        /// </summary>
        private async void PauseAllForUpdate() {
            if (!UpdateManager.Forced) {
                // AllowClose is set first so the prompt accepts Close from code.
                if (upgradePromptForm != null) { upgradePromptForm.AllowClose = true; upgradePromptForm.Close(); upgradePromptForm = null; }
                foreach (var entry in formEnabledStates) if (!entry.Key.IsDisposed) entry.Key.Enabled = entry.Value;
                formEnabledStates.Clear();
                return;
            }
            // A forced prompt replaces the optional reminder.
            if (updateReminderForm != null && !updateReminderForm.IsDisposed) updateReminderForm.Close();
            // The main window is re-enabled before Close(): Mono ignores Close() on a disabled form.
            if (upgradePromptForm == null || upgradePromptForm.IsDisposed) { upgradePromptForm = new UpgradePromptForm(true); upgradePromptForm.ExitRequested += () => { Enabled = true; Close(); }; upgradePromptForm.Show(this); }
            // Application.OpenForms includes this window, so the main form is disabled as well.
            // This runs on every call, even while a pause is in progress, so forms opened since
            // the last call are caught too.
            foreach (Form form in Application.OpenForms) if (!ReferenceEquals(form, upgradePromptForm)) { if (!formEnabledStates.ContainsKey(form)) formEnabledStates[form] = form.Enabled; form.Enabled = false; }
            // The form-disabling above always runs. Only the pause-and-poll section below is kept
            // to one run at a time.
            if (pausingForUpdate) return;
            pausingForUpdate = true;
            try {
                try {
                    if (queryCancellation != null) queryCancellation.Cancel();
                    // PauseAllTasks runs on a worker thread. The loop below checks Active every
                    // 100 ms and has no deadline, unlike the 15-second limit used when closing.
                    await Task.Run(() => downloads.PauseAllTasks());
                    while (await Task.Run(() => downloads.Active)) await Task.Delay(100);
                    // Forced is checked again because it may have cleared during the awaits. The
                    // message is shown only when the last check failed.
                    if (UpdateManager.Forced && upgradePromptForm != null) upgradePromptForm.UpdateDetails(true, UpdateManager.Error != "" ? "暂时无法获取最新升级信息，网络恢复后将自动重新检查。" : null);
                } catch (Exception ex) {
                    FeedbackHistory.RecordException(ex, "update_pause", null);
                    // A failed pause is recorded for feedback history, and the prompt is updated
                    // with false and an empty detail.
                    if (upgradePromptForm != null) upgradePromptForm.UpdateDetails(false, "");
                }
            } finally { pausingForUpdate = false; }
        }

        /// <summary>
        /// Resets every piece of share state together and empties the tree. This prevents
        /// enqueueing against a stale or partly applied listing.
        /// </summary>
        private void ClearShare() {
            shareData = null;
            shareSelection = null;
            shareRef = shareIdentity = null;
            fileTree.Nodes.Clear();
            UpdateEnqueueText();
            enqueueButton.Enabled = false;
        }

        /// <summary>
        /// Builds the tree while holding the authorization, through
        /// PlatformAuthStore.TryUseAuthorization. When it reports false, the loop waits 25 ms and
        /// tries again, up to about 5 seconds (around 200 tries). Any failure or cancellation
        /// clears the share state and rethrows to the caller.
        /// </summary>
        internal async Task ApplyShareListingAsync(PlatformAuthStore.PlatformAuthorization authorization, Dictionary<string, object> data, ShareListing listing, CancellationToken token) {
            // The tree and labels may only be touched on the UI thread, so a call from elsewhere
            // fails at once.
            if (InvokeRequired) throw new InvalidOperationException("UI thread required");
            PlatformAuthStore store = CreateAuthStore();
            Stopwatch stopwatch = Stopwatch.StartNew();
            try {
                while (true) {
                    token.ThrowIfCancellationRequested();
                    // Disposal or closing ends the retries as a cancellation, which
                    // QueryShareAsync reports as a cancelled query.
                    if (IsDisposed || closing) throw new OperationCanceledException();
                    bool built;
                    if (store.TryUseAuthorization(authorization, () => BuildTreeAndStatus(authorization, data, listing, token), out built)) return;
                    if (stopwatch.Elapsed >= TimeSpan.FromSeconds(5)) throw new IOException("平台授权正在更新，请稍后重新查询。");
                    await Task.Delay(25, token);
                }
            } catch {
                ClearShare();
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the tree from the parsed listing and stores the share state along with it.
        /// Returning true tells TryUseAuthorization that the work ran. EndUpdate runs in finally
        /// even if building fails partway.
        /// </summary>
        private bool BuildTreeAndStatus(PlatformAuthStore.PlatformAuthorization authorization, Dictionary<string, object> data, ShareListing listing, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            fileTree.BeginUpdate();
            try {
                fileTree.Nodes.Clear();
                var nodes = new Dictionary<string, TreeNode>();
                // Directories are created first, so directories with no files still appear. The
                // shared dictionary keeps one node per path.
                foreach (Dictionary<string, object> directory in listing.directoryEntries) EnsureDirectoryNode(nodes, JsonHelper.GetString(directory, "path"));
                foreach (Dictionary<string, object> file in listing.fileEntries) {
                    string path = JsonHelper.GetString(file, "path");
                    int slash = path.LastIndexOf('/');
                    // For "a/b/c.mp4", the parent key is "a/b". EnsureDirectoryNode creates "a"
                    // and "a/b" as needed. A path without '/' is placed at the root.
                    TreeNode parent = slash < 0 ? null : EnsureDirectoryNode(nodes, path.Substring(0, slash));
                    bool media = JsonHelper.GetString(file, "kind") == "media";
                    // Media entries show their duration. Other files show size/1e6 to two
                    // decimals, so 2,500,000 bytes appears as "2.50 MB".
                    var node = new TreeNode(JsonHelper.GetString(file, "name") + " · " + (media ? MediaLinks.FormatDuration(JsonHelper.GetLong(file, "duration_ms")) + " · 视频" : (JsonHelper.GetLong(file, "size") / 1e6).ToString("F2") + " MB"));
                    // A non-null Tag marks a file node. Directory nodes have none, which is how
                    // counting and enqueueing skip them.
                    node.Tag = file;
                    // Only media entries can start checked, and only when the entry carries a true
                    // default_selected flag.
                    node.Checked = media && file.ContainsKey("default_selected") && (bool)file["default_selected"];
                    if (parent == null) fileTree.Nodes.Add(node); else parent.Nodes.Add(node);
                }
                fileTree.ExpandAll();
                shareIdentity = listing.shareIdentityValue;
                shareRef = listing.shareRefValue;
                shareSelection = authorization.Binding;
                shareData = data;
                UpdateEnqueueText();
                // An empty listing still loads but leaves enqueueing off.
                enqueueButton.Enabled = listing.fileEntries.Length > 0;
                statusLabel.Text = "读取完成，共 " + listing.fileEntries.Length + " 个文件。勾选文件或目录后加入队列。";
                return true;
            } finally { fileTree.EndUpdate(); }
        }

        /// <summary>
        /// async void with a version guard. Each call reads the store on a worker thread, and only
        /// the newest call writes the label.
        /// </summary>
        private async void RefreshAuthHint() {
            int version = ++authHintVersion;
            bool hasAuthorizations = await Task.Run(() => {
                // A new store is opened on the worker thread. Read failures of the two caught
                // types count as having no authorizations.
                try { return CreateAuthStore().GetAuthorizations().Length > 0; }
                catch (InvalidOperationException) { return false; }
                catch (IOException) { return false; }
            });
            if (IsDisposed || closing || version != authHintVersion) return;
            authHintLabel.Text = hasAuthorizations ? "已有平台授权，查询链接时会自动核对对应平台。" : AuthHintText;
        }

        /// <summary>
        /// High contrast mode keeps system colours. Otherwise a light background, dark text and a
        /// blue accent are applied to the whole control tree.
        /// </summary>
        private void ApplyTheme() {
            if (SystemInformation.HighContrast) return;
            Color background = Color.FromArgb(247, 249, 253), text = Color.FromArgb(27, 42, 63), accent = Color.FromArgb(36, 91, 205);
            ApplyColors(this, background, text, accent);
            readButton.BackColor = accent; readButton.ForeColor = Color.White;
            fileTree.BackColor = Color.White; fileTree.ForeColor = text; fileTree.BorderStyle = BorderStyle.FixedSingle;
            taskGrid.BackgroundColor = Color.White; taskGrid.BorderStyle = BorderStyle.None; taskGrid.GridColor = Color.FromArgb(229, 234, 242);
            // Header height is the larger of 32 px and the font height plus 16.
            taskGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; taskGrid.EnableHeadersVisualStyles = false; taskGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None; taskGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(231, 239, 255); taskGrid.ColumnHeadersDefaultCellStyle.ForeColor = text; taskGrid.ColumnHeadersHeight = Math.Max(32, Font.Height + 16);
            taskGrid.DefaultCellStyle.BackColor = Color.White; taskGrid.DefaultCellStyle.ForeColor = text; taskGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(224, 235, 253); taskGrid.DefaultCellStyle.SelectionForeColor = text; taskGrid.DefaultCellStyle.Padding = new Padding(6, 3, 6, 3); taskGrid.RowTemplate.Height = Math.Max(32, Font.Height + 14); taskGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 252, 255);
        }
        /// <summary>
        /// Adds the size column at index 7 and shows it second through DisplayIndex 1. Indexes 0–7
        /// stay the same for cell lookup. Under high contrast only the column is added and no
        /// styling is done.
        /// </summary>
        private void ConfigureTaskColumns() {
            taskGrid.Columns.Add(new DataGridViewTextBoxColumn { Name="大小", HeaderText="大小", AutoSizeMode=DataGridViewAutoSizeColumnMode.None, Width=90, MinimumWidth=90, SortMode=DataGridViewColumnSortMode.NotSortable });
            taskGrid.Columns[7].DisplayIndex=1;
            if (SystemInformation.HighContrast) return;
            Color background = Color.FromArgb(245,246,248), text=Color.FromArgb(36,48,67), muted=Color.FromArgb(104,117,136), border=Color.FromArgb(228,232,239), accent=Color.FromArgb(40,100,215);
            tabs.TabPages[1].BackColor=background; foreach(Button button in new[]{pauseAllButton,resumeAllButton,clearCompletedButton}) { button.ForeColor=accent; button.BackColor=Color.White; button.FlatAppearance.BorderColor=border; button.Padding=new Padding(12,7,12,7); button.Margin=new Padding(0,0,10,18); }
            taskGrid.BackgroundColor=Color.White; taskGrid.GridColor=border; taskGrid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(237,243,255); taskGrid.ColumnHeadersDefaultCellStyle.ForeColor=muted; taskGrid.ColumnHeadersHeight=40; taskGrid.RowTemplate.Height=70; taskGrid.DefaultCellStyle.ForeColor=text; taskGrid.DefaultCellStyle.Padding=new Padding(10,6,10,6); taskGrid.AlternatingRowsDefaultCellStyle.BackColor=Color.White; taskGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
            // Widths for columns 1–7, indexed as column-1: state 70, progress 66, speed 70
            // (replaced below), note 150, action 98, delete 64, size 90.
            var widths = new[] {70,66,70,150,98,64,90};
            for(int i=1;i<taskGrid.Columns.Count;i++){ taskGrid.Columns[i].AutoSizeMode=DataGridViewAutoSizeColumnMode.None; taskGrid.Columns[i].MinimumWidth=widths[i-1]; taskGrid.Columns[i].Width=widths[i-1]; }
            // Speed width is the larger of 90 and the header text width plus 26, so the wider
            // header caption stays on one line.
            var speed=taskGrid.Columns[3]; speed.MinimumWidth=Math.Max(90,TextRenderer.MeasureText(taskGrid.Columns[3].HeaderText,taskGrid.Font).Width+26); taskGrid.Columns[3].Width=taskGrid.Columns[3].MinimumWidth;
            taskGrid.Columns[0].MinimumWidth=280; taskGrid.Columns[0].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill; taskGrid.Columns[0].FillWeight=100;
            // Centres two text lines in a row. With row height 70 and font height 17, (70 − 34 −
            // 2) / 2 = 17 px of padding above and below.
            int rowVerticalPadding=Math.Max(0,(taskGrid.RowTemplate.Height-(2*taskGrid.Font.Height)-2)/2);
            taskGrid.Columns[0].DefaultCellStyle.WrapMode=DataGridViewTriState.True; taskGrid.Columns[0].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleLeft; taskGrid.Columns[0].DefaultCellStyle.Padding=new Padding(10,rowVerticalPadding,10,rowVerticalPadding);
            foreach(int i in new[]{1,2,3}) taskGrid.Columns[i].DefaultCellStyle.Padding=new Padding(4,6,4,6);
            taskGrid.Columns[4].DefaultCellStyle.WrapMode=DataGridViewTriState.True;
            taskGrid.Columns[7].DefaultCellStyle.WrapMode=DataGridViewTriState.False;
            taskGrid.Columns[7].DefaultCellStyle.Padding=new Padding(4,6,4,6);
            // Vertical padding of 19 in the 70 px rows leaves a 32 px tall button in the action
            // and delete columns.
            foreach(int i in new[]{5,6}){ taskGrid.Columns[i].DefaultCellStyle.ForeColor=accent; taskGrid.Columns[i].DefaultCellStyle.SelectionForeColor=accent; taskGrid.Columns[i].DefaultCellStyle.Padding=new Padding(6,19,6,19); }
            // Each header uses its column's left and right padding, falling back to the grid
            // default, so header captions line up with the cell text. Only the two button columns
            // are centred.
            foreach(DataGridViewColumn column in taskGrid.Columns) { var padding=column.DefaultCellStyle.Padding; if(padding==Padding.Empty) padding=taskGrid.DefaultCellStyle.Padding; column.HeaderCell.Style.Alignment=DataGridViewContentAlignment.MiddleLeft; column.HeaderCell.Style.Padding=new Padding(padding.Left,0,padding.Right,0); column.DefaultCellStyle.Alignment=column.Index==5||column.Index==6?DataGridViewContentAlignment.MiddleCenter:DataGridViewContentAlignment.MiddleLeft; }
        }

        /// <summary>
        /// Goes down the whole control tree. Only forms, panels and tab pages get the background
        /// colour; buttons get a flat accent style and a minimum height of the font height plus 10.
        /// </summary>
        private static void ApplyColors(Control control, Color background, Color text, Color accent) {
            control.ForeColor = text;
            if (control is Form || control is Panel || control is TabPage) control.BackColor = background;
            if (control is Button button) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(218, 226, 239); button.FlatAppearance.MouseOverBackColor = Color.FromArgb(224, 235, 253); button.BackColor = Color.White; button.ForeColor = accent; button.AutoSize=true; button.MinimumSize=new Size(0,button.Font.Height + 10); button.Padding = new Padding(6, 2, 6, 2); button.Margin = new Padding(4); }
            foreach (Control item in control.Controls) ApplyColors(item, background, text, accent);
        }
        /// <summary>
        /// Overwrites one diagnostic JSON file in the data directory on each call, holding the
        /// stage, file existence, process details and error codes. Any failure is swallowed so
        /// logging cannot affect opening the file.
        /// </summary>
        private void RecordFileOpen(string stage, bool fileExists, Process process, Exception error) {
            try { var details = new Dictionary<string, object>{{"stage",stage},{"file_exists",fileExists},{"utc",DateTime.UtcNow.ToString("o")},{"process_handle_returned",process!=null}}; if(process!=null){ details["process_id"]=process.Id; details["process_already_exited"]=process.HasExited; } if(error!=null){ details["error_type"]=error.GetType().Name; details["hresult"]=error.HResult; if(error is Win32Exception w)details["native_error"]=w.NativeErrorCode; } JsonHelper.WriteAllTextAtomic(Path.Combine(dataDirectory,"last-file-open.private.json"), JsonHelper.SerializeJson(details)); }catch(Exception){}
        }

        /// <summary>
        /// Moves the controls built in the constructor into three tabs: file, download and personal
        /// settings. The tabs go into a content panel with a hint row underneath. The original
        /// layout is then removed and disposed.
        /// </summary>
        private void BuildTabs(TableLayoutPanel layout, TableLayoutPanel form, FlowLayoutPanel actions, TableLayoutPanel taskLayout, Button browseButton) {
            // Removed first so the tabbed content can take the form's client area.
            Controls.Remove(layout);
            tabs.Dock = DockStyle.Fill; tabs.Padding = new Point(24,10);
            TabPage file = new TabPage("文件"){Padding=new Padding(16)}, download = new TabPage("下载"){Padding=new Padding(16)}, mine = new TabPage("我的"){Padding=new Padding(16)};
            tabs.TabPages.AddRange(new[] { file, download, mine });
            TableLayoutPanel filePage, minePanel; Button auth, feedback, update;
            filePage = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
            filePage.RowStyles.Add(new RowStyle(SizeType.AutoSize));filePage.RowStyles.Add(new RowStyle(SizeType.AutoSize));filePage.RowStyles.Add(new RowStyle(SizeType.Percent,100));filePage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            file.Controls.Add(filePage);
            TableLayoutPanel source=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2,RowCount=2};
            // Adding the text boxes, action panel and tree to new parents takes them out of their
            // old panels, so the original layout loses them.
            source.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));source.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));AddField(source,0,"分享链接或分享文本",shareLinkTextBox);AddField(source,1,"提取码",extractCodeTextBox);filePage.Controls.Add(source,0,0);filePage.Controls.Add(actions,0,1);filePage.Controls.Add(fileTree,0,2);
            taskLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); download.Controls.Add(taskLayout);
            minePanel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3,RowCount=4};
            // The output box and browse button now sit in row 0 of the settings tab. The
            // constructor's later alignment code relies on this position.
            minePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));minePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));minePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));mine.Controls.Add(minePanel);AddField(minePanel,0,"保存目录",outputTextBox);minePanel.Controls.Add(browseButton,2,0);
            auth=CreateButton("授权管理");minePanel.Controls.Add(auth,1,1);auth.Click+=OnAuthClick;
            feedback=CreateButton("问题反馈");minePanel.Controls.Add(feedback,1,2);feedback.Click+=OnFeedbackClick;
            update=CreateButton("检查更新");minePanel.Controls.Add(update,1,3);update.Click+=OnCheckUpdateClick;
            // The four AutoSize row styles added earlier are replaced with three AutoSize rows.
            minePanel.AutoSizeMode=AutoSizeMode.GrowAndShrink;minePanel.RowStyles.Clear();for(int i=0;i<3;i++)minePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            TableLayoutPanel content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
            // The tabs fill the space; a fixed 42 px row at the bottom holds the authorization
            // hint.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));content.RowStyles.Add(new RowStyle(SizeType.Percent,100));content.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
            content.Controls.Add(tabs,0,0);
            // Taken out before layout.Dispose so disposing the container does not dispose it along
            // with its children. The label keeps receiving status text, and OnFormClosedHistory
            // disposes it.
            layout.Controls.Remove(statusLabel);
            authHintLabel.Text=AuthHintText;authHintLabel.Dock=DockStyle.Fill;authHintLabel.AutoEllipsis=true;
            TableLayoutPanel feedbackHost=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,Padding=new Padding(16,0,16,0)};feedbackHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));feedbackHost.Controls.Add(authHintLabel,0,0);content.Controls.Add(feedbackHost,0,1);Controls.Add(content);
            // Disposes what is still inside: the original form panel and its leftover caption
            // labels.
            layout.Dispose();
        }
        private static Button CreateButton(string text) { return new Button { Text = text, Dock = DockStyle.Fill }; }
        private static void AddField(TableLayoutPanel table, int row, string caption, TextBox box) { table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); table.Controls.Add(new Label { Text = caption, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, row); box.Dock = DockStyle.Fill; table.Controls.Add(box, 1, row); }
        /// <summary>
        /// Overload for numeric fields. It uses a fixed 35 px row instead of an AutoSize row.
        /// </summary>
        private static void AddField(TableLayoutPanel table, int row, string caption, NumericUpDown box) { table.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); table.Controls.Add(new Label { Text = caption, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, row); box.Dock = DockStyle.Fill; table.Controls.Add(box, 1, row); }

        /// <summary>
        /// Each call opens a new store on the same file, so reads always see what is currently
        /// saved.
        /// </summary>
        private PlatformAuthStore CreateAuthStore() { return new PlatformAuthStore(Path.Combine(dataDirectory, "platform-authorizations.json")); }
        /// <summary>
        /// Picks the account key from the URL prefix, and checks the bound endpoint with
        /// ServerEndpointGuard before returning the binding.
        /// </summary>
        private LicenseSelectionStore.SelectionState ResolveSelection(Dictionary<string, object> data) { var account = JsonHelper.GetString(data, "url").StartsWith("https://www.bilibili.com/", StringComparison.Ordinal) ? "bilibili" : "baidu"; var selection = CreateAuthStore().FindAuthorization(account).Binding; ServerEndpointGuard.EnsureOfficialEndpoint(selection.Endpoint); return selection; }
        /// <summary>
        /// Applies the current authorization to the task, then resolves the media plan. The session
        /// opener looks the authorization up again when it runs, so a binding changed in the
        /// meantime is used.
        /// </summary>
        private Task<MediaPlan> ResolveMediaAsync(WangpanClient.DownloadTask task, bool force, CancellationToken cancellationToken) {
            var store = CreateAuthStore(); var selected = store.FindAuthorization("bilibili"); ServerEndpointGuard.EnsureOfficialEndpoint(selected.Binding.Endpoint);
            store.UseAuthorization(selected, () => { downloads.ApplyAuthorization(task.Key, selected.ProviderId, selected.Binding); return true; });
            return new MediaDownloadResolver(downloads, new OperationJournal(dataDirectory), (item, token) => DownloadSessionFactory.OpenDownloadTaskWithStateAsync(item, token, store.FindAuthorization("bilibili").Binding)).ResolveAsync(task, force, cancellationToken);
        }
        /// <summary>
        /// Same flow as ResolveMediaAsync, using the other platform's authorization and
        /// ShareDownloadResolver.
        /// </summary>
        private Task<CloudFileInfo> ResolveShareFileAsync(WangpanClient.DownloadTask task, bool force, CancellationToken cancellationToken) {
            var store = CreateAuthStore(); var selected = store.FindAuthorization("baidu"); ServerEndpointGuard.EnsureOfficialEndpoint(selected.Binding.Endpoint);
            store.UseAuthorization(selected, () => { downloads.ApplyAuthorization(task.Key, selected.ProviderId, selected.Binding); return true; });
            return new ShareDownloadResolver(downloads, new OperationJournal(dataDirectory), (item, token) => DownloadSessionFactory.OpenDownloadTaskWithStateAsync(item, token, store.FindAuthorization("baidu").Binding)).ResolveAsync(task, force, cancellationToken);
        }
        /// <summary>
        /// Picks how to restart one task, in this order: retry a pending save only; media goes
        /// through the media resolver; no V2 instance uses the remote service; binding version 0
        /// uses the share resolver; anything else resumes with its stored authorization.
        /// </summary>
        private void ResumeTask(string key, string server, string token) {
            // First throws if the key has disappeared since the snapshot. RunOperationCoreAsync
            // then reports it as a failed operation.
            var item = downloads.GetTasksSnapshot().First(task => task.Key == key);
            if (!string.IsNullOrEmpty(item.PendingPublishSha256)) { downloads.RetrySave(key); return; }
            if (item.Kind == "media") downloads.RegisterMediaResolver(key, ResolveMediaAsync);
            else if (string.IsNullOrEmpty(item.V2Instance)) downloads.ResumeWithService(key, new RemoteDownloadClient(server, token));
            else if (item.V2BindingVersion == 0) downloads.RegisterShareResolver(key, ResolveShareFileAsync);
            else downloads.ResumeWithAuthorization(key, DownloadManager.GetAuthorization(item), ResolveShareFileAsync);
        }
        private RemoteDownloadClient CreateRemoteClient() { return new RemoteDownloadClient(serverTextBox.Text, accessTokenTextBox.Text); }
        /// <summary>
        /// The JSON is built on the UI thread from the text boxes. Only the atomic file write runs
        /// on a worker thread.
        /// </summary>
        private Task SaveSettingsAsync() { string json = JsonHelper.SerializeJson(new { server = serverTextBox.Text, output = outputTextBox.Text }); return Task.Run(() => JsonHelper.WriteAllTextAtomic(Path.Combine(dataDirectory, "settings.json"), json)); }

        /// <summary>
        /// The busy token is disposed before the toast is shown, so the overlay is gone when the
        /// message appears.
        /// </summary>
        internal void ShowStatus(string text, IDisposable token = null) { statusLabel.Text = text; if (token != null) token.Dispose(); FormToast.ShowToast(this, text); }

        /// <summary>
        /// Reads a share link into the tree. Steps: parse the link, find the platform
        /// authorization, save settings, open a session, start or resume a persisted listing job,
        /// execute it, parse and commit the listing, apply it to the tree. Cancellation, an
        /// authorization change and other errors each clear the share state and produce their own
        /// message.
        /// </summary>
        private async Task QueryShareAsync() {
            if (querying || deleting || operating || closing) return;
            // The overlay's cancel action cancels the same source the awaited steps below observe.
            using (BusyOverlay.BusyToken loading = busyOverlay.Begin("正在查询，请稍候…", () => { if (queryCancellation != null) queryCancellation.Cancel(); }))
            try {
                // Parsing runs before any flag is set. A bad link goes straight to the general
                // catch, and the finally still re-enables the read button.
                Dictionary<string, object> data = MediaLinks.ParseVideoLink(shareLinkTextBox.Text, extractCodeTextBox.Text);
                queryCancellation = new CancellationTokenSource();
                querying = true;
                readButton.Enabled = enqueueButton.Enabled = false;
                // Clearing first means a failed or cancelled query never leaves the previous
                // listing available for enqueueing.
                ClearShare();
                // Links with the bilibili video URL prefix use that platform's authorization.
                // Every other link uses the other platform.
                string platform = JsonHelper.GetString(data, "url").StartsWith("https://www.bilibili.com/", StringComparison.Ordinal) ? "bilibili" : "baidu";
                PlatformAuthStore store = CreateAuthStore();
                PlatformAuthStore.PlatformAuthorization authorization = await Task.Run(() => store.FindAuthorization(platform));
                var selection = authorization.Binding;
                await SaveSettingsAsync();
                statusLabel.Text = "正在读取分享内容，请稍候…";
                queryCancellation.Token.ThrowIfCancellationRequested();
                var jobs = new JobClient(new OperationJournal(dataDirectory), selection.Binding);
                var pointer = new ListingJobPointer(dataDirectory);
                Dictionary<string, object> result = null;
                string operation;
                using (DownloadSession session = await DownloadSessionFactory.OpenSessionAsync(selection.Endpoint, selection.Binding, queryCancellation.Token)) {
                    queryCancellation.Token.ThrowIfCancellationRequested();
                    // The job is started or resumed while the authorization is in use. The pointer
                    // stores the operation under the data directory so a later query can resume
                    // it.
                    operation = await Task.Run(() => store.UseAuthorization(authorization, () => pointer.StartOrResume(selection, data, true, true)));
                    bool expired = false;
                    ServiceUnavailableException unavailable = null;
                    try { result = await Task.Run(() => jobs.ExecuteAsync(operation, session, queryCancellation.Token)); }
                    catch (ServiceUnavailableException ex) { unavailable = ex; }
                    catch (ResultExpiredException) { expired = true; }
                    // When the service is unavailable, the operation is dropped and the error is
                    // rethrown to the general handler.
                    if (unavailable != null) { await Task.Run(() => pointer.DiscardOperation(operation)); throw unavailable; }
                    // An expired result is thrown away and replaced by one new operation. This
                    // retry happens only once, so a second expiry goes to the general handler.
                    if (expired) {
                        await Task.Run(() => pointer.Discard(operation));
                        operation = await Task.Run(() => store.UseAuthorization(authorization, () => pointer.StartOrResume(selection, data, true, true)));
                        try { result = await Task.Run(() => jobs.ExecuteAsync(operation, session, queryCancellation.Token)); }
                        catch (ServiceUnavailableException ex) { unavailable = ex; }
                        if (unavailable != null) { await Task.Run(() => pointer.DiscardOperation(operation)); throw unavailable; }
                    }
                }
                queryCancellation.Token.ThrowIfCancellationRequested();
                // Parsing checks that the result matches the platform and has its required
                // identifiers before the pointer is marked complete.
                ShareListing listing = await Task.Run(() => ShareListing.ParseShareListing(platform, result));
                await Task.Run(() => pointer.TryComplete(operation));
                await ApplyShareListingAsync(authorization, data, listing, queryCancellation.Token);
                // Repeats the completion text set by BuildTreeAndStatus as a toast and closes the
                // overlay.
                ShowStatus(statusLabel.Text, loading);
            } catch (OperationCanceledException) {
                ClearShare();
                ShowStatus("查询已取消，可重新查询。", loading);
            } catch (PlatformAuthStore.AuthorizationChangedException) {
                ClearShare();
                ShowStatus("授权已更换，请重新查询后再加入下载。", loading);
            } catch (Exception ex) {
                ClearShare();
                // The error is scheduled for reporting together with the task file path. The user
                // gets the message that ErrorReporter extracts.
                ErrorReporter.ScheduleReport(Path.Combine(dataDirectory, "tasks.json"), "", ex);
                statusLabel.Text = ErrorReporter.FindErrorMessage(ex, "");
                // The overlay is closed before the modal message box so it does not stay over the
                // dialog.
                loading.Dispose();
                FormToast.ShowMessageBox(this, "分享查询失败", statusLabel.Text);
            } finally {
                querying = false;
                readButton.Enabled = true;
                // Runs on every path, so the source from this query never survives into the next
                // query or enqueue.
                if (queryCancellation != null) { queryCancellation.Dispose(); queryCancellation = null; }
            }
        }
        /// <summary>
        /// Returns the node for a slash-separated directory path and creates any missing ancestors
        /// through recursion. For "a/b", "a" is made first and the new "b" goes under it. Nodes
        /// already in the dictionary are reused.
        /// </summary>
        private TreeNode EnsureDirectoryNode(Dictionary<string, TreeNode> nodes, string path) {
            if (nodes.TryGetValue(path, out TreeNode existing)) return existing;
            int slash = path.LastIndexOf('/');
            TreeNode node = new TreeNode(slash < 0 ? path : path.Substring(slash + 1));
            nodes[path] = node;
            if (slash < 0) fileTree.Nodes.Add(node); else EnsureDirectoryNode(nodes, path.Substring(0, slash)).Nodes.Add(node);
            return node;
        }
        /// <summary>
        /// Counts only checked file nodes. Checked directory nodes have no Tag and are not counted.
        /// </summary>
        private void UpdateEnqueueText() { enqueueButton.Text = "加入下载队列（" + EnumerateNodes(fileTree.Nodes).Count(node => node.Checked && node.Tag != null) + "）"; }
        /// <summary>
        /// Sets updatingChecks so that no AfterCheck cascade runs during the pass, then updates the
        /// count once at the end.
        /// </summary>
        private void UncheckAll() {
            updatingChecks=true;
            fileTree.BeginUpdate();
            try { foreach(TreeNode node in EnumerateNodes(fileTree.Nodes)) node.Checked=false; }
            finally { fileTree.EndUpdate(); updatingChecks=false; }
            UpdateEnqueueText();
        }
        /// <summary>
        /// Propagates a check only downward to descendants. Setting each child raises AfterCheck
        /// again, and the flag makes those calls return early.
        /// </summary>
        private void OnAfterCheck(object sender, TreeViewEventArgs e) {
            if(updatingChecks) return; updatingChecks=true;
            try { SetChildrenChecked(e.Node, e.Node.Checked); } finally { updatingChecks=false; }
            UpdateEnqueueText();
        }
        private static void SetChildrenChecked(TreeNode node, bool value) { foreach (TreeNode child in node.Nodes) { child.Checked = value; SetChildrenChecked(child, value); } }
        private static IEnumerable<TreeNode> EnumerateNodes(TreeNodeCollection nodes) { foreach (TreeNode node in nodes) { yield return node; foreach (var child in EnumerateNodes(node.Nodes)) yield return child; } }

        /// <summary>
        /// Queues the checked files. Checks done first: a selection exists, at most 20000 entries,
        /// a share binding is present, disk space is enough for non-media bytes, and the service
        /// preflight passes. Tasks are then added while the authorization is in use.
        /// </summary>
        private async Task EnqueueSelectedAsync() {
            if(querying || deleting || operating || closing) return;
            using (BusyOverlay.BusyToken loading = busyOverlay.Begin("正在准备下载，请稍候…", null)) try {
            // Returns quietly when no listing is loaded. The using block still disposes the
            // overlay.
            if (shareData==null) return;
            var selected = EnumerateNodes(fileTree.Nodes).Where(node => node.Checked && node.Tag != null).Select(node => (Dictionary<string, object>)node.Tag).ToArray();
            if (selected.Length==0) throw new Exception("请勾选要下载的文件");
            if (selected.Length > 20000) throw new Exception("一次最多加入 20000 个文件路径");
            if (shareSelection == null) throw new IOException("请先通过当前授权读取分享");
            // Media entries are left out of the byte total. checked makes an overflowing sum throw
            // OverflowException, which reaches the error handler.
            long selectedBytes = 0; foreach(var selectedItem in selected) if(JsonHelper.GetString(selectedItem,"kind") != "media") selectedBytes = checked(selectedBytes + JsonHelper.GetLong(selectedItem,"size"));
            string outputDirectory=outputTextBox.Text;
            // Setting querying and a new cancellation source blocks reads, deletes and queue
            // operations, and lets closing cancel the enqueue.
            queryCancellation = new CancellationTokenSource();
            querying = true; enqueueButton.Enabled = readButton.Enabled = false;
            // Creates the save directory and checks free space against the summed size on a worker
            // thread.
            await Task.Run(() => { Directory.CreateDirectory(outputDirectory); DiskSpaceGuard.VerifySaveDirectory(outputDirectory,selectedBytes); });
            PlatformAuthStore store = CreateAuthStore();
            string platform = JsonHelper.GetString(shareData, "url").StartsWith("https://www.bilibili.com/", StringComparison.Ordinal) ? "bilibili" : "baidu";
            // Resolves the authorization against the binding that read the listing, so the tasks
            // are tied to the authorization used for the query.
            PlatformAuthStore.PlatformAuthorization authorization = await Task.Run(() => store.ResolveAuthorization(platform, shareSelection));
            var selection = authorization.Binding;
            querying = true; enqueueButton.Enabled = readButton.Enabled = false; statusLabel.Text = "正在检查本次下载所需次数…";
            queryCancellation.Token.ThrowIfCancellationRequested();
            // The preflight uses the share reference and selected file ids inside a short-lived
            // session, before anything is queued.
            using (DownloadSession session = await DownloadSessionFactory.OpenSessionAsync(selection.Endpoint,selection.Binding,queryCancellation.Token)) { await PreflightChecker.PreflightAsync(session,shareRef,selected.Select(item => JsonHelper.GetString(item, "id")),queryCancellation.Token); }
            await Task.Run(() => store.UseAuthorization(authorization, () => {
                // Only a selection made entirely of media entries becomes video tasks. Any
                // non-media entry sends the whole selection through QueueFiles.
                if (selected.All(item => JsonHelper.GetString(item, "kind") == "media")) {
                    string[] keys = downloads.AddVideoTasks(selected, shareData, selection.Endpoint, selection.Binding.InstanceId, outputDirectory);
                    foreach (string key in keys) downloads.RegisterMediaResolver(key, ResolveMediaAsync);
                } else downloads.QueueFiles(selected, shareData, selection, shareIdentity, outputDirectory, 16, ResolveShareFileAsync);
                return true;
            }));
            // After success the checkboxes are cleared, settings are saved, the overlay is closed
            // and the grid is refreshed.
            UncheckAll(); await SaveSettingsAsync(); ShowStatus("已加入下载队列。", loading); RefreshTasks();
            } catch (Exception ex) { ErrorReporter.ScheduleReport(Path.Combine(dataDirectory, "tasks.json"), "", ex); statusLabel.Text = ErrorReporter.FindErrorMessage(ex, ""); loading.Dispose(); FormToast.ShowMessageBox(this, "无法加入下载", statusLabel.Text); } finally { querying=false; readButton.Enabled=true; enqueueButton.Enabled = shareData!=null; if(queryCancellation!=null){queryCancellation.Dispose(); queryCancellation=null;} }
        }
        /// <summary>
        /// Deletes the given or selected task, or clears completed records. It refuses while other
        /// work runs or while any download is active, and asks for confirmation first.
        /// </summary>
        private async void DeleteTasks(bool clearCompleted, string key = null) {
            if (deleting || operating || querying || closing) { ShowStatus("正在处理任务，请稍候。"); return; }
            string id = key ?? GetSelectedKey();
            // With no key and no clear-completed flag there is nothing to do. Active downloads
            // must be paused before anything is removed.
            if (!clearCompleted && id == null) return; if (downloads.Active) { statusLabel.Text = "请先暂停下载，等待停止后再删除任务。"; FormToast.ShowToast(this, statusLabel.Text); return; }
            string text = clearCompleted ? "清除已完成记录？已经保存的文件会保留，仍有关联操作的记录暂时保留。" : "删除这条下载记录？未完成的下载进度会一并删除，之后无法继续该任务；已经保存的文件会保留。";
            if (MessageBox.Show(this, text, "删除任务", MessageBoxButtons.OKCancel, MessageBoxIcon.None) != DialogResult.OK) return;
            // The confirmation text depends on the mode; RemoveTasks gets the same flag.
            await RunDeleteOperation(() => downloads.RemoveTasks(id, clearCompleted), clearCompleted);
        }

        /// <summary>
        /// Starts a delete unless another action is running, and keeps the task so OnFormClosing
        /// can await it. When blocked it returns an already-completed task.
        /// </summary>
        internal Task RunDeleteOperation(Func<int> remove, bool keepLinked) {
            if (deleting || operating || querying || closing)
                return Task.FromResult(0);
            deleteTask = DeleteTasksCoreAsync(remove, keepLinked);
            return deleteTask;
        }

        /// <summary>
        /// Sets deleting, stops the refresh timer, and disables the download tab's buttons and
        /// grid. It then runs the removal on a worker thread and restores everything in finally.
        /// The IsDisposed checks cover the form disappearing during the await.
        /// </summary>
        private async Task DeleteTasksCoreAsync(Func<int> remove, bool keepLinked) {
            deleting = true;
            UpdateDeletionState();
            refreshTimer.Stop();
            var disabled = new Dictionary<Control, bool>();
            // The prior Enabled value of each control is recorded so the finally block restores
            // exactly what was there, not simply true.
            DisableControls(tabs.TabPages[1], disabled);
            statusLabel.Text = "正在删除任务，请稍候…";
            using (BusyOverlay.BusyToken loading = busyOverlay.Begin("正在删除任务，请稍候…", null))
            try {
                int removed = await Task.Run(remove);
                if (!IsDisposed)
                    ShowStatus($"已移除 {removed} 条记录；已下载文件保留。{(keepLinked ? "关联未完成任务的记录暂时保留。" : "")}", loading);
            } catch (Exception ex) {
                if (!IsDisposed) {
                    // Chooses the message: ApiException text is used as is; messages naming a
                    // linked unfinished batch or an authorization switch get specific guidance;
                    // anything else gets a disk-space and file-lock message.
                    statusLabel.Text = ex is ApiException ? ex.Message : ex.Message.Contains("关联未完成批次") ? "此记录关联未完成任务，请在相关任务完成后再清理。" : ex.Message.Contains("授权切换") ? "授权切换尚未完成，请完全退出软件后重试。" : "未能完成删除，请检查磁盘空间和文件占用后重试。已下载文件保留。";
                    loading.Dispose();
                    FormToast.ShowMessageBox(this, "删除未完成", statusLabel.Text);
                }
            } finally {
                deleting = false;
                if (!IsDisposed) {
                    foreach (var control in disabled) control.Key.Enabled = control.Value;
                    RefreshTasks();
                    // The timer resumes only while the form is not closing, so shutdown polling
                    // does not restart.
                    if (!closing) refreshTimer.Start();
                }
            }
        }
        /// <summary>
        /// Recursively disables buttons and grids only, recording the state each had before.
        /// </summary>
        private static void DisableControls(Control control, Dictionary<Control,bool> states) {
            if(control is Button || control is DataGridView){ states[control]=control.Enabled; control.Enabled=false; }
            foreach(Control item in control.Controls) DisableControls(item, states);
        }
        /// <summary>
        /// Returns a key only when the current row is actually selected and its index is inside
        /// visibleTasks. Otherwise it returns null, which callers treat as no selection.
        /// </summary>
        private string GetSelectedKey() { var row=taskGrid.CurrentRow; if(row==null || !row.Selected) return null; int index=row.Index; return index<0||index>=visibleTasks.Length?null:visibleTasks[index].Key; }

        /// <summary>
        /// Same guard and task tracking as RunDeleteOperation. The operation returns the status
        /// text to show.
        /// </summary>
        internal Task RunQueueOperation(Func<string> operation) {
            if (operating || deleting || querying || closing)
                return Task.FromResult(0);
            operationTask = RunOperationCoreAsync(operation);
            return operationTask;
        }

        /// <summary>
        /// Mirrors DeleteTasksCoreAsync for queue operations, but every failure is reported to
        /// ErrorReporter.
        /// </summary>
        private async Task RunOperationCoreAsync(Func<string> operation) {
            operating = true;
            UpdateDeletionState();
            refreshTimer.Stop();
            var disabled = new Dictionary<Control, bool>();
            DisableControls(tabs.TabPages[1], disabled);
            statusLabel.Text = "正在处理任务，请稍候…";
            using (BusyOverlay.BusyToken loading = busyOverlay.Begin("正在处理任务，请稍候…", null))
            try {
                string text = await Task.Run(operation);
                if (!IsDisposed)
                    ShowStatus(text, loading);
            } catch (Exception ex) {
                ErrorReporter.ScheduleReport(Path.Combine(dataDirectory, "tasks.json"), "", ex);
                if (!IsDisposed) {
                    loading.Dispose();
                    FormToast.ShowMessageBox(this, "任务操作未完成", ErrorReporter.FindErrorMessage(ex, ""));
                }
            } finally {
                operating = false;
                if (!IsDisposed) {
                    foreach (var control in disabled) control.Key.Enabled = control.Value;
                    RefreshTasks();
                    if (!closing) refreshTimer.Start();
                }
            }
        }

        private async Task PauseTaskAsync(string key) {
            if (key == null) return;
            // The pause request is logged to feedback history before DownloadManager is asked to
            // pause.
            await RunQueueOperation(() => { FeedbackHistory.RecordProviderEvent("pause", "unknown", key, "requested"); downloads.PauseTask(key); return "正在暂停并保存下载进度"; });
        }
        private async Task ResumeTaskAsync(string key) {
            // The text box values are read here on the UI thread because the operation lambda runs
            // on a worker thread.
            string server = serverTextBox.Text, token = accessTokenTextBox.Text;
            if (key == null) return;
            await RunQueueOperation(() => { FeedbackHistory.RecordProviderEvent("resume", "unknown", key, "requested"); ResumeTask(key, server, token); return "已加入队列继续下载"; });
        }
        /// <summary>
        /// The dialog defaults to Cancel. After confirmation the task is reset to start from
        /// scratch and then resumed through the same branches as ResumeTask.
        /// </summary>
        private async Task RedownloadTaskAsync(string key) {
            if (key == null) return;
            if (MessageBox.Show(this, "将从头重新下载此文件。此前的下载内容会保留到新文件下载完成。是否继续？", "确认重新下载", MessageBoxButtons.OKCancel, MessageBoxIcon.None, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            string server = serverTextBox.Text, token = accessTokenTextBox.Text;
            await RunQueueOperation(() => { downloads.RestartFromScratch(key); ResumeTask(key, server, token); return "已加入队列继续下载"; });
        }

        /// <summary>
        /// Opens a completed task's output through the shell and records each stage. A missing or
        /// unfinished task only gets a status message.
        /// </summary>
        private void OpenTaskFile(string key) {
            WangpanClient.DownloadTask task = visibleTasks.FirstOrDefault(state => state.Key == key);
            if (task == null || task.State!="完成") { ShowStatus("请选择已完成任务"); RecordFileOpen("selection_missing", false, null, null); return; }
            // With UseShellExecute the started process may be null. RecordFileOpen handles that,
            // and the using block disposes any handle that comes back.
            try { bool exists=File.Exists(task.Output); RecordFileOpen("requested", exists, null, null); using (var process=Process.Start(new ProcessStartInfo(task.Output){UseShellExecute=true,Verb="open",ErrorDialog=true,ErrorDialogParentHandle=Handle})) RecordFileOpen("shell_returned", exists, process, null); }
            catch (Exception ex) { RecordFileOpen("failed", File.Exists(task.Output), null, ex); ShowStatus("无法打开，请在保存目录查看文件"); }
        }
        /// <summary>
        /// True only when no action is running, the snapshot is not locked, and TryGetRunning
        /// succeeds and reports no active download.
        /// </summary>
        internal bool DeletionAllowed { get { return!(operating||deleting||querying||closing||tasksLocked)&&downloads.TryGetRunning(out bool active)&&!active; } }
        /// <summary>
        /// Column 6 is repainted only when the allowed state flips, so the timer does not repaint
        /// it every tick.
        /// </summary>
        private void UpdateDeletionState() { bool allowed=DeletionAllowed; clearCompletedButton.Enabled=allowed; if(allowed!=deletionAllowedShown){deletionAllowedShown=allowed;if(taskGrid.IsHandleCreated)taskGrid.InvalidateColumn(6);} }
        /// <summary>
        /// Text for the button columns. Column 6 is always the delete caption. Column 5 follows the
        /// task state: queued or downloading → pause, complete → open, content-version check →
        /// redownload, resumable → continue or retry save. Any other column gets "".
        /// </summary>
        internal static string GetCellText(WangpanClient.DownloadTask task, int column) {
            if (column == 6) return "删除";
            if (column != 5) return "";
            if (task.State == "下载中" || task.State == "排队") return "暂停";
            if (task.State == "完成") return "打开文件";
            if (task.State == "待确认内容版本") return "重新下载";
            if (DownloadManager.IsResumable(task)) return string.IsNullOrEmpty(task.PendingPublishSha256) ? "继续" : "重试保存";
            return "";
        }
        /// <summary>
        /// Checks the row range, that the column is 5 or 6, that no action is running, and that the
        /// grid is enabled. It then dispatches on the same caption text the cell shows.
        /// </summary>
        internal async Task HandleCellAction(int row, int column) {
            if (row < 0 || row >= visibleTasks.Length || column < 5 || column > 6 || deleting || operating || querying || closing || !taskGrid.Enabled) return;
            WangpanClient.DownloadTask task = visibleTasks[row];
            string key = task.Key;
            string action = GetCellText(task, column);
            if (action.Length == 0) return;
            // A delete click is ignored while deletion is not allowed, which matches the disabled
            // look drawn in OnCellPainting.
            if (column == 6) { if (DeletionAllowed) DeleteTasks(false, key); return; }
            if (action == "暂停") await PauseTaskAsync(key);
            else if (action == "打开文件") OpenTaskFile(key);
            else if (action == "重新下载") await RedownloadTaskAsync(key);
            else await ResumeTaskAsync(key);
        }
        /// <summary>
        /// Uses decimal steps of 1000 up to TB. For example, 1,234,567 bytes becomes 1.234567 MB
        /// and shows as "1.23 MB". 999 shows as "999 B". A negative size shows as unknown.
        /// </summary>
        internal static string FormatSize(WangpanClient.DownloadTask task) { if (task.Size < 0) return "未知"; double size = task.Size; string[] units = new string[]{"B","KB","MB","GB","TB"}; int i = 0; while (size >= 1000 && i < units.Length-1) { size /= 1000; i++; } return size.ToString(i == 0 ? "0" : "0.##") + " " + units[i]; }
        /// <summary>
        /// Column 7 is the size, columns 0–4 come from the row cache, and 5 and 6 are button
        /// captions.
        /// </summary>
        private object GetCellValue(WangpanClient.DownloadTask task, int column) { return column == 7 ? FormatSize(task) : column < 5 ? rowCache.GetCell(task,column) : GetCellText(task, column); }

        /// <summary>
        /// Takes a snapshot and shows it in reverse order. When the row count changes it keeps the
        /// selection by key. Otherwise it repaints only the visible rows that changed. It skips
        /// while a delete or operation is running, and when the snapshot cannot be taken.
        /// </summary>
        private void RefreshTasks() {
            if(deleting||operating) return;
            // The revision is read before the snapshot, so a change made in between gets a newer
            // revision, and the next tick refreshes again.
            long visibleTaskRevision=downloads.DisplayRevision; WangpanClient.DownloadTask[] tasks; bool locked; if(!downloads.TrySnapshot(out tasks,out locked))return; Array.Reverse(tasks); string selectedKey=GetSelectedKey(); var previous=visibleTasks; visibleTasks=tasks; hasActiveTasks=tasks.Any(state=>state.State=="排队" || state.State=="下载中"); hasResumableTasks=tasks.Any(DownloadManager.IsResumable); bool layoutChanged=taskGrid.RowCount!=tasks.Length; if(layoutChanged){taskGrid.RowCount=tasks.Length; if(selectedKey!=null){int selected=Array.FindIndex(tasks,item=>item.Key==selectedKey); if(selected>=0)taskGrid.CurrentCell=taskGrid.Rows[selected].Cells[0];}}
            // This branch runs only when the count is unchanged, so previous has the same length
            // and previous[row] is in range. Rows first to first+displayed+1 are compared, clamped
            // to the last index.
            if (layoutChanged) taskGrid.Invalidate();
            else if (taskGrid.IsHandleCreated && tasks.Length>0) { int first=Math.Max(0,taskGrid.FirstDisplayedScrollingRowIndex), last=Math.Min(tasks.Length-1,first+Math.Max(1,taskGrid.DisplayedRowCount(false))+1); for(int row=first;row<=last;++row) { var old=previous[row]; var current=tasks[row]; if(!RowCache.SameTask(old,current)) taskGrid.InvalidateRow(row); } }
            displayedRevision=visibleTaskRevision; tasksLocked=locked; UpdateTaskButtons(tasks,locked); }
        /// <summary>
        /// Enables each task button from the selected task's state. Selection counts only when the
        /// key at the current row index matches, so a row that moved after a refresh disables the
        /// selection-based buttons.
        /// </summary>
        private void UpdateTaskButtons(WangpanClient.DownloadTask[] tasks, bool locked) {
            UpdateDeletionState();
            if(deleting||operating) return;
            string selectedKey=GetSelectedKey(); int rowIndex=taskGrid.CurrentCellAddress.Y; var selectedTask=selectedKey!=null&&rowIndex>=0&&rowIndex<tasks.Length&&tasks[rowIndex].Key==selectedKey?tasks[rowIndex]:null;
            pauseSelectedButton.Enabled=selectedTask!=null&&(selectedTask.State=="排队"||selectedTask.State=="下载中");
            // The resume caption switches to retry save when an unfinished task has a pending
            // publish hash.
            resumeSelectedButton.Enabled=selectedTask!=null&&(selectedTask.State=="暂停"||selectedTask.State=="失败"||selectedTask.State=="等待授权"||selectedTask.State=="待重新获取下载地址"||selectedTask.State=="待保存");resumeSelectedButton.Text=selectedTask!=null&&selectedTask.State!="完成"&&!string.IsNullOrEmpty(selectedTask.PendingPublishSha256)?"重试保存":"继续";
            pauseAllButton.Enabled=hasActiveTasks;
            resumeAllButton.Enabled=!locked&&hasResumableTasks;
            redownloadButton.Enabled=selectedTask!=null&&selectedTask.State=="待确认内容版本";
            openFileButton.Enabled=selectedTask!=null&&selectedTask.State=="完成";
        }
        /// <summary>
        /// The first close request is always cancelled. While closing, the query is cancelled and
        /// pending work awaited, all downloads are paused and polled for up to 15 seconds, and
        /// settings are saved. Close is then called again with closeConfirmed set. On failure the
        /// window returns to its normal state.
        /// </summary>
        private async void OnFormClosing(object sender, FormClosingEventArgs e) {
            // A user close is refused while the busy overlay shows, unless a forced update is
            // pending.
            if (busyOverlay != null && busyOverlay.Active && e.CloseReason == CloseReason.UserClosing && !UpdateManager.Forced) { e.Cancel = true; return; }
            if (closeConfirmed) return;
            e.Cancel = true;
            if (closing) return;
            closing = true; Enabled = false; refreshTimer.Stop();
            try {
                if (queryCancellation != null) queryCancellation.Cancel();
                // queryTask can be either a read or an enqueue. Both observe the just-cancelled
                // source.
                await queryTask;
                await operationTask; await deleteTask;
                statusLabel.Text = "正在暂停并保存下载进度…";
                await Task.Run(() => downloads.PauseAllTasks());
                // Polling stops after 15 seconds even if downloads are still active, and the
                // window then closes anyway.
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (await Task.Run(() => downloads.Active) && DateTime.UtcNow < deadline) await Task.Delay(100);
                string settings = JsonHelper.SerializeJson(new { server = serverTextBox.Text, output = outputTextBox.Text });
                await Task.Run(() => JsonHelper.WriteAllTextAtomic(Path.Combine(dataDirectory, "settings.json"), settings));
                // Re-enabled first, since Mono ignores Close() on a disabled form.
                closeConfirmed = true; Enabled = true; Close();
            } catch (Exception) { closing=false;Enabled=true;refreshTimer.Start();OnUpdateChanged();FormToast.ShowMessageBox(this, "退出未完成", "下载进度保存未完成，请检查磁盘空间和文件占用后重试。"); }
        }
        private async void OnUpdateTimerTick(object sender, EventArgs e) { await CheckForUpdatesAsync(false); }
        private async void OnShown(object sender, EventArgs e) { OnUpdateChanged(); await CheckForUpdatesAsync(false); }
        /// <summary>
        /// Every activation starts a check unless one is already running.
        /// </summary>
        private async void OnActivated(object sender, EventArgs e) { if (!checkingForUpdate) await CheckForUpdatesAsync(false); }
        /// <summary>
        /// Stops the update timer and unhooks the change event. The prompt is closed with
        /// AllowClose set first, and UpdateManager is re-initialized with nulls.
        /// </summary>
        private void OnFormClosedUpdates(object sender, FormClosedEventArgs e) {
            updateCheckTimer.Dispose(); UpdateManager.Changed-=OnUpdateChanged;
            if(upgradePromptForm!=null){upgradePromptForm.AllowClose=true;upgradePromptForm.Close();}
            UpdateManager.Initialize(null,null);
        }
        /// <summary>
        /// Stops the feedback history that the constructor started, and disposes the status label
        /// that BuildTabs took out of the layout.
        /// </summary>
        private void OnFormClosedHistory(object sender, FormClosedEventArgs e) { FeedbackHistory.Stop(dataDirectory); statusLabel.Dispose(); }
        private void OnBrowseClick(object sender, EventArgs e) {
            using (var dialog = new FolderBrowserDialog { SelectedPath = outputTextBox.Text, Description = "选择下载保存目录" }) if (dialog.ShowDialog(this) == DialogResult.OK) outputTextBox.Text = dialog.SelectedPath;
        }
        /// <summary>
        /// Rows are bounds-checked because the grid may ask for a row after visibleTasks has been
        /// replaced.
        /// </summary>
        private void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e) { if (e.RowIndex>=0 && e.RowIndex<visibleTasks.Length) e.Value=GetCellValue(visibleTasks[e.RowIndex], e.ColumnIndex); }
        /// <summary>
        /// Lets every click through except on the delete column while deletion is not allowed.
        /// </summary>
        private bool CanClickCell(int row, int column) { return column != 6 || DeletionAllowed; }
        private async void OnCellContentClick(object sender, DataGridViewCellEventArgs e) { await HandleCellAction(e.RowIndex, e.ColumnIndex); }
        /// <summary>
        /// Draws column 6 as a disabled button while deletion is blocked. An empty action cell in
        /// column 5 gets only its background, so no blank button is shown.
        /// </summary>
        private void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            if (e.RowIndex >= 0 && e.ColumnIndex == 6 && !DeletionAllowed) {
                e.PaintBackground(e.ClipBounds, true);
                Rectangle bounds = e.CellBounds;
                Padding padding = e.CellStyle.Padding;
                // Insets the button by the cell padding and keeps at least 1×1 px for very small
                // cells.
                bounds = new Rectangle(bounds.X + padding.Left, bounds.Y + padding.Top, Math.Max(1, bounds.Width - padding.Horizontal), Math.Max(1, bounds.Height - padding.Vertical));
                ButtonRenderer.DrawButton(e.Graphics, bounds, Convert.ToString(e.Value), taskGrid.Font, false, PushButtonState.Disabled);
                e.Handled = true;
                return;
            }
            if (e.RowIndex >= 0 && e.ColumnIndex == 5 && string.IsNullOrEmpty(Convert.ToString(e.Value))) { e.PaintBackground(e.ClipBounds, true); e.Handled = true; }
        }
        /// <summary>
        /// The task is stored in queryTask so OnFormClosing can await the read before pausing
        /// downloads.
        /// </summary>
        private async void OnReadClick(object sender, EventArgs e) { queryTask = QueryShareAsync(); await queryTask; }
        /// <summary>
        /// An enqueue shares queryTask with reads, which is fine because the flags already stop
        /// them from running together.
        /// </summary>
        private async void OnEnqueueClick(object sender, EventArgs e) { queryTask = EnqueueSelectedAsync(); await queryTask; }
        private async void OnPauseSelectedClick(object sender, EventArgs e) { await PauseTaskAsync(GetSelectedKey()); }
        private async void OnResumeSelectedClick(object sender, EventArgs e) { await ResumeTaskAsync(GetSelectedKey()); }
        private void OnDeleteSelectedClick(object sender, EventArgs e) { DeleteTasks(false); }
        private void OnClearCompletedClick(object sender, EventArgs e) { DeleteTasks(true); }
        private async void OnPauseAllClick(object sender, EventArgs e) { await RunQueueOperation(() => { downloads.PauseAllTasks(); return "正在暂停全部任务并保存下载进度"; }); }
        private async void OnResumeAllClick(object sender, EventArgs e) {
            string server = serverTextBox.Text, token = accessTokenTextBox.Text;
            await RunQueueOperation(() => {
                // A remote client is built only when some resumable task has no V2 instance and no
                // pending save.
                bool needsService = downloads.GetTasksSnapshot().Any(task => DownloadManager.IsResumable(task) && string.IsNullOrEmpty(task.V2Instance) && string.IsNullOrEmpty(task.PendingPublishSha256));
                int resumed = downloads.ResumeAllTasks(needsService ? new RemoteDownloadClient(server, token) : null, ResolveShareFileAsync, ResolveMediaAsync);
                // A zero count covers both no resumable tasks and tasks that are still pausing.
                return resumed != 0 ? "已继续 " + resumed + " 个任务。" : "暂无可继续任务；正在暂停的任务请稍后继续。";
            });
        }
        private async void OnRedownloadClick(object sender, EventArgs e) { await RedownloadTaskAsync(GetSelectedKey()); }
        private void OnOpenFileClick(object sender, EventArgs e) { OpenTaskFile(GetSelectedKey()); }
        private void OnSelectionChanged(object sender, EventArgs e) { UpdateTaskButtons(visibleTasks,tasksLocked); }
        /// <summary>
        /// Takes a full refresh only while downloads are running or the revision has moved.
        /// Otherwise it only updates the buttons, and it skips the tick when TryGetRunning fails.
        /// </summary>
        private void OnRefreshTick(object sender, EventArgs e) { bool active; if(!downloads.TryGetRunning(out active)) return; if(active || displayedRevision != downloads.DisplayRevision) RefreshTasks(); else UpdateTaskButtons(visibleTasks,tasksLocked); }
        private void OnAuthClick(object sender, EventArgs e) {
            // The authorization dialog is blocked during any running action. The hint is refreshed
            // after it closes because authorizations may have changed.
            if (deleting || operating || querying || closing) { ShowStatus("正在处理任务，请稍候。"); return; }
            using (var dialog = new AuthorizationManagerForm(dataDirectory, downloads)) dialog.ShowDialog(this);
            RefreshAuthHint();
        }
        private void OnFeedbackClick(object sender, EventArgs e) {
            if (deleting || operating || querying || closing) return;
            using (var dialog = new FeedbackForm(dataDirectory, null)) dialog.ShowDialog(this);
        }
        private async void OnCheckUpdateClick(object sender, EventArgs e) { await CheckForUpdatesAsync(true); }

        /// <summary>
        /// Holds the validated fields of a listing result: the share identity and reference plus
        /// the file and directory entries.
        /// </summary>
        internal sealed class ShareListing {
            internal string shareIdentityValue;
            internal string shareRefValue;
            internal Dictionary<string, object>[] fileEntries;
            internal Dictionary<string, object>[] directoryEntries;

            internal static ShareListing ParseShareListing(string platform, Dictionary<string, object> data) {
                // A catalog key marks a media result. It must appear exactly when the platform is
                // bilibili, or parsing fails.
                bool catalog = data.ContainsKey("catalog");
                if ((platform == "bilibili") != catalog) throw new IOException("查询结果平台不一致");
                string identity = JsonHelper.GetString(data, "share_identity");
                string reference = JsonHelper.GetString(data, "share_ref");
                // Non-media results need an identity of 64 lowercase hex digits. Both kinds need a
                // non-empty share reference.
                if (!catalog && !Regex.IsMatch(identity, "\\A[0-9a-f]{64}\\z") || string.IsNullOrEmpty(reference)) throw new IOException("查询结果不完整");
                // Media catalogs become entries through MediaLinks.BuildVideoEntries. A result
                // without directories gets an empty array, so BuildTreeAndStatus can loop without
                // a null check.
                return new ShareListing {
                    shareIdentityValue = identity,
                    shareRefValue = reference,
                    fileEntries = catalog ? MediaLinks.BuildVideoEntries(JsonHelper.GetObject(data, "catalog")) : JsonHelper.GetObjectList(data, "files").ToArray(),
                    directoryEntries = data.ContainsKey("directories") ? JsonHelper.GetObjectList(data, "directories").ToArray() : new Dictionary<string, object>[0]
                };
            }
        }
    }
}
