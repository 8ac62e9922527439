using System;
using System.Linq;
using System.Windows.Forms;

namespace App.Sharing
{
    internal sealed partial class MainForm : System.Windows.Forms.Form
    {
        internal MainForm() : this((string)null, true) { }

        internal MainForm(string folder) : this(folder, false) { }

        private const string HintText = "可先粘贴链接查询，下载时请先授权。";
        private System.Windows.Forms.Timer updateCheckTimer;
        private UpgradeDialog upgradePromptForm;
        private UpgradeDialog updateReminderForm;
        private bool pausingForUpdate;
        private bool isTaskBusy;
        private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Form, bool> FormStates;
        private readonly DownloadConfig Settings;
        private readonly System.Windows.Forms.Label InfoLabel;
        private System.Threading.Tasks.Task saveTask;
        private bool outputEdited;
        private global::App.Media.AnonymousQuery lastQueryResult;
        private string queriedShareText;
        private string queriedExtractCode;
        private System.Windows.Forms.TableLayoutPanel myPageLayout;
        private System.Windows.Forms.TableLayoutPanel commercePanel;
        private System.Windows.Forms.TableLayoutPanel directoryLayout;
        private System.Windows.Forms.Label directoryLabel;
        private System.Windows.Forms.Button authButton;
        private System.Windows.Forms.Button feedbackButton;
        private System.Windows.Forms.Button updateButton;
        private System.Windows.Forms.Button directoryBrowseButton;
        private CheckoutFlow orderStatusPanel;
        private global::App.Sharing.PageNavigator downloadManager;
        private bool guideCheckRunning;
        private bool guideChecked;
        private readonly System.Windows.Forms.TextBox ServerTextBox;
        private readonly System.Windows.Forms.TextBox AccessTokenTextBox;
        private readonly System.Windows.Forms.TextBox ShareLinkTextBox;
        private readonly System.Windows.Forms.TextBox CodeTextBox;
        private readonly System.Windows.Forms.TextBox OutputTextBox;
        private readonly System.Windows.Forms.Button ReadFileButton;
        private readonly System.Windows.Forms.Button QueueButton;
        private readonly System.Windows.Forms.Button PauseSelectedButton;
        private readonly System.Windows.Forms.Button ResumeSelectedButton;
        private readonly System.Windows.Forms.Button OpenFileButton;
        private readonly System.Windows.Forms.Button RedownloadButton;
        private readonly System.Windows.Forms.Button PauseAllButton;
        private readonly System.Windows.Forms.Button ResumeAllButton;
        private readonly System.Windows.Forms.Button DeleteSelectedButton;
        private readonly System.Windows.Forms.Button ClearCompletedButton;
        private readonly System.Windows.Forms.TreeView FileTree;
        private readonly System.Windows.Forms.DataGridView TaskGrid;

        /// <summary>查询说明标签。</summary>
        private readonly System.Windows.Forms.Label statusLabel;
        private readonly System.Windows.Forms.Label authHintLabel;
        private readonly System.Windows.Forms.Timer RefreshTimer;
        private readonly System.Windows.Forms.TabControl MainTabs;
        private readonly string DataFolder;
        private readonly global::App.Sharing.DownloadQueue TaskRepository;
        private System.Collections.Generic.Dictionary<string, object> queryContext;
        private global::App.Media.al.ahd currentSession;
        private string shareIdentity;
        private string pendingToken;
        private bool updatingChecks;
        private bool closeConfirmed;
        private bool isClosing;
        private bool isQuerying;
        private bool isCheckingUpdate;
        private bool isOperating;
        private System.Threading.Tasks.Task operationTask;
        private System.Threading.Tasks.Task queryTask;
        private System.Threading.Tasks.Task deleteTask;
        private System.Threading.CancellationTokenSource cancelSource;
        private readonly BusyOverlay Presenter;
        private int authHintVersion;
        private WangpanClient.DownloadTask[] downloadTasks;
        private System.Collections.Generic.HashSet<string> PendingIds;
        private long displayedRevision;
        private bool tasksLocked;
        private bool hasActiveTasks;
        private bool hasResumableTasks;
        private readonly global::Licensing.RowCache rowCache;
        private bool deletionAllowedShown;

        private void InitializeUpdates()
        {
            global::App.Sharing.AppUpdate.Initialize(DataFolder, null);
            global::App.Sharing.AppUpdate.Changed += OnUpdateChanged;
            updateCheckTimer = new System.Windows.Forms.Timer
            {
                Interval = 60_000
            };
            updateCheckTimer.Tick += OnRefreshTimerTick;
            updateCheckTimer.Start();
            Shown += OnFormShown;
            Activated += OnFormActivated;
            FormClosed += OnFormClosedUpdates;
        }

