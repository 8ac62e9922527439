/*
 * Event handlers and helpers for the main sharing window. Layout handlers recentre the directory
 * input, and NavigateByState picks a tab from the download guide's current step. The virtual task
 * grid pulls cell values on demand and paints disabled buttons itself, while a refresh timer
 * rebuilds the task list when downloads run or the repository revision changes. Update checks run
 * one at a time behind isCheckingUpdate. When an update is forced, PauseAllForUpdate shows a
 * prompt, disables other open forms after saving their Enabled state, and pauses downloads until
 * none are active; when it is no longer forced, it restores those states.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App.Media;

namespace App.Sharing
{
sealed partial class MainForm : Form
{
void OnLayoutChanged(object sender, LayoutEventArgs e)
{
 CenterDirectoryInput();
}

void OnResized(object sender, EventArgs e)
{
 CenterDirectoryInput();
}

void OnFooterPaint(object sender, PaintEventArgs e)
{
 // In high-contrast mode the system ControlDark colour replaces the styled separator colour; the
 // line runs along the top edge at y=0 across the layout's full client width.
 using(var pen = new Pen(SystemInformation.HighContrast ? SystemColors.ControlDark : ControlStyler.SeparatorColor))
  e.Graphics.DrawLine(pen, 0, 0, directoryLayout.ClientSize.Width, 0);
}

void OnMyPageSizeChanged(object sender, EventArgs e)
{
 ResizeTabPadding();
}

void OnFormFontChanged(object sender, EventArgs e)
{
 // This can run while myPageLayout is still null, and ApplyButtonLayout is skipped then.
 if(myPageLayout != null)
  ApplyButtonLayout();
}

void NavigateByState()
{
 // Navigation is ignored while a query, update check, operation, close or presenter is in
 // progress.
 if(isQuerying || isCheckingUpdate || isOperating || isClosing || Presenter.Active)
  return;
 // At SelectFolder, the first press moves to tab 2, and a press while already on tab 2 opens the
 // folder dialog.
 if(downloadManager.Current == GuideProgress.GuideStep.SelectFolder)
 {
  if(MainTabs.SelectedIndex == 2)
   OpenDirectoryDialog();
  else
   MainTabs.SelectedIndex = 2;
 }
 else
 {
  if(downloadManager.Current == GuideProgress.GuideStep.Complete)
  {
   // Complete ends the guide: it is marked done and hidden before returning to tab 0 with the link
   // box focused.
   downloadManager.MarkCompleted();
   downloadManager.Hide();
   MainTabs.SelectedIndex = 0;
   ShareLinkTextBox.Focus();
  }
  else 
  {
   if(downloadManager.Current == GuideProgress.GuideStep.Standard || downloadManager.Current == GuideProgress.GuideStep.PasteLink)
   {
    MainTabs.SelectedIndex = 0;
    ShareLinkTextBox.Focus();
   }
   else if(downloadManager.Current == GuideProgress.GuideStep.ViewTasks)
   {
    // ViewTasks shows tab 1 and advances the guide; any step not matched above does nothing.
    MainTabs.SelectedIndex = 1;
    downloadManager.Advance();
   }
  }
 }
}

bool CanNavigate()
{
 // Unlike NavigateByState, this also blocks on a forced update but ignores update checks and
 // isOperating.
 return !isQuerying && !isClosing && !Presenter.Active && !AppUpdate.Forced;
}

int GetSelectedTabIndex()
{
 return MainTabs.SelectedIndex;
}

Control GetSelectedTab()
{
 return MainTabs.SelectedTab;
}

void OnShownCheckGuide(object sender, EventArgs e)
{
 CheckGuideAutoStart();
}

void OnActivatedCheckGuide(object sender, EventArgs e)
{
 CheckGuideAutoStart();
}

void OnRefreshTickCheckGuide(object sender, EventArgs e)
{
 CheckGuideAutoStart();
}

static bool IsFormVisible(Form form)
{
 return form.Visible;
}

bool ShouldStartGuide()
{
 return downloadManager.Evaluate(HasAuthorizationHistory);
}

bool HasSavedAuthorization()
{
 try
 {
  // Any file in the download folder counts; InvalidOperationException and IOException mean no
  // saved authorization, and other exceptions propagate.
  return GetDownloadFolder().ListFiles().Length > 0;
 }
 catch(InvalidOperationException) {}
 catch(IOException) {}
 return false;
}

void OnFormClosedHistory(object sender, FormClosedEventArgs e)
{
 FeedbackHistory.Shutdown(DataFolder);
 statusLabel.Dispose();
}

void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
{
 // Rows outside the current downloadTasks array get no value.
 if(e.RowIndex >= 0 && e.RowIndex < downloadTasks.Length)
  e.Value = GetCellValue(downloadTasks[e.RowIndex], e.ColumnIndex);
}

bool IsCellEnabled(int row, int column)
{
 // Column 6 is the button column gated by CanDelete; every other column is enabled.
 return column != 6 || CanDelete(row);
}

void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
{
 if(e.RowIndex >= 0 && e.ColumnIndex == 6 && !CanDelete(e.RowIndex))
 {
  // The background goes first, then a disabled push button inset by the cell padding; Math.Max
  // keeps each side at least 1, so a 10px-wide cell with 12px horizontal padding still gets a 1px
  // button.
  e.PaintBackground(e.ClipBounds, true);
  var bounds = e.CellBounds;
  var padding = e.CellStyle.Padding;
  bounds = new Rectangle(bounds.X + padding.Left, bounds.Y + padding.Top,
   Math.Max(1, bounds.Width - padding.Horizontal), Math.Max(1, bounds.Height - padding.Vertical));
  ButtonRenderer.DrawButton(e.Graphics, bounds, Convert.ToString(e.Value), TaskGrid.Font, false,
   System.Windows.Forms.VisualStyles.PushButtonState.Disabled);
  // Handled suppresses the grid's default painting of an active-looking button.
  e.Handled = true;
 }
 else if(e.RowIndex >= 0 && e.ColumnIndex == 5 && String.IsNullOrEmpty(Convert.ToString(e.Value)))
 {
  // An empty column 5 value shows only the background, so the default content is not drawn.
  e.PaintBackground(e.ClipBounds, true);
  e.Handled = true;
 }
}

void OnDeleteSelectedClick(object sender, EventArgs e)
{
 RemoveTask(false, null);
}

void OnClearCompletedClick(object sender, EventArgs e)
{
 RemoveTask(true, null);
}

void OnOpenFileClick(object sender, EventArgs e)
{
 OpenTaskFile(GetSelectedTaskKey());
}

void OnSelectionChanged(object sender, EventArgs e)
{
 UpdateButtons(downloadTasks, tasksLocked);
}

void OnRefreshTick(object sender, EventArgs e)
{
 bool running;
 // If the running state can't be read, the tick is skipped entirely.
 if(!TaskRepository.TryGetRunning(out running))
  return;
 // A full refresh happens while tasks run or when the displayed revision is stale; otherwise only
 // the button states are updated.
 if(running || displayedRevision != TaskRepository.DisplayRevision)
 {
  RefreshTasks();
  return;
 }
 UpdateButtons(downloadTasks, tasksLocked);
}

string PauseAllAndReport()
{
 TaskRepository.PauseAll();
 return "正在暂停全部任务并保存下载进度";
}

void CancelQuery()
{
 if(cancelSource != null)
  cancelSource.Cancel();
}

static bool IsCheckedWithTag(TreeNode node)
{
 return node.Checked && node.Tag != null;
}

static bool IsCheckedNodeWithData(TreeNode node)
{
 return node.Checked && node.Tag != null;
}

static Dictionary<string, object> GetNodeData(TreeNode node)
{
 return (Dictionary<string, object>)node.Tag;
}

static bool IsUniversal(AuthorizationStore.PlatformGrant grant)
{
 return grant.ProviderId == "universal";
}

static bool IsUniversalEntry(AuthorizationStore.PlatformGrant grant)
{
 return grant.ProviderId == "universal";
}

static string GetItemId(Dictionary<string, object> item)
{
 return JsonHelper.ReadString(item, "id");
}

static bool IsPendingOrRunning(WangpanClient.DownloadTask task)
{
 return task.State == "排队" || task.State == "下载中";
}

void PauseAllTasks()
{
 TaskRepository.PauseAll();
}

bool IsDownloadActive()
{
 return TaskRepository.Active;
}

internal sealed class ShareInfo 
{
 internal string ShareIdentity;//share_identity

 internal string ShareReference;//share_ref

 internal Dictionary<string, object>[] Files;
 internal static ShareInfo Parse(string platform, Dictionary<string, object> result)
 {
  var hasCatalog = result.ContainsKey("catalog");
  // Only bilibili results may carry a catalog, and a mismatch either way is rejected, e.g.
  // bilibili without a catalog or another platform with one.
  if((platform == "bilibili") != hasCatalog)
   throw new IOException("查询结果平台不一致");
  var identity = JsonHelper.ReadString(result, "share_identity");
  var reference = JsonHelper.ReadString(result, "share_ref");
  // && binds before ||, so the 64-hex identity check applies only without a catalog, while an
  // empty reference fails in both cases.
  if(!hasCatalog && !Regex.IsMatch(identity, "\\A[0-9a-f]{64}\\z") || String.IsNullOrEmpty(reference))
   throw new IOException("查询结果不完整");
  var info = new ShareInfo();
  info.ShareIdentity = identity;
  info.ShareReference = reference;
  // Catalog results are converted by MediaSource; other results use the files list as is.
  info.Files = hasCatalog ? MediaSource.BuildCatalogEntries(JsonHelper.GetObject(result, "catalog")) : JsonHelper.GetObjectList(result, "files").ToArray();
  info.Directories = result.ContainsKey("directories") ? 
   JsonHelper.GetObjectList(result, "directories").ToArray() : 
   new Dictionary<string, object>[0];//避免后面调用判null
  return info;
 }
 internal Dictionary<string, object>[] Directories;
}

async void CheckUpdateInBackground()
{
 await CheckForUpdatesAsync(false);
}

async void RecheckUpdate()
{
 OnUpdateChanged();
 await CheckForUpdatesAsync(false);
}

async void CheckUpdateIfIdle()
{
 if(isCheckingUpdate)
  return;
 await CheckForUpdatesAsync(false);
}

async Task CheckForUpdatesAsync(bool isManual)
{
 // A call made while a check runs or the form is closing returns at once; the finally resets the
 // flag even if CheckAsync throws.
 if(isCheckingUpdate || isClosing)
  return;
 isCheckingUpdate = true;
 try
 {
  await AppUpdate.CheckAsync(true, CancellationToken.None);
  // The form may have closed during the await, so nothing is shown after that.
  if(isClosing || IsDisposed)
   return;
  if(AppUpdate.Forced)
  {
   OnUpdateChanged();
   return;
  }
  // An empty Error means the check succeeded; errors are reported only for manual checks.
  if(AppUpdate.Error != "")
  {
   if(isManual)
    Dialogs.Show(this, "检查更新未完成", AppUpdate.Error);
   return;
  }
  // An already open reminder is not shown a second time.
  if(updateReminderForm != null && !updateReminderForm.IsDisposed)
   return;
  if(AppUpdate.IsUpgradeAvailable(isManual))
  {
   updateReminderForm = new UpgradeDialog(false);
   updateReminderForm.Show(this);
  }
  else if(isManual)
   Dialogs.Show(this, "当前版本无需升级。");
 }
 finally
 {
  isCheckingUpdate = false;
 }
}

async void PauseAllForUpdate()
{
 // With no forced update, the prompt is closed (AllowClose permits it), each saved Enabled state
 // is restored and the saved states are cleared.
 if(!AppUpdate.Forced)
 {
  if(upgradePromptForm != null)
  {
   upgradePromptForm.AllowClose = true;
   upgradePromptForm.Close();
   upgradePromptForm = null;
  }
  foreach(var pair in FormStates)
  {
   if(!pair.Key.IsDisposed)
    pair.Key.Enabled = pair.Value;
  }
  FormStates.Clear();
  return;
 }
 if(updateReminderForm != null && !updateReminderForm.IsDisposed)
  updateReminderForm.Close();
 if(upgradePromptForm == null || upgradePromptForm.IsDisposed)
 {
  upgradePromptForm = new UpgradeDialog(true);
  upgradePromptForm.ExitRequested += ExitForUpdate;
  upgradePromptForm.Show(this);
 }
 // Only the first saved Enabled value per form is kept, so repeated calls don't overwrite the
 // original state with false.
 foreach(Form form in Application.OpenForms)
 {
  if(form != upgradePromptForm)
  {
   if(!FormStates.ContainsKey(form))
    FormStates[form] = form.Enabled;
   form.Enabled = false;
  }
 }
 // The prompt and form disabling repeat on each call, but only one pause sequence runs at a time.
 if(pausingForUpdate)
  return;
 pausingForUpdate = true;
 try
 {
  try
  {
   if(cancelSource != null)
    cancelSource.Cancel();
   await Task.Run(() => PauseAllTasks());
   // This polls every 100 ms off the UI thread until the repository reports no active downloads.
   while(await Task.Run(() => IsDownloadActive()))
    await Task.Delay(100);
   if(AppUpdate.Forced && upgradePromptForm != null)
    upgradePromptForm.UpdateDetails(true, AppUpdate.Error != "" ? "暂时无法获取最新升级信息，网络恢复后将自动重新检查。" : null);
  }
  catch(Exception ex)
  {
   // A failure is recorded and the prompt is updated with false and an empty detail.
   FeedbackHistory.RecordError(ex, "update_pause", null);
   if(upgradePromptForm != null)
    upgradePromptForm.UpdateDetails(false, "");
  }
 }
 finally
 {
  pausingForUpdate = false;
 }
}

async void SaveOutputIfEdited()
{
 // State is saved only after an edit, and any save failure is swallowed.
 if(!outputEdited)
  return;
 try
 {
  await SaveStateAsync();
 }
 catch {}
}
}
}
