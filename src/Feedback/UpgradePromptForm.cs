/*
 * Shows an upgrade prompt in one of two modes. Optional mode closes on dismiss. Forced mode raises
 * ExitRequested from the dismiss button instead, and refuses to close unless AllowClose is set or
 * the owner is closing. In forced mode both buttons stay disabled until UpdateDetails is called
 * with ready set to true. The text comes from UpdateManager.Policy, and when that is null the
 * labels are left unchanged.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Licensing;

namespace Feedback
{
    internal sealed class UpgradePromptForm : Form
    {
        /// <summary>
        /// A caller must set AllowClose to true before it can close a forced prompt.
        /// </summary>
        private readonly Label messageLabel; private readonly TextBox notesBox; private readonly Button upgradeButton; private readonly Button dismissButton;private readonly bool forced;internal bool AllowClose=false;
        internal event Action ExitRequested;
        internal UpgradePromptForm(bool forced)
        {
            this.forced=forced;
            Text = forced ? "请升级后继续使用" : "发现新版本"; Font = new Font("Microsoft YaHei UI", 9f); StartPosition = FormStartPosition.CenterParent; Size = new Size(560, 460); MinimumSize = new Size(440, 360); MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            TableLayoutPanel layout = new System.Windows.Forms.TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 4 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));this.messageLabel = new Label { AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(700, 0) }; layout.Controls.Add(this.messageLabel); this.notesBox = new TextBox { Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill }; layout.Controls.Add(this.notesBox);
            System.Windows.Forms.Label hintLabel = new Label { AutoSize = true, Dock = DockStyle.Fill, Text = "下载完成后，请先退出盘速速，再运行安装包覆盖安装。", Padding = new Padding(0, 12, 0, 8) }; layout.Controls.Add(hintLabel); FlowLayoutPanel buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true }; this.upgradeButton = new Button { Text = "立即升级" }; this.dismissButton = new Button { Text = forced ? "退出" : "稍后再说" }; this.upgradeButton.AutoSize = this.dismissButton.AutoSize = true; buttons.Controls.Add(this.upgradeButton); buttons.Controls.Add(this.dismissButton); layout.Controls.Add(buttons);
            // The initial call passes ready as !forced. An optional prompt is therefore ready at
            // once, while a forced one starts with its buttons disabled and shows the pausing
            // message.
            ButtonTheme.ApplyTheme(this); ButtonTheme.StylePrimaryButton(this.upgradeButton); this.upgradeButton.Click += this.HandleUpgradeClick; this.dismissButton.Click += this.HandleDismissClick; Shown += this.HandleShown; FormClosing+=this.HandleFormClosing; this.UpdateDetails(!forced,null);
        }
        internal void UpdateDetails(bool ready,string note)
        {
            // A non-empty note is added on its own line. The buttons are enabled when the prompt
            // is not forced or when ready is true: forced with ready false disables both.
            UpgradeInfo policy=UpdateManager.Policy; if(policy==null)return;this.messageLabel.Text="当前版本："+UpdateManager.Installed+"，最新版本："+policy.LatestVersion+"。\r\n"+(forced?(ready?"当前版本已停止支持，请升级后继续使用。下载任务已暂停，已下载内容已保留。":"正在暂停下载并保存进度，请稍候…"):"建议升级后使用，也可以稍后处理。")+(string.IsNullOrEmpty(note)?"":"\r\n"+note); this.notesBox.Text = "本次更新\r\n" + policy.ReleaseNotes; this.upgradeButton.Enabled=this.dismissButton.Enabled=!forced|ready;
        }
        /// <summary>
        /// If the installer cannot be opened, a message box asks the user to click again.
        /// </summary>
        private void HandleUpgradeClick(object sender, EventArgs e) { try { UpdateManager.OpenUpdateInstaller(); } catch(Exception){ FormToast.ShowMessageBox(this,"打开失败","下载页面未能打开，请稍后再次点击“立即升级”。"); } }
        /// <summary>
        /// The form is centred over its owner, then clamped into that screen's working area. For
        /// example, with an area spanning 0 to 1920, a width of 560 and an owner at 1700 that is
        /// 400 wide, the centred left edge of 1620 is clamped to 1360. Closing is cancelled only
        /// when the prompt is forced, AllowClose is false, and the reason is not the owner closing.
        /// </summary>
        private void HandleDismissClick(object sender, EventArgs e) { if(!forced){Close();return;}Action handler=ExitRequested;if(handler!=null)handler();} private void HandleShown(object sender, EventArgs e) { if (Owner != null) { Rectangle area = Screen.FromControl(Owner).WorkingArea; this.Location = new Point(Math.Max(area.Left, Math.Min(area.Right-this.Width, Owner.Left+(Owner.Width-this.Width)/2)), Math.Max(area.Top, Math.Min(area.Bottom-this.Height, Owner.Top+(Owner.Height-this.Height)/2))); } this.upgradeButton.Select(); } private void HandleFormClosing(object sender, FormClosingEventArgs e) { if(forced&&!AllowClose&&e.CloseReason!=CloseReason.FormOwnerClosing)e.Cancel=true; }
    }
}
