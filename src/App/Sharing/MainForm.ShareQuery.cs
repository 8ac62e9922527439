/*
 * Handles the form's events for picking a save folder, querying a share link and controlling the
 * download queue, and runs the share query itself. Read and enqueue handlers store their running
 * task in queryTask. Queue commands go through RunQueueOperation or the Pause, Resume and
 * Redownload helpers, using the selected task key. QueryShareAsync builds an AnonymousQuery off
 * the UI thread and fetches it, rebuilding and refetching once for three specific service reasons,
 * then shows the results. The isQuerying flag and cancelSource are set during a query and reset in
 * its finally block.
 */
using System;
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
        private async void OnBrowseSavePathAsync(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // The dialog opens at the current output path.
                dialog.SelectedPath = OutputTextBox.Text;
                dialog.Description = "选择下载保存目录";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                OutputTextBox.Text = dialog.SelectedPath;
                // If saving the folder fails, the error is ignored and the text box keeps the new
                // path.
                try
                {
                    await SaveDownloadFolderAsync();
                }
                catch
                {
                }
            }
        }

        private async void OnCellClickAsync(object sender, DataGridViewCellEventArgs e)
        {
            await HandleCellActionAsync(e.RowIndex, e.ColumnIndex);
        }

        private async void OnReadClick(object sender, EventArgs e)
        {
            // Both this handler and the enqueue handler overwrite queryTask with their latest
            // operation.
            queryTask = QueryShareAsync();
            await queryTask;
        }

        private async void OnEnqueueClick(object sender, EventArgs e)
        {
            queryTask = EnqueueSelectedAsync();
            await queryTask;
        }

        private async void OnPauseSelectedClick(object sender, EventArgs e)
        {
            await Pause(GetSelectedTaskKey());
        }

        private async void OnResumeSelectedClick(object sender, EventArgs e)
        {
            await Resume(GetSelectedTaskKey());
        }

        private async void OnPauseAllClick(object sender, EventArgs e)
        {
            await RunQueueOperation(PauseAllAndReport);
        }

        private async void OnResumeAllClick(object sender, EventArgs e)
        {
            // These values are read when the button is clicked, before the delegate is handed to
            // RunQueueOperation.
            string server = ServerTextBox.Text;
            string token = AccessTokenTextBox.Text;
            await RunQueueOperation(delegate
            {
                DownloadTask[] tasks = TaskRepository.GetAllTasks();
                // A FallbackUrlResolver is built only if some resumable task has neither a
                // V2Instance nor a PendingPublishSha256; otherwise null is passed.
                bool needsService = tasks.Any((DownloadTask task) => DownloadQueue.IsResumable(task) && string.IsNullOrEmpty(task.V2Instance) && string.IsNullOrEmpty(task.PendingPublishSha256));
                int resumed = TaskRepository.ResumeAll(needsService ? new FallbackUrlResolver(server, token) : null, ResolveMediaAsync, ResolveResumeAsync);
                // A count of zero gives a message saying there is nothing to resume and that tasks
                // still pausing can be resumed later.
                if (resumed != 0)
                {
                    return "已继续 " + resumed + " 个任务。";
                }
                return "暂无可继续任务；正在暂停的任务请稍后继续。";
            });
        }

        private async void OnRedownloadClick(object sender, EventArgs e)
        {
            await Redownload(GetSelectedTaskKey());
        }

        private async Task QueryShareAsync()
        {
            // This guard returns without doing anything while a query, update check or other
            // operation is running, or while the form is closing.
            if (isQuerying || isCheckingUpdate || isOperating || isClosing)
            {
                return;
            }
            using (BusyToken busy = Presenter.Show("正在查询，请稍候…", CancelQuery))
            {
                try
                {
                    try
                    {
                        string shareText = ShareLinkTextBox.Text;
                        string extractCode = CodeTextBox.Text;
                        // A new source is created for each query; the finally block disposes it
                        // and sets it to null.
                        cancelSource = new CancellationTokenSource();
                        isQuerying = true;
                        // Both buttons are disabled here, but the finally block re-enables only
                        // ReadFileButton.
                        ReadFileButton.Enabled = (QueueButton.Enabled = false);
                        ClearState();
                        AnonymousQuery query = await System.Threading.Tasks.Task.Run(() => AnonymousQuery.Create(DataFolder, "https://api.sharing-service.example", shareText, extractCode, null));
                        bool queryExpired = false;
                        try
                        {
                            await query.FetchAsync(cancelSource.Token);
                        }
                        catch (ServiceException ex)
                        {
                            // Only these three reasons lead to a retry; any other ServiceException
                            // is rethrown to the general catch below.
                            if (ex.Reason != "query_expired" && ex.Reason != "query_not_found" && ex.Reason != "query_credential_required")
                            {
                                throw;
                            }
                            queryExpired = true;
                        }
                        if (queryExpired)
                        {
                            // The retry runs once, and a second failure goes to the outer catch
                            // blocks.
                            query = await System.Threading.Tasks.Task.Run(() => AnonymousQuery.Create(DataFolder, "https://api.sharing-service.example", shareText, extractCode, null));
                            await query.FetchAsync(cancelSource.Token);
                        }
                        // A cancellation that arrives after the fetch ends in the cancelled branch
                        // instead of building results.
                        cancelSource.Token.ThrowIfCancellationRequested();
                        ShareInfo info = await System.Threading.Tasks.Task.Run(() => BuildQueryResult(query));
                        // The link and code are remembered only after a query succeeds.
                        queriedShareText = shareText;
                        queriedExtractCode = extractCode;
                        ShowQueryResults(query, info);
                        ShowStatus(statusLabel.Text, busy);
                    }
                    catch (System.OperationCanceledException)
                    {
                        ClearState();
                        ShowStatus("查询已取消，可重新查询。", busy);
                    }
                    catch (Exception error)
                    {
                        ClearState();
                        ErrorLog.Write(Path.Combine(DataFolder, "tasks.json"), "", error);
                        // A ServiceException shows its own message; any other error is described
                        // by ErrorLog.
                        statusLabel.Text = ((error is ServiceException) ? error.Message : ErrorLog.Describe(error, ""));
                        // The busy indicator is closed before the modal dialog opens; the using
                        // block disposes it again on exit.
                        busy.Dispose();
                        Dialogs.Show(this, "分享查询失败", statusLabel.Text);
                    }
                }
                finally
                {
                    isQuerying = false;
                    ReadFileButton.Enabled = true;
                    if (cancelSource != null)
                    {
                        cancelSource.Dispose();
                        cancelSource = null;
                    }
                }
            }
        }
    }
}