        private void OnUpdateChanged()
        {
            if (IsDisposed || isClosing || !IsHandleCreated) return;
            if (InvokeRequired) { BeginInvoke(new System.Action(OnUpdateChanged)); return; }
            PauseAllForUpdate();
        }

        private void AddInfoLabel(System.Windows.Forms.TableLayoutPanel panel, int row = 1, int column = 1, int columnSpan = 2)
        {
            InfoLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            InfoLabel.Margin = new Padding(0, 0, 0, 12);
            panel.Controls.Add(InfoLabel, column, row);
            panel.SetColumnSpan(InfoLabel, columnSpan);
            InfoLabel.Visible = !string.IsNullOrEmpty(InfoLabel.Text);
            InfoLabel.TextChanged += OnInfoTextChanged;
        }

        private void BindEditorEvents()
        {
            OutputTextBox.TextChanged += OnOutputTextChanged;
            OutputTextBox.Leave += OnOutputLeave;
            OutputTextBox.KeyDown += OnOutputKeyDown;
            InfoLabel.Text = Settings.IsCorrupt ? "配置无法读取，原文件已保留，请重新选择下载目录。" : "";
        }

        /// <summary>提供面向用户的保存目录错误。完整路径由路径选择器显示，磁盘或权限细节不贴在界面文字里。</summary>
        private static string GetSaveErrorMessage(System.Exception ex)
        {
            if (ex is System.UnauthorizedAccessException) return "没有保存目录或设置文件的写入权限，请检查权限后重试。";
            if (ex is System.ArgumentException || ex is System.NotSupportedException) return "请输入完整的本地文件夹路径。";
            if (ex is System.IO.PathTooLongException) return "保存目录路径过长，请选择较短的本地路径。";
            if (ex is System.IO.IOException)
            {
                if (ex.Message == "请输入完整的本地文件夹路径。") return ex.Message;
                if (ex.Message == "保存路径过长，请选择较短目录") return "保存目录路径过长，请选择较短的本地路径。";
                if (ex.Message == "保存目录不可重定向") return "保存目录不支持符号链接或目录联接，请选择普通本地文件夹。";
                if (ex.Message == "保存磁盘不可用") return "保存磁盘不可用，请检查磁盘连接，或到‘我的’修改保存目录后重试。";
                if (ex.Message == "保存磁盘剩余空间不足" || (ex.HResult & 0xFFFF) == 112) return "存储空间不足，请释放空间，或到‘我的’修改保存目录后重试。";
                return "保存目录不可用或设置保存失败，请检查磁盘、权限及文件占用后，到‘我的’修改保存目录并重试。";
            }
            return "保存目录失败，请到‘我的’检查保存目录后重试。";
        }

        private void ClearState()
        {
            queryContext = null;
            currentSession = null;
            lastQueryResult = null;
            queriedShareText = queriedExtractCode = null;
            pendingToken = shareIdentity = null;
            FileTree.Nodes.Clear();
            UpdateQueueButtonText();
            QueueButton.Enabled = false;
            downloadManager?.D();
        }

        private void ShowQueryResults(global::App.Media.AnonymousQuery query, ShareInfo share)
        {
            if (InvokeRequired) throw new System.InvalidOperationException("UI thread required");
            FileTree.BeginUpdate();
            try
            {
                FileTree.Nodes.Clear();
                var folders = new System.Collections.Generic.Dictionary<string, System.Windows.Forms.TreeNode>();
                foreach (var directory in share.Directories) FindOrCreateNode(folders, JsonHelper.GetString(directory, "path"));
                foreach (var file in share.Files)
                {
                    var path = JsonHelper.GetString(file, "path");
                    var slash = path.LastIndexOf('/');
                    var parent = slash < 0 ? null : FindOrCreateNode(folders, path.Substring(0, slash));
                    var isMedia = JsonHelper.GetString(file, "kind") == "media";
                    var node = new System.Windows.Forms.TreeNode(JsonHelper.GetString(file, "name") + " · " + (isMedia ? $"{(global::App.Media.MediaSource.FormatDuration(JsonHelper.GetLong(file, "duration_ms")))} · 视频" : (JsonHelper.GetLong(file, "size") / 1_000_000.0).ToString("F2") + " MB")) { Tag = file, Checked = isMedia && file.ContainsKey("default_selected") && (bool)file["default_selected"] };
                    if (parent is null) FileTree.Nodes.Add(node);
                    else parent.Nodes.Add(node);
                }
                FileTree.ExpandAll(); lastQueryResult = query;
                shareIdentity = share.ShareIdentity;
                pendingToken = null; currentSession = null;
                queryContext = new System.Collections.Generic.Dictionary<string, object> { { "provider_id", query.Provider } };
                UpdateQueueButtonText();
                QueueButton.Enabled = share.Files.Length > 0;
                statusLabel.Text = $"查询完成，共 {share.Files.Length} 个文件。勾选后加入下载队列。";
                downloadManager?.A(share.Files.Length);
            }
            finally
            {
                FileTree.EndUpdate();
            }
        }

