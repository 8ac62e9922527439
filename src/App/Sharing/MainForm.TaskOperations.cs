/*
 * Handles the per-row actions of the task grid, the orderly shutdown of the main form, and MD5
 * checks for downloaded files. Cell clicks are routed to pause, resume, redownload, open or
 * delete. Each action that changes tasks runs its work on the thread pool through one of two
 * wrappers, which set a busy flag, disable the task tab, show the progress presenter and restore
 * everything afterwards. Closing is cancelled once while the pending work is awaited and downloads
 * are paused, then Close runs again with closeConfirmed set. FileIntegrity compares 32-hex-digit
 * digests and throws HashFormatException for digests that are missing or malformed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using App.Media;
using WangpanClient;

namespace App.Sharing
{
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// This handler runs twice on a completed close. The first pass cancels the close and does
        /// the asynchronous shutdown. The Close call at the end starts the second pass, which
        /// returns early because closeConfirmed is set. A user close is refused while the presenter
        /// is active, unless a forced update is under way.
        /// </summary>
        protected override async void OnFormClosing(FormClosingEventArgs e) {
            if(Presenter!=null&&Presenter.Active&&e.CloseReason==CloseReason.UserClosing&&!ForcedUpdater.Forced){e.Cancel=true;return;}
            if(closeConfirmed)return;
            // isClosing stops a second close request from starting another shutdown while the
            // first is still awaiting.
            e.Cancel=true;if(isClosing)return;
            isClosing=true;Enabled=false;RefreshTimer.Stop();
            // Any failure keeps the form open and restores the flag, the enabled state and the
            // refresh timer, so the user can retry.
            try {
                if(cancelSource!=null)cancelSource.Cancel();
                // Pending work is awaited before pausing, so no operation changes task state while
                // progress is being saved.
                await queryTask;await operationTask;await deleteTask;statusLabel.Text="正在暂停并保存下载进度…";await Task.Run(new Action(PauseAllTasks));
                // Polls every 100 ms off the UI thread for at most 15 seconds. If downloads are
                // still active after that, shutdown continues anyway.
                DateTime waitUntil=DateTime.UtcNow.AddSeconds(15);
                while(await Task.Run(new Func<bool>(IsDownloadActive))&&DateTime.UtcNow<waitUntil)await Task.Delay(100);
                await CleanupUserSession();
                closeConfirmed=true;Close();
            } catch(Exception) { isClosing=false;Enabled=true;RefreshTimer.Start();OnUpdateChanged();MessageNotifier.Show(this,"退出未完成","下载进度保存未完成，请检查磁盘空间和文件占用后重试。"); }
        }
        private async Task HandleCellActionAsync(int rowIndex, int column) {
            // Only column 5 (action) and column 6 (delete) respond. Nothing happens while any busy
            // flag is set or the grid is disabled.
            if(rowIndex<0||rowIndex>=downloadTasks.Length||column<5||column>6||isCheckingUpdate||isOperating||isQuerying||isClosing||!TaskGrid.Enabled)return;
            DownloadTask task=downloadTasks[rowIndex];string key=task.Key;string label=GetActionText(task,column);
            // An empty label means the row offers no action in that column.
            if(label.Length==0)return;
            if(column==6){if(CanDelete(rowIndex))RemoveTask(false,key);return;}
            // Column 5 is routed by its displayed label: Pause, Open file or Redownload. Any other
            // non-empty label resumes the task.
            if(label=="暂停")await Pause(key);
            else if(label=="打开文件")OpenTaskFile(key);
            else if(label=="重新下载")await Redownload(key);
            else await Resume(key);
        }
        /// <summary>
        /// work runs on the thread pool, so it must not touch controls. The string it returns
        /// becomes the status text.
        /// </summary>
        private async Task RunOperationCoreAsync(Func<string> work) {
            isOperating=true;UpdateDeleteState();RefreshTimer.Stop();
            Dictionary<Control,bool> disabledControls=new Dictionary<Control,bool>();
            // The dictionary keeps each control's Enabled value, which is written back in finally,
            // so controls that were already disabled stay disabled.
            DisableControls(MainTabs.TabPages[1],disabledControls);
            statusLabel.Text="正在处理任务，请稍候…";
            using(var progress=Presenter.Begin("正在处理任务，请稍候…",(Action)null)) {
                try {
                    try {
                        string result=await Task.Run(work);
                        // IsDisposed is checked after the await because the form can be disposed
                        // while the work is running.
                        if(!IsDisposed)ShowStatus(result,progress);
                    } catch (Exception x) {
                        ErrorLogger.Log(Path.Combine(DataFolder,"tasks.json"),"",x);
                        // The progress presenter is disposed before the message box is shown, so
                        // it does not stay over the error.
                        if(!IsDisposed){progress.Dispose();MessageNotifier.Show(this,"任务操作未完成",ErrorLogger.Describe(x,""));}
                    }
                } finally {
                    isOperating=false;
                    if(!IsDisposed){foreach(KeyValuePair<Control,bool> item in disabledControls)item.Key.Enabled=item.Value;RefreshTasks();if(!isClosing)RefreshTimer.Start();}
                }
            }
        }
        /// <summary>
        /// Follows the same lifecycle as RunOperationCoreAsync, but uses isCheckingUpdate as its
        /// busy flag and reports the record count that work returns. keepInUse only adds a note
        /// that records still in use remain.
        /// </summary>
        private async Task DeleteTasksCoreAsync(Func<int> work, bool keepInUse) {
            isCheckingUpdate=true;UpdateDeleteState();RefreshTimer.Stop();
            Dictionary<Control,bool> controlStates=new Dictionary<Control,bool>();
            DisableControls(MainTabs.TabPages[1],controlStates);
            statusLabel.Text="正在删除任务，请稍候…";
            using(var dialog=Presenter.Begin("正在删除任务，请稍候…",(Action)null)) {
                try {
                    try {
                        int count=await Task.Run(work);
                        if(!IsDisposed)ShowStatus("已移除 "+count+" 条记录，已下载文件保留。"+(keepInUse?"仍在使用的记录会暂时保留。":""),dialog);
                    } catch (Exception x) {
                        if(!IsDisposed){
                            // A message that mentions the authorization switch gets advice to quit
                            // the app completely. Every other failure gets advice about disk space
                            // and file locks.
                            statusLabel.Text=ErrorLogger.Describe(x,x.Message.Contains("授权切换")?"授权切换尚未完成，请完全退出软件后重试。":"未能完成删除，请检查磁盘空间和文件占用后重试。已下载文件保留。");
                            dialog.Dispose();
                            MessageNotifier.Show(this,"删除未完成",statusLabel.Text);
                        }
                    }
                } finally {
                    isCheckingUpdate=false;
                    if(!IsDisposed){foreach(KeyValuePair<Control,bool> item in controlStates)item.Key.Enabled=item.Value;RefreshTasks();if(!isClosing)RefreshTimer.Start();}
                }
            }
        }
        private async Task Resume(string key) {
            // The text box values are read here on the UI thread because the delegate runs on the
            // thread pool.
            string server=ServerTextBox.Text, token=AccessTokenTextBox.Text;
            if(key==null)return;
            await RunOperationCoreAsync(delegate {FeedbackHistory.RecordStageEvent("resume","unknown",key,"requested");ResumeTask(key,server,token);return "已加入队列继续下载";});
        }
        private async Task Pause(string key) {
            if(key==null)return;
            await RunOperationCoreAsync(delegate {FeedbackHistory.RecordStageEvent("pause","unknown",key,"requested");TaskRepository.Pause(key);return "正在暂停并保存下载进度";});
        }
        private async Task Redownload(string key) {
            if(key==null)return;
            // Cancel is the default button, so pressing Enter does not restart the download.
            if(MessageBox.Show(this,"将从头重新下载此文件。此前的下载内容会保留到新文件下载完成。是否继续？","确认重新下载",MessageBoxButtons.OKCancel,MessageBoxIcon.None,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
            string server=ServerTextBox.Text, token=AccessTokenTextBox.Text;
            // Restart comes before ResumeTask, so the queued task starts from the beginning.
            await RunOperationCoreAsync(delegate {TaskRepository.Restart(key);ResumeTask(key,server,token);return "已加入队列继续下载";});
        }
    }

    /// <summary>
    /// Marks a missing or malformed digest apart from other IOException failures, such as a content
    /// mismatch.
    /// </summary>
    internal sealed class HashFormatException : IOException {
        public HashFormatException() {
        }
    }

    internal static class FileIntegrity {
        internal static bool IsValidHash(string value) {
            // Requires exactly 32 hex digits, the hex length of an MD5 digest. \A and \z reject a
            // trailing newline, which $ would allow.
            return !string.IsNullOrEmpty(value)&&System.Text.RegularExpressions.Regex.IsMatch(value,"\\A[a-fA-F0-9]{32}\\z");
        }
        /// <summary>
        /// Both digests empty passes unless requireIdentity is set. A valid local digest needs a
        /// valid expected digest that matches ignoring case: "ab…" against "AB…" passes, while a
        /// different value throws IOException.
        /// </summary>
        internal static void ValidateSource(string localDigest,string expectedDigest,bool requireIdentity) {
            if(!string.IsNullOrEmpty(localDigest)&&!IsValidHash(localDigest))throw new HashFormatException();
            if(!string.IsNullOrEmpty(expectedDigest)&&!IsValidHash(expectedDigest))throw new IOException("原文件信息格式无效");
            if(IsValidHash(localDigest)&&!IsValidHash(expectedDigest))throw new HashFormatException();
            if(IsValidHash(localDigest)&&!localDigest.Equals(expectedDigest,StringComparison.OrdinalIgnoreCase))throw new IOException("文件内容版本变化");
            if(requireIdentity){if(!IsValidHash(localDigest)||!IsValidHash(expectedDigest))throw new HashFormatException();}
        }
        internal static void VerifyFileHash(string path,string expectedDigest) {
            // With no expected digest, the file is accepted without hashing.
            if(string.IsNullOrEmpty(expectedDigest))return;
            if(!IsValidHash(expectedDigest))throw new IOException("原文件信息格式无效");
            using(var md5=MD5.Create()){
                using(var input=File.OpenRead(path)){
                    // BitConverter gives uppercase pairs separated by dashes, such as "AB-CD-…".
                    // Removing the dashes gives the 32-digit form, which is compared ignoring
                    // case.
                    string actual=BitConverter.ToString(md5.ComputeHash(input)).Replace("-","");
                    if(!actual.Equals(expectedDigest,StringComparison.OrdinalIgnoreCase))throw new IOException("文件检查失败");
                }
            }
        }
    }
}
