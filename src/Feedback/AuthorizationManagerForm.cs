/*
 * Shows one status line per supported platform and lets the user activate a code or open recovery.
 * Activation runs on a thread-pool thread: it queries the service, resolves the device id,
 * activates, checks that the licence can download, and returns the platform the licence names.
 * Back on the UI thread, downloads are paused if that platform already has an authorization, and
 * the result is saved against the revision read before any network call. The busy flag and the
 * overlay keep refresh, activation and recovery from overlapping. Closing the form cancels one
 * shared token that every network call and wait observes.
 */
namespace Feedback
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Licensing;

    /// <summary>
    /// Lists the baidu and bilibili authorizations with their licence status, activates a code
    /// into the platform it belongs to, and opens the recovery request.
    /// </summary>
    internal sealed class AuthorizationManagerForm : Form
    {
        /// <summary>
        /// Parallel arrays: index i names the provider id the service returns and its display name.
        /// The label array and the Array.IndexOf lookup in ActivateAsync both rely on this order.
        /// </summary>
        private static readonly string[] PlatformIds = { "baidu", "bilibili" };
        private static readonly string[] PlatformNames = { "百度网盘", "哔哩哔哩" };
        private readonly string dataDirectory;
        private readonly DownloadManager downloads;
        private readonly PlatformAuthStore authStore;
        private readonly BusyOverlay busyOverlay;
        private readonly Label[] platformLabels;
        private readonly TextBox codeBox;
        private readonly Button activateButton;
        private readonly Button recoveryButton;
        private readonly Label statusLabel;
        /// <summary>
        /// Cancelled when the form closes. Catch blocks test it so that nothing is reported after
        /// closing.
        /// </summary>
        private readonly CancellationTokenSource cancellation;
        /// <summary>
        /// Set only through SetBusy. Refresh, activation and recovery return early while it is
        /// true.
        /// </summary>
        private bool busy;

        internal AuthorizationManagerForm(string dataDirectory, DownloadManager downloads)
        {
            this.dataDirectory = dataDirectory;
            this.downloads = downloads;
            // The authorization records live in this JSON file in the data directory;
            // BindingHistory reads the same directory during activation.
            this.authStore = new PlatformAuthStore(Path.Combine(dataDirectory, "platform-authorizations.json"));
            this.codeBox = new TextBox();
            this.activateButton = new Button();
            this.recoveryButton = new Button();
            this.statusLabel = new Label();
            this.cancellation = new CancellationTokenSource();
            this.Text = "授权管理";
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.Size = new Size(560, 520); this.MinimumSize = new Size(480, 440);
            this.StartPosition = FormStartPosition.CenterParent;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 5 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.Controls.Add(layout);
            var platformPanel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 1 };
            platformPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.platformLabels = new Label[PlatformIds.Length];
            for (int i = 0; i < PlatformIds.Length; i++)
            {
                platformPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                this.platformLabels[i] = new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 6, 0, 10), Text = PlatformNames[i] + "：正在读取…" };
                platformPanel.Controls.Add(this.platformLabels[i], 0, i);
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(platformPanel, 0, 0);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "授权码", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            // The code is masked like a password; it is cleared after a successful activation and
            // again when the form closes.
            this.codeBox.UseSystemPasswordChar = true; this.codeBox.Dock = DockStyle.Fill;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(this.codeBox, 0, 2);
            this.activateButton.Text = "激活"; this.recoveryButton.Text = "申请恢复";
            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            buttonPanel.Controls.AddRange(new Control[] { this.activateButton, this.recoveryButton });
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(buttonPanel, 0, 3);
            this.statusLabel.Dock = DockStyle.Fill; this.statusLabel.AutoSize = true;
            this.statusLabel.Text = "输入授权码后激活，激活后自动对应平台。原授权无法使用时再申请恢复。";
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(this.statusLabel, 0, 4);
            ButtonTheme.ApplyTheme(this);
            ButtonTheme.StylePrimaryButton(this.activateButton);
            this.statusLabel.ForeColor = ButtonTheme.MutedTextColor;
            this.busyOverlay = new BusyOverlay(this);
            // Enter in the code box starts activation.
            this.AcceptButton = this.activateButton;
            this.activateButton.Click += this.OnActivateClick;
            this.recoveryButton.Click += this.OnRecoveryClick;
            this.Shown += this.OnShown;
            this.FormClosing += this.OnFormClosing;
            this.FormClosed += this.OnFormClosed;
        }

        private void SetBusy(bool value)
        {
            this.busy = value;
            this.codeBox.Enabled = this.activateButton.Enabled = this.recoveryButton.Enabled = !value;
        }

        /// <summary>
        /// Runs on a thread-pool thread and must not touch controls. Unauthorized platforms read as
        /// not activated; the status of an authorized one comes from its own licence session.
        /// </summary>
        private async Task<string[]> ReadPlatformsAsync()
        {
            PlatformAuthStore.PlatformAuthorization[] authorizations = this.authStore.GetAuthorizations();
            var texts = new string[PlatformIds.Length];
            for (int i = 0; i < PlatformIds.Length; i++)
            {
                PlatformAuthStore.PlatformAuthorization authorization = authorizations.FirstOrDefault(item => item.ProviderId == PlatformIds[i]);
                // Platforms are described one after another, each through its own session. A
                // missing record reads as not activated without any network call.
                texts[i] = PlatformNames[i] + "：" + (authorization == null ? "未激活" : await this.DescribeAsync(authorization));
            }
            return texts;
        }

        private async Task<string> DescribeAsync(PlatformAuthStore.PlatformAuthorization authorization)
        {
            try
            {
                // The stored endpoint is checked before a session is opened with the stored
                // binding.
                ServerEndpointGuard.EnsureOfficialEndpoint(authorization.Binding.Endpoint);
                using (DownloadSession session = await DownloadSessionFactory.OpenSessionAsync(authorization.Binding.Endpoint, authorization.Binding.Binding, this.cancellation.Token))
                {
                    Dictionary<string, object> current = await session.RequestJsonAsync("GET", "/v2/licenses/current", null, this.cancellation.Token);
                    // The leading newline puts the status text on its own line below the platform
                    // name.
                    return "\n" + PlanStatusFormatter.BuildStatusText(new QuotaSummary(authorization.Binding.Binding.InstanceId, current), current, session.GetServerTime());
                }
            }
            catch (Exception exception) when (!this.cancellation.IsCancellationRequested)
            {
                // The filter lets exceptions through once the form is closing. Any other failure
                // still reports the platform as activated, with the found message or the fallback
                // text.
                return "已激活，" + ErrorReporter.FindErrorMessage(exception, "暂时无法查询授权状态，请稍后重试。");
            }
        }

        private async Task RefreshPlatformsAsync()
        {
            // Also guards the calls made after activation and recovery, which may finish after the
            // form is gone.
            if (this.busy || this.IsDisposed)
            {
                return;
            }
            this.SetBusy(true);
            try
            {
                using (this.busyOverlay.Begin("正在查询授权状态…", null))
                {
                    // The query runs off the UI thread; after the await, execution is back on the
                    // UI thread, where the labels are set.
                    string[] texts = await Task.Run(() => this.ReadPlatformsAsync());
                    if (!this.IsDisposed)
                    {
                        for (int i = 0; i < texts.Length; i++)
                        {
                            this.platformLabels[i].Text = texts[i];
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure to read the store ends here and shows in the status line, unless the
                // form is closing.
                if (!this.IsDisposed && !this.cancellation.IsCancellationRequested)
                {
                    this.statusLabel.Text = ErrorReporter.FindErrorMessage(exception, "当前授权记录无法核对，请联系授权提供方。");
                }
            }
            finally
            {
                if (!this.IsDisposed)
                {
                    this.SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and must not touch controls. The code is activated and its
        /// licence must be downloadable before the platform it names is returned; nothing is stored
        /// here.
        /// </summary>
        private async Task<PlatformAuthStore.PlatformAuthorization> ActivateCodeAsync(string code, PlatformAuthStore.PlatformAuthorization[] authorizations, CancellationToken token)
        {
            // The base URL is normalised through ServiceEndpoint and stripped of its trailing
            // slash. This same string is stored with the new binding.
            string endpoint = new ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false).ServiceUri.AbsoluteUri.TrimEnd('/');
            using (var sender = new RequestSender(new ServiceEndpoint(endpoint, false)))
            {
                // The instance id from the service info keys the device key, the binding history
                // and the enrollment lock.
                Dictionary<string, object> info = await sender.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, token);
                string instanceId = JsonHelper.GetString(info, "instance_id");
                var client = new EnrollmentClient(sender, instanceId);
                await client.EnsureServiceCompatible(token);
                var history = new BindingHistory(this.dataDirectory);
                // A device bound to this service before must keep its original key; without it the
                // device id is refused and only recovery can help.
                bool knownInstance = history.HasBinding(instanceId) || authorizations.Any(item => item.Binding.Binding.InstanceId == instanceId);
                // The delegate blocks on ResolveDeviceId with GetResult, so the exclusive lock for
                // this instance is held until the id is resolved.
                string deviceId = await EnrollmentLock.RunExclusive(instanceId, token, () => client.ResolveDeviceId(code, MachineRecoveryHint.ComputeHint(instanceId), knownInstance, info, token).GetAwaiter().GetResult());
                using (DeviceKey key = DeviceKey.OpenExisting(instanceId))
                {
                    // The instance is recorded before activation, so a later attempt treats this
                    // device as known even if activation below fails.
                    history.RecordBinding(instanceId);
                    Dictionary<string, object> activation = await client.ActivateWithFallback(key, deviceId, code, token, null);
                    ApiException.CheckSessionPermission(activation);
                    var summary = new QuotaSummary(instanceId, JsonHelper.GetObject(activation, "authorization"));
                    // The authorization returned must belong to the device id just resolved;
                    // anything else is refused before a session is built.
                    if (summary.Binding.DeviceId != deviceId)
                    {
                        throw new IOException("激活授权不匹配");
                    }
                    using (var session = new DownloadSession(sender, key, summary.Binding, activation, false))
                    {
                        Dictionary<string, object> current = await session.RequestJsonAsync("GET", "/v2/licenses/current", null, token);
                        // Activation alone is not enough: the current licence must pass
                        // EnsureDownloadable at the server's time, or the exception leaves the
                        // store untouched.
                        new QuotaSummary(instanceId, current).EnsureDownloadable(summary.Binding, session.GetServerTime());
                        // The provider id and type come from the licence itself, which is how a
                        // code maps to a platform. The revision is null because nothing has been
                        // stored yet.
                        return new PlatformAuthStore.PlatformAuthorization(JsonHelper.GetString(current, "provider_id"), JsonHelper.GetString(current, "provider_type"), null, new LicenseSelectionStore.SelectionState(endpoint, summary.Binding));
                    }
                }
            }
        }

        /// <summary>
        /// Replacing a platform's authorization while downloads run first asks, then pauses them and
        /// waits up to 30 seconds for them to stop; false leaves the old authorization in place.
        /// </summary>
        private async Task<bool> PauseDownloadsAsync(string platformName)
        {
            // Active is read on a thread-pool thread. With nothing active, the replacement goes
            // ahead without asking.
            if (!await Task.Run(() => this.downloads.Active))
            {
                return true;
            }
            if (MessageBox.Show(this, "将更换" + platformName + "授权。是否暂停下载并切换为新授权？", "更换授权", MessageBoxButtons.OKCancel, MessageBoxIcon.None) != DialogResult.OK)
            {
                return false;
            }
            using (this.busyOverlay.Begin("正在暂停并保存下载进度…", null))
            {
                await Task.Run(() => this.downloads.PauseAllTasks());
                // Polled every 100 ms after the pause, so roughly 300 polls run before giving up
                // at 30 seconds with downloads still active.
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                while (await Task.Run(() => this.downloads.Active))
                {
                    if (DateTime.UtcNow >= deadline)
                    {
                        // The downloads stay paused, but the old authorization remains saved.
                        return false;
                    }
                    // Closing the form cancels this delay; the resulting exception reaches the
                    // catch in ActivateAsync, which then reports nothing.
                    await Task.Delay(100, this.cancellation.Token);
                }
            }
            return true;
        }

        private async Task ActivateAsync()
        {
            if (this.busy)
            {
                return;
            }
            string code;
            try
            {
                // Malformed codes raise ArgumentException and are reported before the form is
                // marked busy or the store is read.
                code = ActivationProtocol.NormalizeActivationCode(this.codeBox.Text);
            }
            catch (ArgumentException exception)
            {
                this.statusLabel.Text = exception.Message;
                FormToast.ShowToast(this, exception.Message);
                return;
            }
            PlatformAuthStore.PlatformAuthorization[] authorizations;
            try
            {
                // The snapshot is read before any network call: it decides whether this device was
                // bound before, and its revision makes a save fail if another client changed the
                // platform meanwhile.
                authorizations = this.authStore.GetAuthorizations();
            }
            catch (Exception)
            {
                this.statusLabel.Text = "当前授权记录无法核对，请联系授权提供方。";
                return;
            }
            this.SetBusy(true);
            this.statusLabel.Text = "正在激活…";
            string message = null;
            bool refresh = false;
            try
            {
                PlatformAuthStore.PlatformAuthorization activated;
                using (this.busyOverlay.Begin("正在激活，请稍候…", null))
                {
                    CancellationToken token = this.cancellation.Token;
                    activated = await Task.Run(() => this.ActivateCodeAsync(code, authorizations, token));
                }
                // An id outside PlatformIds is refused before anything is saved.
                int index = Array.IndexOf(PlatformIds, activated.ProviderId);
                if (index < 0)
                {
                    throw new IOException("未知授权平台");
                }
                // The snapshot record supplies the revision for the save; a platform with no
                // record saves against an empty revision.
                PlatformAuthStore.PlatformAuthorization existing = authorizations.FirstOrDefault(item => item.ProviderId == activated.ProviderId);
                // Only replacing an existing authorization pauses downloads; a platform's first
                // activation saves directly.
                if (existing != null && !await this.PauseDownloadsAsync(PlatformNames[index]))
                {
                    message = "下载仍在进行，原授权保持不变。请暂停下载后再激活。";
                }
                // A false save means another client changed this platform after the snapshot.
                else if (!await Task.Run(() => this.authStore.SaveAuthorization(activated.ProviderId, activated.ProviderType, activated.Binding, existing == null ? "" : existing.Revision)))
                {
                    message = "平台授权已被其他窗口更改，请核对后重新激活。";
                    // The refresh shows the authorization the other client saved.
                    refresh = true;
                }
                else
                {
                    this.codeBox.Clear();
                    this.statusLabel.Text = PlatformNames[index] + "已激活。";
                    FormToast.ShowToast(this, this.statusLabel.Text);
                    refresh = true;
                }
            }
            catch (Exception exception)
            {
                // The code's own state messages (device, lock, licence state) are shown as they
                // are; anything else gets a fixed text so no system detail reaches the user.
                message = exception.GetType() == typeof(InvalidOperationException)
                    ? exception.Message
                    : ErrorReporter.FindErrorMessage(exception, "未能激活，授权保持不变。请核对授权码后重试；原授权无法使用时可申请恢复。");
            }
            finally
            {
                // Busy is cleared before the message and the refresh, because
                // RefreshPlatformsAsync returns at once while busy.
                if (!this.IsDisposed)
                {
                    this.SetBusy(false);
                }
            }
            // Once the form is disposed or closing, neither a message nor a refresh follows.
            if (this.IsDisposed || this.cancellation.IsCancellationRequested)
            {
                return;
            }
            if (message != null)
            {
                this.statusLabel.Text = message;
                FormToast.ShowMessageBox(this, "未能激活", message);
            }
            if (refresh)
            {
                await this.RefreshPlatformsAsync();
            }
        }

        private async void OnActivateClick(object sender, EventArgs e)
        {
            await this.ActivateAsync();
        }

        private async void OnRecoveryClick(object sender, EventArgs e)
        {
            if (this.busy)
            {
                return;
            }
            // Recovery runs as a modal dialog, and the list is refreshed afterwards whatever its
            // outcome.
            using (var form = new RecoveryForm(this.dataDirectory))
            {
                form.ShowDialog(this);
            }
            await this.RefreshPlatformsAsync();
        }

        private async void OnShown(object sender, EventArgs e)
        {
            await this.RefreshPlatformsAsync();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // An activation is not abandoned halfway by the close button.
            if (this.busyOverlay.Active && e.CloseReason == CloseReason.UserClosing)
            {
                // Other close reasons, such as application exit, still close the form.
                e.Cancel = true;
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Clears the typed code and cancels every call and wait that holds the token.
            this.codeBox.Clear();
            this.cancellation.Cancel();
        }
    }
}
