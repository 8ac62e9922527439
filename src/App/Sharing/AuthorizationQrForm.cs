/*
 * Shows a dialog that fetches an entry document, turns it into a QR bitmap through
 * CommerceAuthorization.LoadEntryQrCode, and displays it with a status line. The constructor
 * builds the layout and wires the events, and loading starts when the form is first shown. The
 * retry button repeats the load. One cancellation source shared by all loads is cancelled on
 * close, and the loading flag plus IsDisposed checks keep late results off a closed form. The
 * guide button opens the action URL as a fallback, and the back button closes with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace App.Sharing
{
    // 电脑鉴权页内部微信扫码引导页。读取授权页发布的 JSON，不跟随页面跳转，不使用 Cookie 与代理；
    // 读取失败时保留“打开引导页”兜底；返回目标只由 UI 点击按钮触发。
    internal sealed class AuthorizationQrForm : Form
    {
        private readonly string kind;
        /// <summary>
        /// A caller may inject content; when null, the constructor substitutes the HTTP fetch
        /// below.
        /// </summary>
        private readonly Func<System.Threading.CancellationToken, Task<string>> fetchEntry;
        private readonly Label statusLabel;
        private readonly PictureBox qrPicture;
        private readonly Button retryButton;
        private readonly System.Threading.CancellationTokenSource cancellation;
        /// <summary>
        /// True while a load runs, so a second Shown or retry click returns without starting
        /// another fetch.
        /// </summary>
        private bool loading;

        internal AuthorizationQrForm(string kind, Func<System.Threading.CancellationToken, Task<string>> fetchEntry = null)
        {
            this.kind = kind; this.fetchEntry = fetchEntry ?? FetchEntryAsync;
            CommerceAuthorization.BuildActionUrl(kind);
            // Only "referral" and "trial" get their own titles; any other kind gets the purchase
            // wording.
            Text = kind == "referral" ? "微信扫码前往推荐中心" : (kind == "trial" ? "微信扫码领取试用" : "微信扫码购买授权");
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9f); StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(500, 650); MinimumSize = new System.Drawing.Size(390, 520);
            ShowInTaskbar = false;
            var layout = new TableLayoutPanel(); layout.Dock = DockStyle.Fill; layout.Padding = new Padding(22); layout.ColumnCount = 1; layout.RowCount = 5;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Rows 2–4 autosize, leaving row 1 as the only percentage row, so the QR picture takes
            // all spare height.
            for (int row = 2; row < 5; row++) { layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            Controls.Add(layout);
            statusLabel = new Label { AutoSize = true, Dock = DockStyle.Fill }; layout.Controls.Add(statusLabel, 0, 0);
            qrPicture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, MinimumSize = new System.Drawing.Size(120, 140), AccessibleName = "微信小程序码" }; layout.Controls.Add(qrPicture, 0, 1);
            var hintLabel = new Label();
            hintLabel.Text = kind == "referral" ? "使用手机微信扫码，在推荐中心生成本人的专属分享卡片、查看记录和领取奖励。" : "手机领取／购买后，将授权码输入本电脑使用。\n可自行将码传到电脑，或查看原码手动输入。";
            hintLabel.AutoSize = true; hintLabel.Dock = DockStyle.Fill; hintLabel.Padding = new Padding(0, 12, 0, 12); layout.Controls.Add(hintLabel, 0, 2);
            retryButton = new Button { Text = "重新读取小程序码", Dock = DockStyle.Fill }; layout.Controls.Add(retryButton, 0, 3);
            var buttons = new TableLayoutPanel(); buttons.Dock = DockStyle.Fill; buttons.AutoSize = true; buttons.ColumnCount = 2;
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var guideButton = new Button(); guideButton.Text = "打开引导页"; guideButton.Dock = DockStyle.Fill;
            // A DialogResult of OK lets a click close the modal dialog; as CancelButton, Escape
            // does the same.
            var backButton = new Button(); backButton.Text = (kind == "referral" ? "返回推荐规则" : "返回授权管理"); backButton.Dock = DockStyle.Fill; backButton.DialogResult = DialogResult.OK;
            buttons.Controls.Add(guideButton);
            buttons.Controls.Add(backButton);
            layout.Controls.Add(buttons, 0, 4);
            CancelButton = backButton;
            // 窗口首次显示后再加载小程序码，确保错误提示写入已存在的 WinForms 界面；
            // 加载中再次触发会直接返回，不会并发绘制。
            Shown += async (sender, e) => await LoadQrCodeAsync();
            cancellation = new System.Threading.CancellationTokenSource();
            FormClosed += (sender, e) => { 
                cancellation.Cancel();
                // Clearing Image after disposal keeps the PictureBox from referencing a freed
                // bitmap.
                if (qrPicture.Image != null) { qrPicture.Image.Dispose(); qrPicture.Image = null; }
            };
            retryButton.Click += async (sender, e) => await LoadQrCodeAsync();
            guideButton.Click += (sender, e) =>
            {
                // Shell execution hands the URL to the default browser; any failure only updates
                // the status text.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CommerceAuthorization.BuildActionUrl(kind)) { UseShellExecute = true }); }
                catch { statusLabel.Text = "浏览器未能打开，请稍后重试。"; }
            };
            Licensing.ButtonTheme.ApplyTheme(this); Licensing.ButtonTheme.StylePrimaryButton(backButton);
            // Runs after theming: it zeroes each button's minimum width and keeps its minimum
            // height.
            foreach (var button in new Button[] { retryButton, guideButton, backButton }) { button.MinimumSize = new System.Drawing.Size(0, button.MinimumSize.Height); }
        }

        private async Task LoadQrCodeAsync()
        {
            if (!loading && !IsDisposed)
            {
                loading = true;
                retryButton.Enabled = false;
                statusLabel.Text = "正在读取小程序码…";
                // The old image is freed before fetching, so a failed retry leaves the picture
                // empty rather than stale.
                if (qrPicture.Image != null) { qrPicture.Image.Dispose(); qrPicture.Image = null; }
                try
                {
                    string content = await fetchEntry(cancellation.Token);
                    // A fetcher that ignores the token may still return after close; this turns
                    // that into the cancellation path.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Decoding runs on the thread pool; the await resumes on the UI thread, where
                    // the image is assigned.
                    System.Drawing.Bitmap bmp = await Task.Run(new Func<System.Drawing.Bitmap>(() => CommerceAuthorization.LoadEntryQrCode(content, kind)), cancellation.Token);
                    // A form disposed during the await frees the bitmap. Cancellation shows the
                    // timeout text, an IOException shows its own message, and other errors show a
                    // generic hint.
                    if (IsDisposed) { bmp.Dispose(); }
                    else { qrPicture.Image = bmp; statusLabel.Text = kind == "referral" ? "请使用手机微信扫一扫，登录后进入本人的推荐中心。" : "请使用手机微信扫一扫。领取／购买由你在小程序中确认。"; }
                }
                catch (OperationCanceledException) { if (!IsDisposed) { statusLabel.Text = "读取超时，请检查网络后重试，或打开引导页。"; } }
                catch (Exception ex) { if (!IsDisposed) { statusLabel.Text = ex is IOException ? ex.Message : "小程序码未能读取，请检查网络后重试，或打开引导页。"; } }
                finally
                {
                    // Always cleared, so the retry button works again after any outcome.
                    loading = false;
                    if (!IsDisposed) { retryButton.Enabled = true; }
                }
            }
        }

        /// <summary>
        /// Creates and disposes a new handler and client on every call.
        /// </summary>
        private static async Task<string> FetchEntryAsync(System.Threading.CancellationToken cancellationToken)
        {
            using (var handler = new System.Net.Http.HttpClientHandler())
            {
                // With redirects off, a 3xx reply is not a success status, so
                // EnsureSuccessStatusCode throws.
                handler.AllowAutoRedirect = false; handler.UseCookies = false; handler.UseProxy = false;
                handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                // When the 30-second timeout fires, HttpClient cancels the request with an
                // OperationCanceledException, which shows the timeout text. Bodies over 1,000,000
                // bytes fail the read.
                using (var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1000000 })
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "https://qr-entry.example/authorization/entry.json"))
                {
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                    // ResponseContentRead buffers the whole body before returning, so the size cap
                    // applies before the string is read.
                    using (var response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseContentRead, cancellationToken)) { response.EnsureSuccessStatusCode(); return await response.Content.ReadAsStringAsync(); }
                }
            }
        }
    }
}
