/*
 * Implements the share-listing side of the main form: triggering a share query from the keyboard,
 * saving output settings while keeping the output box in step, re-fetching a query to detect
 * changed share contents, and filling the file tree under a platform grant. Several async-void
 * handlers guard against overlap and late completion with flags such as guideCheckRunning and the
 * authHintVersion counter. After each await, the code checks IsDisposed or isClosing before
 * touching controls. Listing state lives in shared fields (lastQueryResult, shareIdentity,
 * pendingToken, currentSession, queryContext), and ClearState resets it when applying a listing
 * fails.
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

namespace App.Sharing
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Only Enter starts a query, and SuppressKeyPress keeps the key from reaching the text
        /// box. An exception escaping an async void method is rethrown on the UI synchronization
        /// context, so the empty catch drops query failures here.
        /// </summary>
        private async void OnShareLinkKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            try
            {
                await this.QueryShareAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The box text is captured before the await so that typing done while settings are written
        /// is kept. Settings.Output replaces the box only if the text is unchanged, and
        /// outputEdited is then cleared because box and settings agree again.
        /// </summary>
        private async Task InitializeSettingsAsync()
        {
            if (!this.Settings.NeedsInitialization) return;
            string originalText = this.OutputTextBox.Text;
            try
            {
                await this.Settings.SetOutputAsync(this.ServerTextBox.Text);
                if (this.IsDisposed) return;
                if (this.OutputTextBox.Text == originalText)
                {
                    this.OutputTextBox.Text = this.Settings.Output;
                    this.outputEdited = false;
                }
                this.InfoLabel.Text = "";
            }
            catch (Exception ex)
            {
                if (!this.IsDisposed) this.InfoLabel.Text = GetSaveErrorMessage(ex);
            }
        }

        /// <summary>
        /// With checkPath set and expectedPath differing ordinally from Settings.Output (for
        /// example "D:\out" against "D:\Out"), both output and server are written; otherwise only
        /// the server is reapplied to the current output. The error is shown and then rethrown so
        /// the caller also sees the failure.
        /// </summary>
        private async Task SaveSettingsAsync(string expectedPath, string serverUrl, bool checkPath)
        {
            try
            {
                if (checkPath && !string.Equals(expectedPath, this.Settings.Output, StringComparison.Ordinal))
                {
                    await this.Settings.SetOutputAndServerAsync(expectedPath, serverUrl);
                }
                else
                {
                    await this.Settings.ReapplyOutputAsync(serverUrl);
                }
                if (this.IsDisposed) return;
                // The box is refreshed only if it still shows expectedPath and the settings are
                // usable, so edits made during the save are not overwritten.
                if (this.OutputTextBox.Text == expectedPath && !this.Settings.IsCorrupt && !this.Settings.NeedsInitialization)
                {
                    this.OutputTextBox.Text = this.Settings.Output;
                    this.outputEdited = false;
                    this.InfoLabel.Text = "";
                }
            }
            catch (Exception ex)
            {
                if (!this.IsDisposed) this.InfoLabel.Text = GetSaveErrorMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// The previous query is discarded before a new one is built on its endpoint, with creation
        /// moved off the UI thread. If the results are unchanged, the new query simply becomes
        /// lastQueryResult.
        /// </summary>
        private async Task LoadFilesAsync(CancellationToken cancellationToken)
        {
            AnonymousQuery previous = this.lastQueryResult;
            previous.Discard();
            AnonymousQuery newResult = await Task.Run(() => AnonymousQuery.Create(this.DataFolder, previous.Endpoint, this.queriedShareText, this.queriedExtractCode, null));
            await newResult.FetchAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // If the grant changed, the new results are shown and the selection is reset. The
            // throw stops the caller, so nothing is downloaded against the old selection.
            // ShowQueryResults makes the new result lastQueryResult, so the next load compares
            // against it.
            if (!JsonNormalizer.SameQueryResult(previous.Result, newResult.Result))
            {
                this.ShowQueryResults(newResult, BuildQueryResult(newResult));
                this.ClearChecks();
                throw new IOException("分享内容已变化，已更新查询结果，请重新勾选要下载的文件。");
            }
            this.lastQueryResult = newResult;
        }

        /// <summary>
        /// Must run on the UI thread because it rebuilds FileTree. TryRunWithGrant is retried every
        /// 25 ms while it returns false, and any failure, cancellation included, clears listing
        /// state before rethrowing.
        /// </summary>
        private async Task ApplyShareListingAsync(AuthorizationStore.PlatformGrant gateKey, Dictionary<string, object> metadata, ShareInfo fileList, CancellationToken cancellationToken)
        {
            if (this.InvokeRequired)
            {
                throw new InvalidOperationException("UI thread required");
            }
            AuthorizationStore scheduler = this.CreateAuthorizationStore();
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A closing or disposed form is reported as cancellation so callers handle it
                    // like a user cancel.
                    if (this.IsDisposed || this.isClosing)
                    {
                        throw new OperationCanceledException();
                    }
                    bool gateResult;
                    if (scheduler.TryRunWithGrant<bool>(gateKey, () =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        this.FileTree.BeginUpdate();
                        try
                        {
                            // The tree is rebuilt from scratch. The same folders map serves both
                            // the directory pass and the file pass, so files can attach to nodes
                            // made for directory entries.
                            this.FileTree.Nodes.Clear();
                            var folders = new Dictionary<string, TreeNode>();
                            foreach (Dictionary<string, object> directory in fileList.Directories)
                            {
                                this.FindOrCreateNode(folders, JsonHelper.ReadString(directory, "path"));
                            }
                            foreach (Dictionary<string, object> file in fileList.Files)
                            {
                                string path = JsonHelper.ReadString(file, "path");
                                // The parent is the text before the last slash: "a/b/c.mp4" goes
                                // under "a/b", while "c.mp4" with no slash goes at the root.
                                int slash = path.LastIndexOf('/');
                                TreeNode parent = slash < 0 ? null : this.FindOrCreateNode(folders, path.Substring(0, slash));
                                bool isMedia = JsonHelper.ReadString(file, "kind") == "media";
                                // Media entries show name, formatted duration and a video tag;
                                // others show size in MB with two decimals, so a size of 2500000
                                // displays "2.50 MB".
                                var node = new TreeNode(string.Concat(JsonHelper.ReadString(file, "name"), " · ", isMedia
                                    ? string.Concat(MediaSource.FormatDuration(JsonHelper.ReadNumber(file, "duration_ms")), " · 视频")
                                    : string.Concat((JsonHelper.ReadNumber(file, "size") / 1e6).ToString("F2"), " MB")));
                                node.Tag = file;
                                // Only media files can start checked, and only when
                                // default_selected is present. The cast expects that value to be a
                                // boolean.
                                node.Checked = isMedia && file.ContainsKey("default_selected") && (bool)file["default_selected"];
                                if (parent == null)
                                {
                                    this.FileTree.Nodes.Add(node);
                                }
                                else
                                {
                                    parent.Nodes.Add(node);
                                }
                            }
                            this.FileTree.ExpandAll();
                            // These fields are set only after the tree is built, so they always
                            // describe the listing currently shown.
                            this.shareIdentity = fileList.ShareIdentity;
                            this.pendingToken = fileList.ShareReference;
                            this.currentSession = gateKey.Binding;
                            this.queryContext = metadata;
                            this.UpdateQueueButtonText();
                            // An empty file list leaves the queue button disabled.
                            this.QueueButton.Enabled = fileList.Files.Length > 0;
                            this.statusLabel.Text = string.Concat("读取完成，共 ", fileList.Files.Length, " 个文件。勾选文件或目录后加入队列。");
                            return true;
                        }
                        finally
                        {
                            // EndUpdate sits in finally so the tree resumes drawing even if
                            // building it throws.
                            this.FileTree.EndUpdate();
                        }
                    }, out gateResult))
                    {
                        if (this.downloadManager != null)
                        {
                            this.downloadManager.A(fileList.Files.Length);
                        }
                        return;
                    }
                    // The grant is retried for about 5 seconds, roughly 200 attempts at 25 ms
                    // each, before the user is told to query again later.
                    if (stopwatch.Elapsed >= TimeSpan.FromSeconds(5))
                    {
                        throw new IOException("平台授权正在更新，请稍后重新查询。");
                    }
                    // The delay observes the token, so cancellation ends the wait at once.
                    await Task.Delay(25, cancellationToken);
                }
            }
            catch
            {
                this.ClearState();
                throw;
            }
        }

        private async void OnFormShownAsync(Form form)
        {
            await this.orderStatusPanel.A(form);
        }

        private async void OnActivatedAsync(Form form)
        {
            await this.orderStatusPanel.A(form, this.Presenter);
        }

        private async void CheckForUpdatesManually()
        {
            await this.CheckForUpdatesAsync(true);
        }

        private async void CheckGuideAutoStart()
        {
            // Returns unless the form is visible, enabled, not minimized, on the first tab, idle,
            // and shows no visible owned form. It also returns once the check has already run.
            if (this.guideChecked || this.guideCheckRunning || this.downloadManager == null || !this.Visible || !this.Enabled
                || this.WindowState == FormWindowState.Minimized || this.IsDisposed || this.isClosing || this.isQuerying
                || this.Presenter.Active || AppUpdate.Forced || this.MainTabs.SelectedIndex != 0
                || this.OwnedForms.Any(IsFormVisible))
            {
                return;
            }
            // This guard is set before the await and cleared in finally, so overlapping timer
            // ticks return early. guideChecked is set whatever the result is.
            this.guideCheckRunning = true;
            try
            {
                // ShouldStartGuide runs on the thread pool. The await resumes on the UI thread, so
                // downloadManager is called from there.
                bool result = await Task.Run(new Func<bool>(this.ShouldStartGuide));
                this.guideChecked = true;
                if (result && !this.IsDisposed && !this.isClosing)
                {
                    this.downloadManager.A();
                }
            }
            finally
            {
                this.guideCheckRunning = false;
            }
        }

        private async void RefreshLicenseHint()
        {
            // Each call takes a new version number. If a later call starts before this one
            // finishes, the numbers differ and this stale result is dropped: call 1 gets 5, call 2
            // gets 6, and call 1 finishing last sees 6 and returns.
            int counterSnapshot = ++this.authHintVersion;
            bool hasAuthorization = await Task.Run(new Func<bool>(this.HasSavedAuthorization));
            if (this.IsDisposed || this.isClosing || counterSnapshot != this.authHintVersion) return;
            this.authHintLabel.Text = hasAuthorization ? "已保存通用授权，所有平台共用下载次数。" : HintText;
        }
    }
}
