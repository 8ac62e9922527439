/*
 * Loads the referral rules from a web endpoint, checks and formats the returned JSON into display
 * text, and shows it in a modal dialog. ShowRulesDialog opens ReferralDialog with FetchRulesAsync
 * as its default loader. The dialog loads once when first shown and again on each reload click,
 * passing the loaded JSON through FormatRules before showing it. A shared cancellation source is
 * cancelled when the form closes, and a loading flag keeps loads from overlapping.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using App.Media;

namespace App.Sharing
{
    internal static class ReferralRules
    {
        internal const string ReferralsUrl = "https://api.service.example/v2/public/referrals";

        internal static string FormatRules(string json)
        {
            // Input over 32768 characters is rejected before parsing. The document must carry
            // version equal to the int 1, a bool enabled flag and a non-string enumerable rules
            // value, or it is treated as malformed.
            if (json == null || json.Length > 32768) throw new IOException("推荐规则暂不可用，请重试。"); try{Dictionary<string,object> root=JsonHelper.DeserializeJson(json);object version;object enabled;object rules;if(!root.TryGetValue("version",out version)||!(version is int)||(int)version!=1||!root.TryGetValue("enabled",out enabled)||!(enabled is bool)||!root.TryGetValue("rules",out rules)||rules is string||!(rules is System.Collections.IEnumerable)) throw new FormatException();StringBuilder text=new StringBuilder((bool)enabled?"当前开放新增推荐。":"当前停止新增推荐；已有关系仍在原期限内按规则兑现。");
// A true restore_review replaces the enabled or disabled opening sentence entirely. Each rule must
// be a string of at most 2000 characters, and a thirteenth rule or an empty list fails. For
// example, rules ["a","b"] append "1. a" and "2. b", each after a blank line.
object review;if(root.TryGetValue("restore_review", out review)&&review is bool&&(bool)review)text=new StringBuilder("推荐账本核对中，暂停新归因及新发奖。");int count=0;foreach(object item in (System.Collections.IEnumerable)rules){string rule=item as string;if(rule==null||rule.Length>2000||++count>12)throw new FormatException();text.Append("\r\n\r\n").Append(count).Append(". ").Append(rule);}if(count==0)throw new FormatException();
// The closing paragraph is always appended after the numbered rules.
text.Append("\r\n\r\n请前往微信小程序推荐中心生成本人的专属分享卡片、查看记录和领取奖励。已有关系按其建立时的奖励规格兑现。");return text.ToString();}
            catch(IOException){throw;}catch(Exception){throw new IOException("推荐规则格式暂不支持，请重新读取。");}
        }

        /// <summary>
        /// Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode just like a
        /// 4xx or 5xx. ResponseContentRead buffers the whole body before returning, so the
        /// 32768-byte buffer limit applies and a larger body fails the call. The timeout is 20
        /// seconds, on top of the caller's token.
        /// </summary>
        internal static async Task<string> FetchRulesAsync(CancellationToken cancelToken)
        {
            using (var handler = new HttpClientHandler()) { handler.AllowAutoRedirect = false; handler.UseCookies = false; handler.UseProxy = false; using (var client = new HttpClient(handler)) { client.Timeout = TimeSpan.FromSeconds(20); client.MaxResponseContentBufferSize = 32768; using (var request = new HttpRequestMessage(HttpMethod.Get, ReferralRules.ReferralsUrl)) {request.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true};
using(HttpResponseMessage response = await client.SendAsync(request,HttpCompletionOption.ResponseContentRead,cancelToken)){response.EnsureSuccessStatusCode();return await response.Content.ReadAsStringAsync();}}}}
        }
        /// <summary>
        /// The dialog is created with a null loader, so it uses FetchRulesAsync.
        /// </summary>
        internal static void ShowRulesDialog(Form owner)
        {
            using (ReferralDialog dialog = new ReferralDialog(null))
            {
                dialog.ShowDialog(owner);
            }
        }
    }

    internal sealed class ReferralDialog : Form
    {
        private readonly RichTextBox rulesBox; private readonly Button reloadButton; private readonly CancellationTokenSource cancellation; private bool loading; private readonly Func<CancellationToken, System.Threading.Tasks.Task<string>> loadRules;

        /// <summary>
        /// A null loader falls back to FetchRulesAsync. Any other loader must return the raw JSON
        /// that FormatRules expects.
        /// </summary>
        internal ReferralDialog(Func<CancellationToken, System.Threading.Tasks.Task<string>> loader = null)
        {
            this.loadRules = loader ?? new Func<CancellationToken, System.Threading.Tasks.Task<string>>(ReferralRules.FetchRulesAsync); this.rulesBox = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = SystemColors.Window, DetectUrls = false, ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical, AccessibleName = "推荐规则" };
            this.reloadButton = new Button { Text = "重新读取规则", Dock = DockStyle.Fill }; this.cancellation = new CancellationTokenSource();
            Text = "推荐好友"; Font = new Font("Microsoft YaHei UI", 10f); ClientSize = new Size(520, 580); MinimumSize = new Size(420, 450); StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            TableLayoutPanel layout = new System.Windows.Forms.TableLayoutPanel { Dock = DockStyle.Fill, Padding=new Padding(22),ColumnCount=1, RowCount=3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); Controls.Add(layout);
            layout.Controls.Add(this.rulesBox,0,0);
            layout.Controls.Add(this.reloadButton,0,1);
            TableLayoutPanel buttons = new System.Windows.Forms.TableLayoutPanel { AutoSize=true, Dock=DockStyle.Fill, ColumnCount=2 };buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            Button miniProgramButton = new Button { Text="前往小程序推荐", Dock=DockStyle.Fill }; Button backButton = new Button { Text="返回", Dock=DockStyle.Fill, DialogResult=DialogResult.Cancel };buttons.Controls.Add(miniProgramButton);buttons.Controls.Add(backButton); layout.Controls.Add(buttons,0,2);CancelButton=backButton;
            miniProgramButton.Click += this.HandleMiniProgramClick;
            this.reloadButton.Click += this.HandleReloadClick; Shown += this.HandleShown; FormClosed += this.HandleFormClosed;
            // After theming, each button's minimum width is reset to 0 while its minimum height is
            // kept.
            ButtonTheme.ApplyTheme(this); ButtonTheme.StylePrimaryButton(miniProgramButton); foreach (Button button in new[] { this.reloadButton, miniProgramButton, backButton }) button.MinimumSize = new Size(0, button.MinimumSize.Height);
        }
        private async Task LoadRulesAsync()
        {
            // The loading flag drops a reload click that arrives while a load is running.
            if (this.loading || this.IsDisposed) return;
            this.loading = true; reloadButton.Enabled = false; rulesBox.Text = "正在读取推荐规则…";
            // The token is checked again after the await, so a result that arrives after the form
            // has closed becomes a cancellation and is not shown. Errors from FormatRules land in
            // the general catch.
            try { string text = await this.loadRules(this.cancellation.Token); this.cancellation.Token.ThrowIfCancellationRequested(); if (!this.IsDisposed) rulesBox.Text = ReferralRules.FormatRules(text); }
            catch(OperationCanceledException){ if(!IsDisposed)rulesBox.Text="规则读取已取消，可重试。"; }
            catch(Exception){ if(!IsDisposed)rulesBox.Text="推荐规则暂未读取成功，请检查网络后重试，或前往小程序查看。当前奖励和规则以小程序页面为准。"; }
            finally { loading=false; if(!IsDisposed)reloadButton.Enabled=true; }
        }
        private void HandleMiniProgramClick(object sender, EventArgs e)
        {
            using (AuthorizationQrForm dialog = new AuthorizationQrForm("referral", null)) { dialog.ShowDialog(this); }
        }
        /// <summary>
        /// Shown starts the first load, and closing cancels the token that any running load
        /// observes.
        /// </summary>
        private async void HandleReloadClick(object sender, EventArgs e) { await LoadRulesAsync(); } private async void HandleShown(object sender, EventArgs e) { await LoadRulesAsync(); } private void HandleFormClosed(object sender, FormClosedEventArgs e) { cancellation.Cancel(); }
    }
}
