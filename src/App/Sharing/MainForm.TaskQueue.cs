/*
 * Adds the checked files of the current query to the download queue, and deletes single task
 * records or clears finished ones. EnqueueSelectedAsync checks the selection and requires one
 * universal grant whose server matches the last query. It then checks the output folder against
 * the size of the non-media files, binds the query on the server and queues the files under that
 * grant. The isQuerying, isCheckingUpdate, isOperating and isClosing flags act as a shared busy
 * guard, and neither method starts while any of them is set. EnqueueSelectedAsync also sets
 * isQuerying itself and disables both buttons until it finishes.
 */
using System;
using System.Collections.Generic;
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
        private async Task EnqueueSelectedAsync()
        {
            // A click while busy is ignored without a message, before any progress indicator is
            // created.
            if (isQuerying || isCheckingUpdate || isOperating || isClosing)
            {
                return;
            }

            // The progress indicator is created before the try, so the catch and finally blocks
            // dispose it on every path, including the early return when no query has run.
            var progress = Presenter.Begin("正在准备下载，请稍候…", null);
            try
            {
                if (queryContext == null || lastQueryResult == null) return;
                var files = EnumerateNodes(FileTree.Nodes)
                    .Where(IsCheckedNodeWithData)
                    .Select(GetNodeData)
                    .ToArray();
                // Selection problems are thrown as IOException, so the catch block reports them
                // like any other failure.
                if (files.Length == 0) throw new IOException("请勾选要下载的文件");
                if (files.Length > 20000) throw new IOException("一次最多加入 20000 个文件路径");
                var warning = DownloadLimits.BuildOversizedWarning(files);
                if (warning != null) throw new IOException(warning);
                var store = h();
                var grants = await Task.Run(() => store.GetGrants());
                // With no universal grant, the license prompt is shown instead, and the directory
                // dialog opens only if the prompt returns true.
                if (!grants.Any(IsUniversal))
                {
                    progress.Dispose();
                    if (downloadManager != null) downloadManager.c();
                    if (CommerceAuthorization.ShowLicensePrompt(this, "下载前授权", "请先获取授权，或在授权管理中输入已有授权码。")) OpenDirectoryDialog();
                    return;
                }
                // Single throws unless exactly one grant matches IsUniversalEntry, and that
                // exception is reported by the catch block.
                var grant = grants.Single(IsUniversalEntry);
                var binding = grant.Binding;
                ServerOriginGuard.EnsureOfficialServer(binding.wz);
                // The grant's server must be the one the last query came from, otherwise the user
                // has to query again.
                if (binding.wz != lastQueryResult.EX)
                {
                    throw new IOException("查询与授权服务不一致，请重新查询。");
                }
                // The cancellation source is created here, so the reload and bind calls below
                // share one token.
                cancelSource = new CancellationTokenSource(); isQuerying = true;
                QueueButton.Enabled = ReadFileButton.Enabled = false;
                var totalSize = 0L;
                // Only non-media sizes are summed, and checked makes an overflow throw instead of
                // wrapping. For example, files of 100 and 250 bytes plus one media entry give 350.
                foreach (var file in files) if (JsonHelper.GetString(file, "kind") != "media") totalSize = checked(totalSize + JsonHelper.GetLong(file, "size"));
                await SaveSettings();
                var savePath = Settings.Output;
                if (string.IsNullOrWhiteSpace(savePath)) throw new IOException("请先到我的页面选择有效的下载目录后重试。");
                savePath = DownloadConfig.NormalizeFolder(savePath);
                // The folder is created and verified on a worker thread, so the form stays
                // responsive during disk access.
                await Task.Run(() => { Directory.CreateDirectory(savePath); SaveDirectoryValidator.VerifySaveDirectory(savePath, totalSize); });
                statusLabel.Text = "正在检查通用授权和本次下载所需次数…";
                // An already expired result is reloaded before the bind is attempted.
                if (lastQueryResult.Expired) await LoadFilesAsync(cancelSource.Token);
                Dictionary<string, object> response = null;
                using (var query = await aO.A(binding.wz, binding.XA, cancelSource.Token))
                {
                    var queryExpired = false;
                    try { response = await lastQueryResult.A(query, cancelSource.Token); }
                    catch (ServiceException ex) when (ex.Reason == "query_expired" || ex.Reason == "share_ref_expired" || ex.Reason == "query_not_found" || ex.Reason == "query_credential_required") { queryExpired = true; }
                    if (queryExpired) { await LoadFilesAsync(cancelSource.Token); response = await lastQueryResult.A(query, cancelSource.Token); }
                    if (response == null) throw new IOException("下载绑定未完成，请稍后重试。");
                    pendingToken = JsonHelper.A(response, "share_ref");
                    await at.A(query, pendingToken, files.Select(GetItemId), cancelSource.Token);
                }
                var context = JsonHelper.GetObject(response, "query_context");
                // The bound context must name the same provider as the last query.
                if (JsonHelper.GetString(context, "provider_id") != lastQueryResult.Provider) throw new IOException("下载来源平台不一致");
                var queued = await Task.Run(() => store.RunWithGrant(grant, () =>
                {
                    // A selection made only of media gets video tasks with a resolver each. Any
                    // mixed selection goes through QueueFiles, and queued is then true only if the
                    // task snapshot grew.
                    if (files.All(file => JsonHelper.GetString(file, "kind") == "media"))
                    {
                        var taskIds = TaskRepository.AddVideoTasks(files, context, binding.wz, binding.XA.eI, savePath);
                        foreach (var taskId in taskIds) TaskRepository.RegisterMediaResolver(taskId, ResolveMediaAsync);
                        return taskIds.Length > 0;
                    }
                    var before = TaskRepository.GetTasksSnapshot().Length;
                    TaskRepository.QueueFiles(files, context, binding, shareIdentity, savePath, 16, StartBaiduTask);
                    return TaskRepository.GetTasksSnapshot().Length > before;
                }));
                currentSession = binding; ClearChecks(); await SaveSettings(); ShowStatus("已加入下载队列。", progress); RefreshTasks();
                if (downloadManager != null) downloadManager.A(queued);
            }
            catch (Exception error)
            {
                ErrorLogger.ScheduleReport(Path.Combine(DataFolder, "tasks.json"), "", error);
                // ServiceException text is shown as is, and other errors go through
                // FindErrorMessage.
                statusLabel.Text = error is ServiceException ? error.Message : ErrorLogger.FindErrorMessage(error, "");
                progress.Dispose();
                if (CommerceAuthorization.IsAuthorizationError(error))
                {
                    // BeginInvoke posts the dialog to the message loop, so it opens after the
                    // finally block has restored the buttons.
                    if (CommerceAuthorization.ShowLicensePrompt(this, "无法加入下载", statusLabel.Text)) BeginInvoke((Action)OpenDirectoryDialog);
                }
                else
                {
                    MessageNotifier.ShowMessageBox(this, "无法加入下载", statusLabel.Text);
                }
            }
            finally
            {
                isQuerying = false;
                ReadFileButton.Enabled = true;
                // Queueing stays possible only while a query context exists.
                QueueButton.Enabled = queryContext != null;
                if (cancelSource != null) { cancelSource.Dispose(); cancelSource = null; }
                if (progress != null) progress.Dispose();
            }
        }

        private async void RemoveTask(bool clearOnly, string taskId)
        {
            if (isCheckingUpdate || isOperating || isQuerying || isClosing)
            {
                ShowStatus("正在处理任务，请稍候。", null);
                return;
            }
            // A null taskId falls back to the selected task. Clearing needs no id, so a null id is
            // passed on as it is.
            var id = taskId ?? GetSelectedTaskKey();
            if (!clearOnly && id == null) return;
            // A pending task must be paused first, so deleting it cannot race with a running
            // download.
            if (!clearOnly && PendingIds.Contains(id))
            {
                ShowStatus("请先暂停此任务，等待停止后再删除。", null);
                return;
            }
            var message = clearOnly
                ? "清除已完成记录？已经保存的文件会保留，仍有关联操作的记录暂时保留。"
                : "删除这条下载记录？未完成的下载进度会一并删除，之后无法继续该任务；已经保存的文件会保留。";
            if (MessageBox.Show(this, message, "删除任务", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // Both deletion and clearing run through RunTaskOperation, with clearOnly passed on to
            // it.
            await RunTaskOperation(() => TaskRepository.RemoveTasks(id, clearOnly), clearOnly);
        }
    }
}
