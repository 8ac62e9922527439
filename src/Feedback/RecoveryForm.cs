/*
 * A Windows Forms dialog for asking the server to approve recovery of a license on this device,
 * for checking those requests, and, when the license provider asks, for signing an exported device
 * record. Submitting normalizes the code and makes sure the device is registered under a
 * per-instance lock. It then reuses or retries the newest saved request for the same endpoint,
 * device and code hash, posts it, and saves the server result. Refreshing runs on a worker task:
 * it queries each saved request's status, restores an approved license when a recovery intent was
 * stored, and rebuilds both the list and the tracker that gates the submit button. A one-minute
 * timer keeps refreshing while any request is pending. The busy flag keeps these operations from
 * overlapping, and closing the form cancels the shared token.
 */
namespace Feedback
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Licensing;

    internal sealed class RecoveryForm : Form
    {
        private readonly BusyOverlay progressOverlay;
        /// <summary>
        /// Null whenever no overlay is showing. SetBusy creates at most one handle and disposes it
        /// when busy ends, so nested busy calls never stack overlays.
        /// </summary>
        private BusyOverlay.BusyToken overlayHandle;
        private readonly TextBox codeBox;
        private readonly TextBox reasonBox;
        private readonly CheckBox consentBox;
        private readonly CheckBox retryBox;
        private readonly Button submitButton;
        private readonly Button queryButton;
        private readonly Button assistButton;
        private readonly ListBox requestList;
        private readonly Label statusLabel;
        private readonly RecoveryStore recoveryStore;
        private readonly LicenseSelectionStore selectionStore;
        private readonly PlatformAuthStore authStore;
        /// <summary>
        /// Shared by every network call and worker loop on this form. It is cancelled only in
        /// OnFormClosed, and the async paths check it afterwards so they do not touch disposed
        /// controls.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cancellation;
        private readonly Timer pollTimer;
        /// <summary>
        /// True while a submit, import or refresh is running. Each entry point returns early when
        /// it is set, so only one operation runs at a time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Replaced by each successful refresh and consulted by UpdateSubmitState. While it is
        /// null, before the first refresh completes, submitting is always allowed.
        /// </summary>
        private RecoveryTracker tracker;

        internal RecoveryForm(string dataDirectory)
        {
            this.codeBox = new TextBox();
            this.reasonBox = new TextBox();
            this.consentBox = new CheckBox();
            this.retryBox = new CheckBox();
            this.submitButton = new Button();
            this.queryButton = new Button();
            this.assistButton = new Button();
            this.requestList = new ListBox();
            this.statusLabel = new Label();
            this.cancellation = new System.Threading.CancellationTokenSource();
            // The interval is in milliseconds, so the timer ticks every 60 seconds. A Windows
            // Forms timer raises Tick on the UI thread, which is why OnPollTick can touch controls
            // directly.
            this.pollTimer = new Timer { Interval = 60000 };
            TableLayoutPanel layout;
            FlowLayoutPanel optionsPanel;
            FlowLayoutPanel buttonPanel;
            this.recoveryStore = new RecoveryStore(dataDirectory);
            this.authStore = new PlatformAuthStore(Path.Combine(dataDirectory, "platform-authorizations.json"));
            this.selectionStore = new LicenseSelectionStore(Path.Combine(dataDirectory, "authorization.json"));
            this.Text = "申请恢复";
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.Size = new Size(720, 540); this.MinimumSize = new Size(600, 480);
            this.StartPosition = FormStartPosition.CenterParent;
            layout = new TableLayoutPanel(); layout.Dock = DockStyle.Fill; layout.Padding = new Padding(20); layout.ColumnCount = 1; layout.RowCount = 6;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.Controls.Add(layout);
            // Rows 0 to 3 start at fixed heights of 36, 72, 62 and 42, row 4 takes the remaining
            // space, and row 5 is 86. Later statements switch rows 0, 2, 3 and 5 to AutoSize and
            // set row 1 to 110, so in the end only the reason box has a fixed height and the
            // request list fills the rest.
            foreach (int height in new int[] { 36, 72, 62, 42 })
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            layout.RowStyles[0].SizeType = SizeType.AutoSize;
            // The original code is masked while typed, and OnFormClosed clears it, so it does not
            // remain on screen.
            this.codeBox.UseSystemPasswordChar = true; this.codeBox.Dock = DockStyle.Fill;
            layout.Controls.Add(CreateLabeledField("原授权码", this.codeBox), 0, 0);
            // The 1000-character limit matches the length check in SubmitRestoreAsync, which
            // rejects trimmed reasons outside 1 to 1000 characters.
            this.reasonBox.Multiline = true; this.reasonBox.MaxLength = 1000; this.reasonBox.Dock = DockStyle.Fill;
            layout.Controls.Add(CreateLabeledField("恢复原因", this.reasonBox), 0, 1);
            this.consentBox.Text = "同意重新登记这台设备，用于恢复授权"; this.consentBox.AutoSize = true;
            this.retryBox.Text = "重新申请：先查询并选择已拒绝、已到期或已被替代的原申请"; this.retryBox.AutoSize = true;
            optionsPanel = new FlowLayoutPanel(); optionsPanel.Dock = DockStyle.Fill; optionsPanel.FlowDirection = FlowDirection.TopDown; optionsPanel.WrapContents = false;
            optionsPanel.Controls.AddRange(new Control[] { this.consentBox, this.retryBox });
            layout.Controls.Add(optionsPanel, 0, 2);
            this.submitButton.Text = "提交恢复申请"; this.queryButton.Text = "查询审核状态"; this.assistButton.Text = "授权提供方协助";
            this.submitButton.AutoSize = this.queryButton.AutoSize = this.assistButton.AutoSize = true;
            buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.AutoSize = true;
            buttonPanel.Controls.AddRange(new Control[] { this.submitButton, this.queryButton, this.assistButton });
            layout.Controls.Add(buttonPanel, 0, 3);
            layout.RowStyles[3].SizeType = SizeType.AutoSize;
            this.requestList.Dock = DockStyle.Fill; this.requestList.HorizontalScrollbar = true;
            layout.Controls.Add(this.requestList, 0, 4);
            this.statusLabel.Dock = DockStyle.Fill; this.statusLabel.AutoSize = true;
            this.statusLabel.Text = "先在“授权管理”输入原码重试。仍无法使用再申请恢复，等待授权提供方审核。申请会自动更新，请勿重复提交。";
            layout.Controls.Add(this.statusLabel, 0, 5); layout.RowStyles[5].SizeType = SizeType.AutoSize;
            this.submitButton.Click += this.OnSubmitClick;
            this.queryButton.Click += this.OnQueryClick;
            this.assistButton.Click += this.OnProviderAssistClick;
            // These assignments come after the initial setup and take effect. The submit button
            // shows this shorter caption; the query, assist, retry and consent controls start
            // hidden; and the form opens at 500 by 560 with a 500 by 500 minimum. The consent box
            // is shown again only after a RecoveryStateException in SubmitRestoreAsync.
            this.submitButton.Text = "申请恢复";
            this.queryButton.Visible = this.assistButton.Visible = this.retryBox.Visible = this.consentBox.Visible = false;
            this.MinimumSize = new Size(500, 500); this.Size = new Size(500, 560);
            ButtonTheme.ApplyTheme(this);
            ButtonTheme.StylePrimaryButton(this.submitButton);
            this.statusLabel.ForeColor = ButtonTheme.MutedTextColor;
            layout.RowStyles[2].SizeType = SizeType.AutoSize;
            optionsPanel.AutoSize = true; optionsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.RowStyles[1].Height = 110F;
            // Stretches the single visible button across the panel, less its own horizontal
            // margin, and never narrower than 100 pixels. For example, a 460-pixel-wide panel with
            // 3-pixel margins on each side gives a 454-pixel button.
            buttonPanel.SizeChanged += (sender, e) =>
            {
                this.submitButton.Width = Math.Max(100, buttonPanel.ClientSize.Width - this.submitButton.Margin.Horizontal);
            };
            // Applies the same width when the form first appears, so the initial layout matches
            // the width kept later by SizeChanged.
            this.Shown += (sender, e) =>
            {
                this.submitButton.Width = Math.Max(100, buttonPanel.ClientSize.Width - this.submitButton.Margin.Horizontal);
            };
            // Each edit of the code re-evaluates whether the tracker permits a submission for that
            // code.
            this.codeBox.TextChanged += this.OnCodeTextChanged;
            this.pollTimer.Tick += this.OnPollTick;
            this.Shown += this.OnShown;
            this.progressOverlay = new BusyOverlay(this);
            // The list only displays status messages, because RecoveryListItem.ToString returns
            // Message, so selection is turned off.
            this.requestList.SelectionMode = SelectionMode.None;
            // Registered last, after the timer, token and overlay it tears down have all been
            // created.
            this.FormClosed += this.OnFormClosed;
        }

        /// <summary>
        /// Wraps a field in a two-row panel: an auto-sized caption label with 6 pixels of top
        /// padding, and below it the field filling all the remaining height.
        /// </summary>
        private static Control CreateLabeledField(
            string caption,
            Control field)
        {
            TableLayoutPanel panel;
            panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.AutoSize = true;
            panel.ColumnCount = 1;
            panel.RowCount = 2;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            panel.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0),
            }, 0, 0);
            panel.Controls.Add(field, 0, 1);
            return panel;
        }

        /// <summary>
        /// Decides the submit button's enabled state from the busy flag and the last tracker.
        /// SetBusy and every change to the code text call it.
        /// </summary>
        private void UpdateSubmitState()
        {
            if (this.IsDisposed)
            {
                return;
            }
            var allowed = true;
            var currentTracker = this.tracker;
            if (currentTracker != null)
            {
                try
                {
                    // The endpoint is built with the same normalization used in SubmitRestoreAsync
                    // and RefreshRequestsAsync: the absolute URI with trailing slashes trimmed.
                    // That keeps the string comparable to the one the tracker was created with. An
                    // ArgumentException here, for example from a malformed base URL, leaves
                    // submission allowed.
                    allowed = currentTracker.AllowsOperation(new ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false).ServiceUri.AbsoluteUri.TrimEnd('/'), this.codeBox.Text);
                }
                catch (ArgumentException)
                {
                }
            }
            // Busy always wins. Otherwise the tracker's answer applies, or true when there is no
            // tracker.
            submitButton.Enabled = busy ? false : allowed;
        }

        private void SetBusy(bool value)
        {
            this.SetBusy(value, true);
        }

        /// <summary>
        /// The overlay is optional so that background polling can lock the inputs without covering
        /// the form. The submit button is absent from the chained assignment because
        /// UpdateSubmitState sets it, after busy has been updated.
        /// </summary>
        private void SetBusy(bool value, bool showOverlay)
        {
            if (value)
            {
                if (showOverlay && this.overlayHandle == null)
                {
                    this.overlayHandle = this.progressOverlay.Begin("正在处理，请稍候…", null);
                }
            }
            if (!value && this.overlayHandle != null)
            {
                this.overlayHandle.Dispose();
                this.overlayHandle = null;
            }
            this.busy = value;
            this.codeBox.Enabled = reasonBox.Enabled = consentBox.Enabled = retryBox.Enabled = requestList.Enabled = queryButton.Enabled = assistButton.Enabled = !value;
            this.UpdateSubmitState();
        }

        /// <summary>
        /// Signs a provider-supplied restore record with this device's existing key and saves the
        /// signed copy to a different file. It never creates a key and never changes
        /// authorizations. Cancelling the open dialog returns before the form becomes busy.
        /// </summary>
        private async Task ImportRecordAsync()
        {
            if (this.busy)
            {
                return;
            }
            string sourcePath;
            using (var openDialog = new OpenFileDialog())
            {
                openDialog.Title = "选择授权提供方提供的原设备恢复记录";
                openDialog.Filter = "JSON记录|*.json";
                openDialog.CheckFileExists = true;
                if (openDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                sourcePath = openDialog.FileName;
            }
            this.SetBusy(true);
            this.statusLabel.Text = "正在确认设备记录…";
            try
            {
                try
                {
                    Dictionary<string, object> record;
                    using (var fileStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Files over 512 KiB (524288 bytes) are refused before reading. The
                        // resulting IOException reaches the generic failure message below.
                        if (fileStream.Length > 524288L)
                        {
                            throw new IOException("恢复记录过大");
                        }
                        // Strict UTF-8: no byte order mark detection, and invalid byte sequences
                        // throw instead of being replaced. A corrupt file therefore fails rather
                        // than being signed in altered form.
                        using (var streamReader = new StreamReader(fileStream, new UTF8Encoding(false, true), false))
                        {
                            record = RestoreRecordCodec.ReadRecord(streamReader.ReadToEnd());
                        }
                    }
                    Dictionary<string, object> signedRecord;
                    using (var sender = new RequestSender(new ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false)))
                    {
                        Dictionary<string, object> info = await sender.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, this.cancellation.Token);
                        // The server's protocol version and minimum client version are checked
                        // before the device key is opened, so an incompatible server stops the
                        // import without signing anything.
                        VersionGuard.EnsureCompatible((int)JsonHelper.GetLong(info, "protocol_major"), (int)JsonHelper.GetLong(info, "protocol_minor"), ReadString(info, "min_client_version"));
                        string instanceId = ReadString(info, "instance_id");
                        // OpenExisting is used instead of CreateNew, so the import needs a key
                        // already registered for this instance. The server time from the info
                        // response feeds the risk report embedded in the signature.
                        using (var deviceKey = DeviceKey.OpenExisting(instanceId))
                        {
                            signedRecord = RestoreRecordCodec.SignRestoreRecord(record, instanceId, deviceKey.Spki, deviceKey.Fingerprint, RiskReportBuilder.BuildRiskReport(JsonHelper.GetLong(info, "server_time")), deviceKey.SignData);
                        }
                    }
                    // The form may have been closed during the network calls. If so, nothing is
                    // shown or saved.
                    if (this.IsDisposed)
                    {
                        return;
                    }
                    using (var saveDialog = new SaveFileDialog())
                    {
                        saveDialog.Title = "保存设备记录，仅交给授权提供方";
                        saveDialog.Filter = "JSON记录|*.json";
                        saveDialog.FileName = "原设备签名记录.private.json";
                        saveDialog.OverwritePrompt = true;
                        if (saveDialog.ShowDialog(this) != DialogResult.OK)
                        {
                            this.statusLabel.Text = "签署结果未保存，原设备信息保持不变。";
                            return;
                        }
                        // Full paths are compared case-insensitively, so the signed result can
                        // never overwrite the source record, even when written with a different
                        // relative path or letter case.
                        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(saveDialog.FileName), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("请另存签署结果，不覆盖原记录");
                        }
                        RestoreRecordCodec.WriteRecordFileAtomic(saveDialog.FileName, signedRecord);
                    }
                    this.statusLabel.Text = "设备记录已保存，请交给授权提供方确认，不要公开分享。授权和剩余次数不变。";
                }
                catch (Exception exception)
                {
                    // ApiException messages are shown as they are. Any other failure, including
                    // IOException from size, format or path checks, gets one generic message.
                    if (!this.IsDisposed)
                    {
                        this.statusLabel.Text = exception is ApiException
                            ? exception.Message
                            : "未能签署记录，请核对授权提供方记录、原设备信息。不会生成新的设备信息或更改授权。";
                    }
                }
            }
            finally
            {
                // Busy is cleared on every exit path, including the early return after a closed
                // form, but controls are left alone once the form is disposed.
                if (!this.IsDisposed)
                {
                    this.SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Returns the value only when the key exists and holds a string. Otherwise it throws
        /// IOException, which the callers' catch blocks turn into their generic messages.
        /// </summary>
        private static string ReadString(Dictionary<string, object> response, string key)
        {
            object value;
            if (!response.TryGetValue(key, out value) || !(value is string))
            {
                throw new IOException("恢复响应字段不合法");
            }
            return (string)value;
        }

        /// <summary>
        /// Maps the five known server status codes to user messages. Any other value throws
        /// IOException, which fails the whole surrounding submit or refresh.
        /// </summary>
        private static string DescribeStatus(string status)
        {
            switch (status)
            {
                case "pending":
                    return "待审核，请等待后台审核，结果会自动更新";
                case "approved":
                    return "已批准；如需切回此授权，在授权管理输入原码激活";
                case "rejected":
                    return "已拒绝，请联系授权提供方";
                case "expired":
                    return "申请已到期，请输入原码和原因重新申请";
                case "superseded":
                    return "此申请已被替代，请查看最新申请结果";
            }
            throw new IOException("恢复状态不合法");
        }

        /// <summary>
        /// Submits or resumes a recovery request. It validates input, checks the local
        /// authorization store, confirms with the user, and only then goes busy and contacts the
        /// server. The saved flag records whether a request is now tracked on the server, and a
        /// refresh is scheduled afterwards only in that case.
        /// </summary>
        private async Task SubmitRestoreAsync()
        {
            if (this.busy)
            {
                return;
            }
            string reason = this.reasonBox.Text.Trim();
            bool retrying = false;
            bool saved = false;
            string code;
            string endpoint;
            try
            {
                // Failing to normalize the code, a bad endpoint, and a reason of length 0 or over
                // 1000 after trimming all raise ArgumentException and end in the same prompt. For
                // example, a reason of only spaces trims to length 0 and is rejected.
                code = ActivationProtocol.NormalizeActivationCode(this.codeBox.Text);
                endpoint = new ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false).ServiceUri.AbsoluteUri.TrimEnd('/');
                if (reason.Length < 1 || reason.Length > 1000)
                {
                    throw new ArgumentException();
                }
            }
            catch (ArgumentException)
            {
                this.statusLabel.Text = "请填写原授权码和恢复原因。";
                return;
            }
            PlatformAuthStore.PlatformAuthorization[] authorizations;
            try
            {
                // The current authorizations are read before any network call. They are passed to
                // BeginRecovery later, and any failure to read them stops the submission outright.
                authorizations = this.authStore.GetAuthorizations();
            }
            catch
            {
                this.statusLabel.Text = "当前授权记录无法核对，请联系授权提供方。";
                return;
            }
            // The confirmation comes before SetBusy, so declining leaves the form fully
            // interactive.
            if (MessageBox.Show(this, "提交后需等待授权提供方审核。审核前原授权不变，套餐有效期也不会延长。是否继续？", "确认恢复申请", MessageBoxButtons.OKCancel) != DialogResult.OK)
            {
                return;
            }
            this.SetBusy(true);
            this.statusLabel.Text = "正在提交恢复申请…";
            try
            {
                try
                {
                    using (var sender = new RequestSender(new ServiceEndpoint(endpoint, false)))
                    {
                        Dictionary<string, object> info = await sender.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, this.cancellation.Token);
                        string instanceId = ReadString(info, "instance_id");
                        var client = new EnrollmentClient(sender, instanceId);
                        await client.EnsureServiceCompatible(this.cancellation.Token);
                        bool consent = this.consentBox.Checked;
                        // Registration runs under an exclusive lock per instance id. Inside the
                        // lock the async client calls are waited on synchronously, so checking for
                        // the key, creating it and enrolling happen as one step. The returned
                        // device id comes from the server's discovery or enrollment response.
                        string deviceId = await EnrollmentLock.RunExclusive(instanceId, this.cancellation.Token, () =>
                        {
                            var hasKey = DeviceKey.Exists(instanceId);
                            // Without an existing key, a new key is created only when the user has
                            // checked consent. Otherwise RecoveryStateException is thrown, and the
                            // catch below reveals the consent box.
                            if (!hasKey && !consent)
                            {
                                throw new RecoveryStateException("原设备信息缺失，请明确确认设备登记；已有设备信息不会替换。");
                            }
                            using (var deviceKey = hasKey ? DeviceKey.OpenExisting(instanceId) : DeviceKey.CreateNew(instanceId, false))
                            {
                                Dictionary<string, object> discovery = client.Discover(deviceKey, null, this.cancellation.Token).GetAwaiter().GetResult();
                                object registered;
                                // The discovery response must have a boolean "registered". A
                                // missing or non-boolean value is treated as a failed call through
                                // IOException.
                                if (!discovery.TryGetValue("registered", out registered) || !(registered is bool))
                                {
                                    throw new IOException();
                                }
                                if (!(bool)registered)
                                {
                                    if (!consent)
                                    {
                                        throw new RecoveryStateException("这台设备尚未登记，请先同意重新登记设备。");
                                    }
                                    // Enrollment uses the typed code and a machine recovery hint.
                                    // Afterwards the response must say registered is true, or the
                                    // submission fails.
                                    discovery = client.Enroll(deviceKey, code, MachineRecoveryHint.ComputeHint(instanceId), true, this.cancellation.Token).GetAwaiter().GetResult();
                                    if (!discovery.TryGetValue("registered", out registered) || !(registered is bool) || !(bool)registered)
                                    {
                                        throw new IOException();
                                    }
                                }
                                string foundDeviceId = ReadString(discovery, "device_id");
                                new LicenseBinding(instanceId, instanceId, foundDeviceId, 1L);
                                return foundDeviceId;
                            }
                        });
                        // The key is reopened after the lock is released. It exists by now because
                        // the locked step either found it or created it.
                        using (var key = DeviceKey.OpenExisting(instanceId))
                        {
                            // Saved requests are matched by the SHA-256 hex of the normalized
                            // code's ASCII bytes, together with endpoint and device id. Among
                            // matches, the one with the highest Sequence is taken as the latest
                            // request.
                            string codeHash = ActivationProtocol.HashSha256Hex(Encoding.ASCII.GetBytes(code));
                            RecoveryStore.RecoveryRecord existing = null;
                            foreach (var record in this.recoveryStore.GetRecords(instanceId, key.Fingerprint))
                            {
                                if (record.Endpoint == endpoint && record.DeviceId == deviceId && record.CodeHash == codeHash)
                                {
                                    if (existing == null || record.Sequence > existing.Sequence)
                                    {
                                        existing = record;
                                    }
                                }
                            }
                            // If the latest matching request has a saved server result, its live
                            // status decides what happens next. Pending or approved means
                            // re-marking the recovery intent and stopping without a new
                            // submission. Any other status switches to the retry path. A match
                            // without a saved result is resubmitted with the same request id.
                            if (existing != null)
                            {
                                Dictionary<string, object> existingResult = this.recoveryStore.ReadResult(existing);
                                if (existingResult != null)
                                {
                                    Dictionary<string, object> existingStatus = await new RecoveryClient(sender, instanceId, key.Fingerprint, key.SignData).QueryRecoveryStatusAsync(ReadString(existingResult, "application_id"), ReadString(existingResult, "query_token"), this.cancellation.Token);
                                    string existingCode = ReadString(existingStatus, "status");
                                    if (existingCode == "pending" || existingCode == "approved")
                                    {
                                        this.authStore.BeginRecovery(existing.RequestId, endpoint, authorizations);
                                        this.statusLabel.Text = "已有申请：" + DescribeStatus(existingCode) + "，无需重复提交，状态将自动更新。";
                                        saved = true;
                                        return;
                                    }
                                    retrying = true;
                                }
                            }
                            RecoveryStore.RecoveryRecord request;
                            // The retry path checks identity again, including instance id and key
                            // fingerprint, verifies the code against the stored request, and
                            // re-queries the status. It continues only for rejected, expired or
                            // superseded; other statuses return without creating a new request.
                            if (retrying)
                            {
                                var original = existing;
                                if (original.Endpoint != endpoint || original.InstanceId != instanceId || original.DeviceId != deviceId || original.Fingerprint != key.Fingerprint)
                                {
                                    throw new IOException("原申请身份不匹配");
                                }
                                original.VerifyCode(code);
                                Dictionary<string, object> originalResult = this.recoveryStore.ReadResult(original);
                                if (originalResult == null)
                                {
                                    throw new IOException("原申请结果未确认");
                                }
                                Dictionary<string, object> originalStatus = await new RecoveryClient(sender, instanceId, key.Fingerprint, key.SignData).QueryRecoveryStatusAsync(ReadString(originalResult, "application_id"), ReadString(originalResult, "query_token"), this.cancellation.Token);
                                string originalCode = ReadString(originalStatus, "status");
                                if (originalCode != "rejected" && originalCode != "expired" && originalCode != "superseded")
                                {
                                    this.statusLabel.Text = "原申请仍待审核或已批准，不需要重新申请。请查看原申请状态。";
                                    return;
                                }
                                request = this.recoveryStore.CreateRetry(original, originalCode, code, reason);
                            }
                            else
                            {
                                // When resuming an unconfirmed request, the stored record is
                                // reused. That includes its original Reason, so the reason typed
                                // now is ignored in that case.
                                request = existing ?? this.recoveryStore.CreateRecord(endpoint, instanceId, deviceId, key.Fingerprint, code, reason);
                            }
                            // The recovery intent is stored before the server call. A later
                            // refresh only restores an approved license when HasRecoveryIntent
                            // finds this request id and endpoint.
                            this.authStore.BeginRecovery(request.RequestId, endpoint, authorizations);
                            Dictionary<string, object> result = await client.RecoverDevice(key, deviceId, code, request.RequestId, request.Reason, this.cancellation.Token);
                            // Saving the server response keeps the application id and query token
                            // that later status queries read through ReadString. If this point is
                            // never reached, the record is listed as unconfirmed and the next
                            // submit resends it.
                            this.recoveryStore.SaveResult(request, result);
                            saved = true;
                            if (!this.IsDisposed)
                            {
                                this.codeBox.Clear();
                                this.retryBox.Checked = false;
                                this.statusLabel.Text = "恢复申请已保存。" + DescribeStatus(ReadString(result, "status")) + "。审核状态会自动更新。";
                                FormToast.ShowToast(this, "恢复申请已保存，等待后台审核");
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A RecoveryStateException means the device needs explicit consent. The
                    // consent box is unchecked and shown, and its message is displayed as is, as
                    // are ApiException messages. Anything else gets a message telling the user to
                    // click again so the saved request is re-queried.
                    if (!this.IsDisposed)
                    {
                        if (exception is RecoveryStateException)
                        {
                            this.consentBox.Checked = false;
                            this.consentBox.Visible = true;
                        }
                        this.statusLabel.Text = exception is ApiException || exception is RecoveryStateException
                            ? exception.Message
                            : "暂时无法确认申请结果。请稍后再次点击申请恢复，系统会继续查询原申请。";
                        FormToast.ShowMessageBox(this, "恢复申请未确认", this.statusLabel.Text);
                    }
                }
            }
            finally
            {
                // Busy is cleared before the refresh is queued. BeginInvoke runs
                // RefreshAfterSubmit after this handler finishes, when RefreshRequestsAsync will
                // no longer see the busy flag and return early.
                if (!this.IsDisposed)
                {
                    this.SetBusy(false);
                    if (saved)
                    {
                        this.BeginInvoke(new Action(this.RefreshAfterSubmit));
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a worker task and builds a fresh tracker plus one list item for each saved
        /// request on this endpoint. It touches no controls. Any exception, including one from a
        /// single record, aborts the whole listing and reaches RefreshRequestsAsync.
        /// </summary>
        private async Task<RecoveryListResult> FetchRequestsAsync(string endpoint)
        {
            var listResult = new RecoveryListResult();
            listResult.Client = new RecoveryTracker(endpoint);
            using (var sender = new RequestSender(new ServiceEndpoint(endpoint, false)))
            {
                Dictionary<string, object> info = await sender.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, this.cancellation.Token);
                string instanceId = ReadString(info, "instance_id");
                this.cancellation.Token.ThrowIfCancellationRequested();
                // Records are kept per device key; a device without one has no saved request.
                if (!DeviceKey.Exists(instanceId))
                {
                    return listResult;
                }
                using (var key = DeviceKey.OpenExisting(instanceId))
                {
                    foreach (var record in this.recoveryStore.GetRecords(instanceId, key.Fingerprint))
                    {
                        this.cancellation.Token.ThrowIfCancellationRequested();
                        if (record.Endpoint != endpoint)
                        {
                            continue;
                        }
                        Dictionary<string, object> savedResult = this.recoveryStore.ReadResult(record);
                        if (savedResult == null)
                        {
                            // A request without a saved server result is recorded as not pending,
                            // so on its own it does not keep the poll timer running.
                            listResult.Client.Record(record.CodeHash, record.Sequence, false);
                            listResult.Items.Add(new RecoveryListItem
                            {
                                Record = record,
                                Message = "提交结果未确认，请沿用原码和原因重试。",
                            });
                            continue;
                        }
                        Dictionary<string, object> status = await new RecoveryClient(sender, instanceId, key.Fingerprint, key.SignData).QueryRecoveryStatusAsync(ReadString(savedResult, "application_id"), ReadString(savedResult, "query_token"), this.cancellation.Token);
                        string statusCode = ReadString(status, "status");
                        string message = DescribeStatus(statusCode);
                        // Only the "pending" status marks the request as pending in the tracker.
                        // That flag drives HasPending and therefore whether polling continues.
                        listResult.Client.Record(record.CodeHash, record.Sequence, statusCode == "pending");
                        // An approved request restores a license only if this device stored a
                        // recovery intent for it. Without a license id in the status, the user is
                        // sent to license management instead.
                        if (statusCode == "approved" && this.authStore.HasRecoveryIntent(record.RequestId, endpoint))
                        {
                            object licenseValue;
                            status.TryGetValue("license_id", out licenseValue);
                            string licenseId = licenseValue as string;
                            if (licenseId == null)
                            {
                                message = "审核已通过。请返回“授权管理”，输入原授权码恢复使用。";
                            }
                            else
                            {
                                new LicenseBinding(instanceId, licenseId, record.DeviceId, 1L);
                                Dictionary<string, object> session = await new EnrollmentClient(sender, instanceId).OpenSession(key, record.DeviceId, licenseId, this.cancellation.Token);
                                ApiException.CheckSessionPermission(session);
                                var summary = new QuotaSummary(instanceId, JsonHelper.GetObject(session, "authorization"));
                                // The session's authorization must name the same device and
                                // license as the approved request. Otherwise restoring stops with
                                // IOException.
                                if (summary.Binding.DeviceId != record.DeviceId || summary.Binding.LicenseId != licenseId)
                                {
                                    throw new IOException("恢复授权不匹配");
                                }
                                using (var download = new DownloadSession(sender, key, summary.Binding, session, false))
                                {
                                    // The current license must be downloadable at the server's
                                    // time before the stored revision is restored. The message
                                    // changes only when RestoreRecoveryRevision reports true.
                                    Dictionary<string, object> current = await download.RequestJsonAsync("GET", "/v2/licenses/current", null, this.cancellation.Token);
                                    new QuotaSummary(instanceId, current).EnsureDownloadable(summary.Binding, download.GetServerTime());
                                    this.cancellation.Token.ThrowIfCancellationRequested();
                                    if (this.authStore.RestoreRecoveryRevision(record.RequestId, endpoint, JsonHelper.GetString(current, "provider_id"), JsonHelper.GetString(current, "provider_type"), summary.Binding))
                                    {
                                        message = "审核通过，原授权已恢复使用。";
                                    }
                                }
                            }
                        }
                        listResult.Items.Add(new RecoveryListItem
                        {
                            Record = record,
                            Message = message,
                        });
                    }
                }
            }
            return listResult;
        }

        /// <summary>
        /// Refreshes the list and the tracker, and chooses whether polling continues. It returns
        /// without doing anything while busy, after disposal or after cancellation, so callers need
        /// not check these themselves.
        /// </summary>
        private async Task RefreshRequestsAsync(bool showOverlay = true)
        {
            if (this.busy || this.IsDisposed || this.cancellation.IsCancellationRequested)
            {
                return;
            }
            this.SetBusy(true, showOverlay);
            this.statusLabel.Text = "正在查询保存的恢复申请…";
            try
            {
                try
                {
                    // The endpoint is read on the UI thread and passed into the worker, so
                    // FetchRequestsAsync compares records against the same normalized string.
                    string endpoint = new ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false).ServiceUri.AbsoluteUri.TrimEnd('/');
                    RecoveryListResult result = await Task.Run(() => this.FetchRequestsAsync(endpoint), this.cancellation.Token);
                    if (!this.IsDisposed && !this.cancellation.IsCancellationRequested)
                    {
                        // The tracker and the list are replaced together, only after a successful
                        // fetch, so a failed refresh keeps the previous tracker and items.
                        this.tracker = result.Client;
                        this.requestList.Items.Clear();
                        foreach (RecoveryListItem item in result.Items)
                        {
                            this.requestList.Items.Add(item);
                        }
                        this.statusLabel.Text = result.Items.Count == 0
                            ? "本设备没有保存的恢复申请，填写原码和原因后申请，后台审核。"
                            : "审核状态已自动更新；原套餐期限和已用额度保留。";
                        // Polling continues only while some request is pending. A refresh with
                        // nothing pending stops the timer.
                        if (result.Client.HasPending)
                        {
                            this.pollTimer.Start();
                        }
                        else
                        {
                            this.pollTimer.Stop();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // On failure the timer is started even when it was stopped, so an unreachable
                    // server is retried every minute. Cancellation means the form closed, so
                    // nothing is updated.
                    if (!this.IsDisposed && !this.cancellation.IsCancellationRequested)
                    {
                        this.statusLabel.Text = exception is ApiException
                            ? exception.Message
                            : "暂时无法查询审核结果，系统会自动重试，已提交的申请会保留。";
                        this.pollTimer.Start();
                    }
                }
            }
            finally
            {
                // After cancellation busy is left set, so no timer tick or queued refresh starts
                // new work on a closing form.
                if (!this.IsDisposed && !this.cancellation.IsCancellationRequested)
                {
                    this.SetBusy(false);
                }
            }
        }

        private async void OnSubmitClick(
            object sender,
            EventArgs e)
        {
            await this.SubmitRestoreAsync();
        }

        private async void OnQueryClick(
            object sender,
            EventArgs e)
        {
            await this.RefreshRequestsAsync(true);
        }

        /// <summary>
        /// Hidden by default. After an extra confirmation it runs the record-signing import, and
        /// only when no other operation is busy.
        /// </summary>
        private async void OnProviderAssistClick(
            object sender,
            EventArgs e)
        {
            if (this.busy)
            {
                return;
            }
            if (MessageBox.Show(this, "仅在授权提供方要求时使用。日常激活和恢复申请无需此步骤。", "授权提供方协助", MessageBoxButtons.OKCancel) != DialogResult.OK)
            {
                return;
            }
            await this.ImportRecordAsync();
        }

        private void OnCodeTextChanged(object sender, EventArgs e)
        {
            this.UpdateSubmitState();
        }

        /// <summary>
        /// Polling skips ticks while the form is hidden or busy, and refreshes without the overlay
        /// so background updates do not cover the inputs.
        /// </summary>
        private async void OnPollTick(
            object sender,
            EventArgs e)
        {
            if (!this.Visible || this.busy)
            {
                return;
            }
            await this.RefreshRequestsAsync(false);
        }

        /// <summary>
        /// The timer starts before the first refresh. That refresh stops it again when nothing is
        /// pending, and a failed first refresh leaves it running.
        /// </summary>
        private async void OnShown(
            object sender,
            EventArgs e)
        {
            this.pollTimer.Start();
            await this.RefreshRequestsAsync(true);
        }

        /// <summary>
        /// The timer is stopped and disposed first so no further ticks arrive, the code is cleared
        /// from the box, and then the shared token is cancelled. In-flight operations see the
        /// cancellation and skip their UI updates.
        /// </summary>
        private void OnFormClosed(
            object sender,
            FormClosedEventArgs e)
        {
            this.pollTimer.Stop();
            this.pollTimer.Dispose();
            this.codeBox.Clear();
            this.cancellation.Cancel();
        }

        /// <summary>
        /// Queued through BeginInvoke after a saved submission. It re-checks disposal because the
        /// form may close before the queued call runs.
        /// </summary>
        private async void RefreshAfterSubmit()
        {
            if (this.IsDisposed)
            {
                return;
            }
            await this.RefreshRequestsAsync(true);
        }

        /// <summary>
        /// Marks failures the user can resolve by giving consent. Its message is shown as is and
        /// reveals the consent box.
        /// </summary>
        private sealed class RecoveryStateException : InvalidOperationException
        {
            internal RecoveryStateException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// One list row. ListBox shows Message through ToString, while Record keeps the request it
        /// describes.
        /// </summary>
        private sealed class RecoveryListItem
        {
            internal RecoveryStore.RecoveryRecord Record;

            internal string Message;

            public override string ToString()
            {
                return this.Message;
            }
        }

        /// <summary>
        /// The result of one fetch: the tracker built while querying, and the items in the order
        /// the store returned the records.
        /// </summary>
        private sealed class RecoveryListResult
        {
            internal RecoveryTracker Client;

            internal readonly List<RecoveryListItem> Items = new List<RecoveryListItem>();
        }
    }
}