        private static ShareInfo BuildQueryResult(global::App.Media.AnonymousQuery query)
        {
            var result = new System.Collections.Generic.Dictionary<string, object>(query.Result);
            result["share_ref"] = query.QueryId;
            return ShareInfo.Parse(query.Provider, result);
        }

        private System.Windows.Forms.Button CreateMyPage(System.Windows.Forms.TabPage page, System.Windows.Forms.Button browseButton)
        {
            page.AutoScroll = true;
            myPageLayout = new System.Windows.Forms.TableLayoutPanel { Name = "MyPageContent", Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 6, Margin = System.Windows.Forms.Padding.Empty };
            myPageLayout.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            for (int row = 0; row < 6; row++) myPageLayout.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.AutoSize));
            page.Controls.Add(myPageLayout);
            orderStatusPanel = new CheckoutFlow(this, DataFolder, TaskRepository, new System.Func<bool>(IsCheckoutAvailable), new System.Action(OnOrderChanged), new System.Action(OpenDirectoryDialog));
            commercePanel = global::App.Sharing.CommerceAuthorization.CreateCommerceActionPanel(this, new System.Func<bool>(IsCommerceEnabled), new System.Action<System.Windows.Forms.Form>(OnFormShownAsync), new System.Action<System.Windows.Forms.Form>(OnActivatedAsync));
            myPageLayout.Controls.Add(commercePanel, 0, 0);
            myPageLayout.Controls.Add(orderStatusPanel.OrderStatus, 0, 1);
            authButton = CreateActionButton("授权管理");
            myPageLayout.Controls.Add(authButton, 0, 2);
            authButton.Click += OnAuthClick;
            feedbackButton = CreateActionButton("问题反馈");
            myPageLayout.Controls.Add(feedbackButton, 0, 3);
            feedbackButton.Click += OnFeedbackClick;
            updateButton = CreateActionButton("检查更新");
            myPageLayout.Controls.Add(updateButton, 0, 4);
            updateButton.Click += OnLoadAsync;
            directoryLayout = new System.Windows.Forms.TableLayoutPanel { Name = "DownloadDirectorySection", Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 3 };
            directoryLayout.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            directoryLayout.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            for (var row = 0; row < 3; row++) directoryLayout.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.AutoSize));
            directoryLabel = new System.Windows.Forms.Label { Text = "保存目录", AutoSize = true };
            directoryLayout.Controls.Add(directoryLabel, 0, 0);
            directoryLayout.SetColumnSpan(directoryLabel, 2);
            directoryLayout.Controls.Add(OutputTextBox, 0, 1);
            directoryBrowseButton = browseButton;
            directoryLayout.Controls.Add(browseButton, 1, 1);
            AddInfoLabel(directoryLayout, 2, 0, 2);
            directoryLayout.Layout += OnLayoutChanged;
            OutputTextBox.SizeChanged += OnResized;
            directoryLayout.Paint += OnFooterPaint;
            myPageLayout.Controls.Add(directoryLayout, 0, 5);
            page.SizeChanged += OnMyPageSizeChanged;
            FontChanged += OnFormFontChanged;
            return authButton;
        }
        private void ResizeTabPadding()
        {
            var page = MainTabs.TabPages[2];
            var contentWidth = Math.Max(840, Font.Height * 48);
            var side = Math.Max(20, (page.ClientSize.Width - contentWidth) / 2);
            var padding = new Padding(side, 20, side, 20);
            if (page.Padding != padding) page.Padding = padding;
        }
        private void CenterDirectoryInput()
        {
            var top = directoryBrowseButton.Top + (directoryBrowseButton.Height - OutputTextBox.Height) / 2;
            if (OutputTextBox.Top != top) OutputTextBox.Top = top;
        }
        private void ApplyButtonLayout()
        {
            var buttonHeight = Math.Max(44, Font.Height + 20);
            myPageLayout.SuspendLayout();
            commercePanel.SuspendLayout();
            directoryLayout.SuspendLayout();
            foreach (var button in System.Linq.Enumerable.OfType<System.Windows.Forms.Button>(commercePanel.Controls).Concat(new[]{authButton,feedbackButton,updateButton}))
            {
                button.AutoSize = false;
                button.Dock = System.Windows.Forms.DockStyle.Fill;
                button.MinimumSize = new System.Drawing.Size(0, buttonHeight);
                button.Height = buttonHeight;
                button.Margin = new Padding(0, 0, 0, 12);
            }
            commercePanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            commercePanel.Padding = System.Windows.Forms.Padding.Empty;
            commercePanel.Margin = new Padding(0, 0, 0, 12);
            commercePanel.Controls[0].Margin = new Padding(0, 0, 6, 0);
            commercePanel.Controls[1].Margin = new Padding(6, 0, 0, 0);
            directoryLayout.Margin = new Padding(0, 12, 0, 0);
            directoryLayout.Padding = new Padding(0, 20, 0, 0);
            directoryLabel.Padding = System.Windows.Forms.Padding.Empty;
            directoryLabel.Margin = new Padding(0, 0, 0, 10);
            OutputTextBox.Dock = directoryBrowseButton.Dock = System.Windows.Forms.DockStyle.None;
            OutputTextBox.Anchor = directoryBrowseButton.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            OutputTextBox.Margin = System.Windows.Forms.Padding.Empty;
            directoryBrowseButton.Margin = new Padding(12, 0, 0, 0);
            directoryBrowseButton.AutoSize = true;
            directoryBrowseButton.MinimumSize = new System.Drawing.Size(0, buttonHeight);
            InfoLabel.Margin = new Padding(0, 8, 0, 0);
            directoryLayout.ResumeLayout(true);
            commercePanel.ResumeLayout(true);
            myPageLayout.ResumeLayout(true);
            ResizeTabPadding();
        }

        private void SetUpGuide(System.Windows.Forms.Button primary, System.Windows.Forms.Button secondary)
        {
            var builder = new ButtonPanelBuilder();
            builder.primaryButton = primary;
            builder.secondaryButton = secondary;
            builder.owner = this;
            downloadManager = new global::App.Sharing.PageNavigator(DataFolder);
            builder.switcher = new global::App.Media.TutorialOverlay(this, downloadManager, false, new System.Action(NavigateByState), new System.Func<bool>(CanNavigate), new System.Func<System.Windows.Forms.Control[]>(builder.GetButtons), new System.Func<int>(GetSelectedTabIndex), new System.Func<System.Windows.Forms.Control>(GetSelectedTab));
            MainTabs.SelectedIndexChanged += builder.OnTabChanged;
            Shown += OnShownCheckGuide;
            Activated += OnActivatedCheckGuide;
            RefreshTimer.Tick += OnRefreshTickCheckGuide;
        }

        private bool HasAuthorizationHistory()
        {
            foreach (var file in new[] { "universal-authorizations.json", "authorization-universal.json", "platform-authorizations.json", "authorization.json" })
            {
                try
                {
                    var attributes = System.IO.File.GetAttributes(System.IO.Path.Combine(DataFolder, file));
                    if ((attributes & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.ReparsePoint)) != 0)
                        throw new System.IO.IOException("授权历史路径不合法");
                    return true;
                }
                catch (System.IO.FileNotFoundException) { }
                catch (System.IO.DirectoryNotFoundException) { }
            }
            // 只有明确可安全枚举的空目录才按无历史处理。
            string historyPath = System.IO.Path.Combine(DataFolder, "binding-history");
            try
            {
                var historyAttributes = System.IO.File.GetAttributes(historyPath);
                if ((historyAttributes & System.IO.FileAttributes.ReparsePoint) != 0)
                    throw new System.IO.IOException("绑定历史路径不合法");
                if ((historyAttributes & System.IO.FileAttributes.Directory) == 0
                    || System.Linq.Enumerable.Any(System.IO.Directory.EnumerateFileSystemEntries(historyPath)))
                    return true;
            }
            catch (System.IO.FileNotFoundException) { }
            catch (System.IO.DirectoryNotFoundException) { }
            return !TaskRepository.GetAllTasks().Length.Equals(0);
        }

        private void OpenDirectoryDialog()
        {
            if (isCheckingUpdate || isOperating || isQuerying || isClosing)
            {
                ShowStatus("正在处理任务，请稍候。", null);
                return;
            }
            using (var dialog = new B(DataFolder, TaskRepository, downloadManager, orderStatusPanel))
            {
                dialog.ShowDialog(this);
            }
            ReloadAfterDialogAsync();
            if (downloadManager != null && downloadManager.C())
            {
                MainTabs.SelectedIndex = 0;
                ShareLinkTextBox.Focus();
            }
        }
    }
}
