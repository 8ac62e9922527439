/*
 * Runs a dialog that asks a licensing service to restore an authorization on this device, shows
 * the outcome of saved requests, and can sign a device record for the authorization provider.
 * Submitting checks the code and reason and makes sure a device key exists and is registered. It
 * then reuses a pending or approved request, retries a rejected, expired or superseded one, or
 * sends a new one, and saves the reply in the record store. Refreshing queries each saved request
 * and activates approved ones that have a recovery intent. A shared busy flag keeps submit,
 * refresh, signing and polls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using App.Sharing;

namespace App.Media
{
    /// <summary>
    /// Each of the three entry points for network work (submit, refresh, sign) returns at once when
    /// busy is already set, and each checks IsDisposed before touching controls after an await.
    /// </summary>
    internal sealed class RecoveryForm : Form
    {
        /// <summary>
        /// Marks failures the user can resolve by consenting to device registration; the submit
        /// handler shows its message and reveals the consent checkbox when it catches this type.
        /// </summary>
        private sealed class RecoveryStateException : InvalidOperationException
        {
            internal RecoveryStateException(string message) : base(message)
            {
            }
        }

        private readonly TextBox codeBox;
        private readonly TextBox reasonBox;
        private readonly CheckBox consentCheck;
        private readonly CheckBox reapplyCheck;
        private readonly Button submitButton;
        private readonly Button statusButton;
        private readonly Button providerHelpButton;
        private readonly ListBox entriesList;
        private readonly Label statusLabel;
        private readonly RecoveryRecordStore recordStore;
        private readonly AuthorizationFileStore authorizationFile;
        /// <summary>
        /// Holds platform grants and recovery intents; submit records an intent before sending, and
        /// the list needs that intent before it activates an approved request.
        /// </summary>
        private readonly AuthorizationStore authorizationStore;
        /// <summary>
        /// Cancelled when the form closes; every service call takes its token, and refresh checks
        /// it before updating controls.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Polls review status every 60 000 ms (one minute) while a request is pending or after a
        /// failed refresh.
        /// </summary>
        private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        /// <summary>
        /// Set and cleared only through SetBusy; stops a second operation from starting while one
        /// is awaiting.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Non-null only while an overlay from busyOverlay is showing; disposed when busy is
        /// cleared.
        /// </summary>
        private BusyOverlay.BusyToken busyToken;
        private readonly BusyOverlay busyOverlay;
        /// <summary>
        /// Replaced by each successful list refresh; until the first one it is null, and submit
        /// stays enabled whenever the form isn't busy.
        /// </summary>
        private RevisionTracker revisionTracker;

        internal RecoveryForm(string dataDirectory)
        {
            // Both authorization stores keep their files beside the recovery records in
            // dataDirectory.
            recordStore = new RecoveryRecordStore(dataDirectory);
            authorizationStore = new AuthorizationStore(Path.Combine(dataDirectory, "universal-authorizations.json"));
            authorizationFile = new AuthorizationFileStore(Path.Combine(dataDirectory, "authorization-universal.json"));
            Text = "申请恢复";
            Font = new Font("Microsoft YaHei UI", 9F);
            Size = new Size(720, 540);
            MinimumSize = new Size(600, 480);
            StartPosition = FormStartPosition.CenterParent;

            // Six rows: code field, reason field, options, action buttons, the list taking the
            // remaining height, and the status text.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            // Initial heights for rows 0 to 3; all four are overridden further down (rows 0, 2 and
            // 3 become AutoSize, row 1 becomes 110).
            foreach (var h in new[] { 36, 72, 62, 42 })
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            layout.RowStyles[0].SizeType = SizeType.AutoSize;
            // Masks the code; it is cleared after a successful submit and when the form closes.
            codeBox = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
            layout.Controls.Add(CreateLabeledField("原授权码", codeBox), 0, 0);
            reasonBox = new TextBox { Multiline = true, MaxLength = 1000, Dock = DockStyle.Fill };
            layout.Controls.Add(CreateLabeledField("恢复原因", reasonBox), 0, 1);
            consentCheck = new CheckBox { Text = "同意重新登记这台设备，用于恢复授权", AutoSize = true };
            reapplyCheck = new CheckBox { Text = "重新申请：先查询并选择已拒绝、已到期或已被替代的原申请", AutoSize = true };
            var optionsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            optionsPanel.Controls.AddRange(new Control[] { consentCheck, reapplyCheck });
            layout.Controls.Add(optionsPanel, 0, 2);
            submitButton = new Button { Text = "提交恢复申请", AutoSize = true };
            statusButton = new Button { Text = "查询审核状态", AutoSize = true };
            providerHelpButton = new Button { Text = "授权提供方协助", AutoSize = true };
            var actionsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            actionsPanel.Controls.AddRange(new Control[] { submitButton, statusButton, providerHelpButton });
            layout.Controls.Add(actionsPanel, 0, 3);
            layout.RowStyles[3].SizeType = SizeType.AutoSize;
            // Stretches the submit button across the action panel, never below 100 pixels; e.g. a
            // 460-pixel panel with a 6-pixel horizontal margin gives 454. The Shown handler
            // repeats this for the first display.
            actionsPanel.SizeChanged += (_, __) => submitButton.Width = Math.Max(100, actionsPanel.ClientSize.Width - submitButton.Margin.Horizontal);
            Shown += (_, __) => submitButton.Width = Math.Max(100, actionsPanel.ClientSize.Width - submitButton.Margin.Horizontal);
            entriesList = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, SelectionMode = SelectionMode.None };
            layout.Controls.Add(entriesList, 0, 4);
            statusLabel = new Label { Dock = DockStyle.Fill, AutoSize = true, Text = "先在“授权管理”输入原码重试。仍无法使用再申请恢复，等待授权提供方审核。申请会自动更新，请勿重复提交。" };
            layout.Controls.Add(statusLabel, 0, 5);
            layout.RowStyles[5].SizeType = SizeType.AutoSize;
            submitButton.Click += async (_, __) =>
            {
                await SubmitRecoveryAsync();
            };
            statusButton.Click += async (_, __) =>
            {
                await RefreshRecoveryListAsync(true);
            };
            providerHelpButton.Click += async (_, __) =>
            {
                // Checked before the confirmation box so no prompt appears during other work;
                // SignRecordAsync checks again after the prompt.
                if (this.busy)
                {
                    return;
                }

                if (MessageBox.Show(this, "仅在授权提供方要求时使用。日常激活和恢复申请无需此步骤。", "授权提供方协助", MessageBoxButtons.OKCancel, MessageBoxIcon.None) != DialogResult.OK)
                {
                    return;
                }

                await SignRecordAsync();
            };
            // The form is trimmed to the plain request flow: the extra buttons and both checkboxes
            // start hidden, and only the consent checkbox is ever shown again, by the submit error
            // handler.
            submitButton.Text = "申请恢复";
            statusButton.Visible = providerHelpButton.Visible = reapplyCheck.Visible = consentCheck.Visible = false;
            MinimumSize = new Size(500, 500);
            Size = new Size(500, 560);
            ThemeColors.ApplyTheme(this);
            ThemeColors.StylePrimaryButton(submitButton);
            statusLabel.ForeColor = ThemeColors.MutedTextColor;
            layout.RowStyles[2].SizeType = SizeType.AutoSize;
            optionsPanel.AutoSize = true;
            optionsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            layout.RowStyles[1].Height = 110;
            // Re-evaluates submit availability against the revision tracker as the code is typed.
            codeBox.TextChanged += (_, __) =>
            {
                UpdateSubmitEnabled();
            };
            // Polls refresh without the overlay, but controls are still disabled while the query
            // runs.
            pollTimer.Tick += async (_, __) =>
            {
                if (!Visible || busy)
                {
                    return;
                }
                await RefreshRecoveryListAsync(false);
            };
            // The timer starts before the first refresh; that refresh stops it again if nothing is
            // pending.
            Shown += async (_, __) =>
            {
                pollTimer.Start();
                await RefreshRecoveryListAsync(true);
            };
            busyOverlay = new BusyOverlay(this);
            // Cancelling makes in-flight requests stop and makes refresh skip its UI updates and
            // busy reset.
            FormClosed += (_, __) =>
            {
                pollTimer.Stop();
                pollTimer.Dispose();
                codeBox.Clear();
                cancellation.Cancel();
            };
        }

        /// <summary>
        /// Stacks a caption label over the field; the field's row takes the rest of the panel's
        /// height.
        /// </summary>
        private static Control CreateLabeledField(string caption, Control field)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(new Label { Text = caption, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            panel.Controls.Add(field, 0, 1);
            return panel;
        }

        private void UpdateSubmitEnabled()
        {
            if (IsDisposed)
            {
                return;
            }

            // Without a tracker, or if building the endpoint throws ArgumentException, submit
            // stays enabled; otherwise the tracker's IsRevisionCurrent result for the endpoint and
            // the typed code decides. Busy always disables it.
            bool enabled = true;
            if (revisionTracker != null)
            {
                try
                {
                    string baseUrl = new ApiEndpoint("https://api.licensing.example", false).eM.AbsoluteUri.TrimEnd('/');
                    enabled = revisionTracker.IsRevisionCurrent(baseUrl, codeBox.Text);
                }
                catch (ArgumentException)
                {
                }
            }
            submitButton.Enabled = busy ? false : enabled;
        }

        private void SetBusy(bool value)
        {
            SetBusy(value, true);
        }

        /// <summary>
        /// showOverlay matters only when starting; clearing busy always disposes an existing
        /// overlay token. Inputs are disabled for the whole busy period in both modes.
        /// </summary>
        private void SetBusy(bool value, bool showOverlay)
        {
            if (value)
            {
                // The null check stops a second overlay from opening when busy is set twice.
                if (showOverlay && busyToken == null)
                {
                    busyToken = busyOverlay.Begin("正在处理，请稍候…", null);
                }
            }
            if (!value && busyToken != null)
            {
                busyToken.Dispose();
                busyToken = null;
            }
            busy = value;
            codeBox.Enabled = reasonBox.Enabled = consentCheck.Enabled = reapplyCheck.Enabled = entriesList.Enabled = statusButton.Enabled = providerHelpButton.Enabled = !value;
            UpdateSubmitEnabled();
        }

        /// <summary>
        /// Lets the user pick a record file from the provider, signs it with this device's existing
        /// key together with a risk report built from the server time, and saves the result to a
        /// different file.
        /// </summary>
        private async Task SignRecordAsync()
        {
            if (busy)
            {
                return;
            }

            string sourcePath;
            using (var openDialog = new OpenFileDialog { Title = "选择授权提供方提供的原设备恢复记录", Filter = "JSON记录|*.json", CheckFileExists = true })
            {
                if (openDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                sourcePath = openDialog.FileName;
            }

            // Busy is set only after a file is chosen, so cancelling the dialog leaves the form
            // untouched.
            SetBusy(true);
            statusLabel.Text = "正在确认设备记录…";
            try
            {
                try
                {
                    Dictionary<string, object> record;
                    using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Files over 524 288 bytes (512 KiB) are rejected before reading.
                        if (stream.Length > 524288L)
                        {
                            throw new IOException("恢复记录过大");
                        }
                        // Strict UTF-8 without byte order mark detection: invalid bytes throw and
                        // end in the generic error message.
                        using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
                        {
                            record = RestoreRecord.ParseRecord(reader.ReadToEnd());
                        }
                    }

                    Dictionary<string, object> signedRecord;
                    using (var client = new ApiClient(new ApiEndpoint("https://api.licensing.example", false)))
                    {
                        Dictionary<string, object> info = await client.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, cancellation.Token);
                        // Protocol compatibility is checked before the device key is loaded.
                        ProtocolChecker.EnsureCompatible((int)JsonHelper.GetLong(info, "protocol_major"), (int)JsonHelper.GetLong(info, "protocol_minor"), RequireString(info, "min_client_version"));
                        string instanceId = RequireString(info, "instance_id");
                        // Uses only the existing device key; unlike EnsureDeviceRegistered this
                        // path has no Create branch.
                        using (DeviceKey key = DeviceKey.LoadExistingDevice(instanceId))
                        {
                            signedRecord = RestoreRecord.BuildSignedRecord(record, instanceId, key.Spki, key.Fingerprint, VirtualMachineRiskReport.BuildRiskReport(JsonHelper.a(info, "server_time")), key.SignSha256);
                        }
                    }

                    // Returning while disposed skips the save dialog; the finally also skips
                    // SetBusy for a disposed form.
                    if (IsDisposed)
                    {
                        return;
                    }

                    using (var saveDialog = new SaveFileDialog { Title = "保存设备记录，仅交给授权提供方", Filter = "JSON记录|*.json", FileName = "原设备签名记录.private.json", OverwritePrompt = true })
                    {
                        if (saveDialog.ShowDialog(this) != DialogResult.OK)
                        {
                            statusLabel.Text = "签署结果未保存，原设备信息保持不变。";
                            return;
                        }
                        // Full paths are compared case-insensitively, so the source file chosen
                        // under different casing or a relative form is still refused.
                        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(saveDialog.FileName), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("请另存签署结果，不覆盖原记录");
                        }
                        RestoreRecord.SaveRecord(saveDialog.FileName, signedRecord);
                    }
                    statusLabel.Text = "设备记录已保存，请交给授权提供方确认，不要公开分享。授权和剩余次数不变。";
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        // Only ServiceException messages reach the user verbatim; parse, I/O and
                        // protocol failures get a fixed message.
                        statusLabel.Text = ex is ServiceException ? ex.Message : "未能签署记录，请核对授权提供方记录、原设备信息。不会生成新的设备信息或更改授权。";
                    }
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Throws IOException when the key is absent or the value isn't a string, e.g. a numeric
        /// instance_id; callers route this into their generic error text.
        /// </summary>
        private static string RequireString(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || !(value is string))
            {
                throw new IOException("恢复响应字段不合法");
            }
            return (string)value;
        }

        /// <summary>
        /// Maps the five statuses the service may report to user text, e.g. "pending" to the
        /// wait-for-review line; any other value throws IOException, so an unknown status fails the
        /// whole submit or refresh.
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
        /// Runs synchronously, blocking on each call, because it is passed as a delegate to
        /// DeviceEnrollment.A. Without consent it only works with an existing key the service
        /// already knows; with consent it creates a missing key and enrolls the device.
        /// </summary>
        private string EnsureDeviceRegistered(LicenseClient client, string instanceId, string code, bool allowRegister)
        {
            bool exists = DeviceKey.Exists(instanceId);
            // Refusing here means an absent key is never created without consent.
            if (!exists && !allowRegister)
            {
                throw new RecoveryStateException("原设备信息缺失，请明确确认设备登记；已有设备信息不会替换。");
            }

            string deviceId;
            using (DeviceKey key = exists ? DeviceKey.LoadExistingDevice(instanceId) : DeviceKey.Create(instanceId, false))
            {
                object registered;
                Dictionary<string, object> result = client.DiscoverDevicesAsync(key, null, cancellation.Token).GetAwaiter().GetResult();
                // A reply without a boolean registered field is treated as a failed request.
                if (!result.TryGetValue("registered", out registered) || !(registered is bool))
                {
                    throw new IOException();
                }
                if (!(bool)registered)
                {
                    if (!allowRegister)
                    {
                        throw new RecoveryStateException("这台设备尚未登记，请先同意重新登记设备。");
                    }
                    // Enrollment must itself report registered as true; otherwise IOException and
                    // no device id is returned.
                    result = client.EnrollDeviceAsync(key, code, WindowsDeviceIdentity.ComputeCachedRecoveryHint(instanceId), true, cancellation.Token).GetAwaiter().GetResult();
                    if (!result.TryGetValue("registered", out registered) || !(registered is bool) || !(bool)registered)
                    {
                        throw new IOException();
                    }
                }
                // device_id comes from the last reply received: discovery if already registered,
                // enrollment otherwise.
                deviceId = RequireString(result, "device_id");
                new AccessCredential(instanceId, instanceId, deviceId, 1L);
            }
            return deviceId;
        }

        /// <summary>
        /// Validates input, confirms with the user, then decides between reusing a live request,
        /// retrying a finished one, resubmitting an unconfirmed one or creating a new record.
        /// Setting submitted makes the list refresh afterwards.
        /// </summary>
        private async Task SubmitRecoveryAsync()
        {
            if (busy)
            {
                return;
            }

            // The trimmed reason must be 1 to 1000 characters; whitespace-only input trims to
            // empty and is rejected.
            string reason = reasonBox.Text.Trim();
            RecoveryRecordStore.RecoveryRecord previous = null;
            bool reapply = false;
            bool submitted = false;
            string code;
            string baseUrl;
            try
            {
                // Code normalization and endpoint construction both signal bad input with
                // ArgumentException, handled with the same prompt as a bad reason.
                code = Protocol.NormalizeActivationCode(codeBox.Text);
                baseUrl = new ApiEndpoint("https://api.licensing.example", false).eM.AbsoluteUri.TrimEnd('/');
                if (reason.Length < 1 || reason.Length > 1000)
                {
                    throw new ArgumentException();
                }
            }
            catch (ArgumentException)
            {
                statusLabel.Text = "请填写原授权码和恢复原因。";
                return;
            }

            // Grants are read before any prompt or network call; if they can't be read, nothing is
            // submitted.
            AuthorizationStore.PlatformGrant[] grants;
            try
            {
                grants = authorizationStore.GetGrants();
            }
            catch
            {
                statusLabel.Text = "当前授权记录无法核对，请联系授权提供方。";
                return;
            }

            if (MessageBox.Show(this, "提交后需等待授权提供方审核。审核前原授权不变，套餐有效期也不会延长。是否继续？", "确认恢复申请", MessageBoxButtons.OKCancel, MessageBoxIcon.None) != DialogResult.OK)
            {
                return;
            }

            SetBusy(true);
            statusLabel.Text = "正在提交恢复申请…";
            try
            {
                try
                {
                    using (var client = new ApiClient(new ApiEndpoint(baseUrl, false)))
                    {
                        Dictionary<string, object> info = await client.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, cancellation.Token);
                        string instanceId = RequireString(info, "instance_id");
                        var licenseClient = new LicenseClient(client, instanceId);
                        await licenseClient.VerifyServerAsync(cancellation.Token);
                        // Read on the UI thread before the delegate runs.
                        bool allowRegister = consentCheck.Checked;
                        string deviceId = await DeviceEnrollment.A<string>(instanceId, cancellation.Token, () => EnsureDeviceRegistered(licenseClient, instanceId, code, allowRegister));
                        using (DeviceKey key = DeviceKey.LoadExistingDevice(instanceId))
                        {
                            // Records match on the SHA-256 hex of the normalized code, so the code
                            // itself isn't needed to find them.
                            string codeHash = Protocol.Sha256Hex(Encoding.ASCII.GetBytes(code));
                            RecoveryRecordStore.RecoveryRecord latest = null;
                            // Among records matching base URL, device and code hash, the one with
                            // the greatest Sequence wins.
                            foreach (RecoveryRecordStore.RecoveryRecord record in recordStore.GetRecords(instanceId, key.Fingerprint))
                            {
                                if (record.Endpoint == baseUrl && record.DeviceId == deviceId && record.CodeHash == codeHash)
                                {
                                    // e.g. matching records with Sequence 2 and 5 leave latest at
                                    // the one with 5.
                                    if (latest == null || record.Sequence > latest.Sequence)
                                    {
                                        latest = record;
                                    }
                                }
                            }

                            // A latest record without a saved result skips this block and is
                            // resubmitted below.
                            if (latest != null)
                            {
                                Dictionary<string, object> saved = recordStore.ReadResult(latest);
                                if (saved != null)
                                {
                                    Dictionary<string, object> existing = await new ApplicationClient(client, instanceId, key.Fingerprint, key.SignSha256).QueryRecoveryStatusAsync(RequireString(saved, "application_id"), RequireString(saved, "query_token"), cancellation.Token);
                                    string existingStatus = RequireString(existing, "status");
                                    // A live request is reused: the recovery intent is recorded
                                    // again and submitted is set so the list refreshes, but no new
                                    // request is sent.
                                    if (existingStatus == "pending" || existingStatus == "approved")
                                    {
                                        authorizationStore.BeginRecovery(latest.Yq, baseUrl, grants);
                                        statusLabel.Text = "已有申请：" + DescribeStatus(existingStatus) + "，无需重复提交，状态将自动更新。";
                                        submitted = true;
                                        return;
                                    }
                                    // Any other status marks the latest record for a retry.
                                    previous = latest;
                                    reapply = true;
                                }
                            }

                            RecoveryRecordStore.RecoveryRecord target;
                            if (reapply)
                            {
                                // Yo, YP, Yp and YQ of the earlier record are compared with the
                                // current baseUrl, instanceId, deviceId and fingerprint; any
                                // difference aborts with IOException.
                                if (previous.Yo != baseUrl || previous.YP != instanceId || previous.Yp != deviceId || previous.YQ != key.Fingerprint)
                                {
                                    throw new IOException("原申请身份不匹配");
                                }
                                previous.A(code);
                                Dictionary<string, object> previousSaved = recordStore.ReadResult(previous);
                                if (previousSaved == null)
                                {
                                    throw new IOException("原申请结果未确认");
                                }
                                // Status is queried again just before retrying; only rejected,
                                // expired or superseded proceed, anything else stops without
                                // sending.
                                Dictionary<string, object> previousResult = await new ApplicationClient(client, instanceId, key.Fingerprint, key.SignSha256).QueryRecoveryStatusAsync(RequireString(previousSaved, "application_id"), RequireString(previousSaved, "query_token"), cancellation.Token);
                                string previousStatus = RequireString(previousResult, "status");
                                if (previousStatus != "rejected" && previousStatus != "expired" && previousStatus != "superseded")
                                {
                                    statusLabel.Text = "原申请仍待审核或已批准，不需要重新申请。请查看原申请状态。";
                                    return;
                                }
                                target = recordStore.CreateRetry(previous, previousStatus, code, reason);
                            }
                            else
                            {
                                // Here latest is a record whose earlier submit has no saved
                                // result; reusing it avoids creating a second record for the same
                                // code.
                                target = latest ?? recordStore.CreateRecord(baseUrl, instanceId, deviceId, key.Fingerprint, code, reason);
                            }

                            // Recorded before the request is sent; the list later needs this
                            // intent to activate an approved request.
                            authorizationStore.BeginRecovery(target.Yq, baseUrl, grants);
                            Dictionary<string, object> response = await licenseClient.RecoverDeviceAsync(key, deviceId, code, target.Yq, target.Yr, cancellation.Token);
                            // The reply is saved before any UI change, so it is kept even if the
                            // form has been closed.
                            recordStore.SaveResult(target, response);
                            submitted = true;
                            if (!IsDisposed)
                            {
                                codeBox.Clear();
                                reapplyCheck.Checked = false;
                                statusLabel.Text = "恢复申请已保存。" + DescribeStatus(RequireString(response, "status")) + "。审核状态会自动更新。";
                                MessageNotifier.ShowToast(this, "恢复申请已保存，等待后台审核");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        // Consent is unchecked and shown so the next attempt registers only after
                        // the user ticks it.
                        if (ex is RecoveryStateException)
                        {
                            consentCheck.Checked = false;
                            consentCheck.Visible = true;
                        }
                        // ServiceException and RecoveryStateException texts are shown as they are;
                        // anything else gets a message advising to click again, which looks up the
                        // saved record.
                        statusLabel.Text = ex is ServiceException || ex is RecoveryStateException ? ex.Message : "暂时无法确认申请结果。请稍后再次点击申请恢复，系统会继续查询原申请。";
                        MessageNotifier.ShowMessageBox(this, "恢复申请未确认", statusLabel.Text);
                    }
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    SetBusy(false);
                    if (submitted)
                    {
                        // Posted via BeginInvoke so the refresh starts after this method has
                        // finished and busy is cleared.
                        BeginInvoke(new Action(RefreshAfterSubmit));
                    }
                }
            }
        }

        /// <summary>
        /// async void because it is posted as an Action; RefreshRecoveryListAsync catches its own
        /// errors.
        /// </summary>
        private async void RefreshAfterSubmit()
        {
            if (IsDisposed)
            {
                return;
            }
            await RefreshRecoveryListAsync(true);
        }

        /// <summary>
        /// Runs on a pool thread and touches no controls; it returns entries and a new tracker for
        /// the UI to apply. Any exception, including one from a single record's status query,
        /// aborts the whole list.
        /// </summary>
        private async Task<RecoveryListResult> FetchRecoveryListAsync(string baseUrl)
        {
            var result = new RecoveryListResult { Tracker = new RevisionTracker(baseUrl) };
            using (var client = new ApiClient(new ApiEndpoint(baseUrl, false)))
            {
                Dictionary<string, object> info = await client.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, cancellation.Token);
                string instanceId = RequireString(info, "instance_id");
                cancellation.Token.ThrowIfCancellationRequested();
                // Records are kept per device key; a device without one has no saved request.
                if (!DeviceKey.Exists(instanceId))
                {
                    return result;
                }
                using (DeviceKey key = DeviceKey.LoadExistingDevice(instanceId))
                {
                    foreach (RecoveryRecordStore.RecoveryRecord record in recordStore.GetRecords(instanceId, key.Fingerprint))
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        // Records for other endpoints are left out of both the list and the
                        // tracker.
                        if (record.Endpoint != baseUrl)
                        {
                            continue;
                        }

                        Dictionary<string, object> saved = recordStore.ReadResult(record);
                        if (saved == null)
                        {
                            // Records with no saved reply count as not pending, so on their own
                            // they don't keep the timer running.
                            result.Tracker.Record(record.YR, record.YS, false);
                            result.Entries.Add(new RecoveryEntry
                            {
                                Record = record,
                                Message = "提交结果未确认，请沿用原码和原因重试。"
                            });
                            continue;
                        }

                        Dictionary<string, object> statusResult = await new ApplicationClient(client, instanceId, key.Fingerprint, key.SignSha256).QueryRecoveryStatusAsync(RequireString(saved, "application_id"), RequireString(saved, "query_token"), cancellation.Token);
                        string status = RequireString(statusResult, "status");
                        string message = DescribeStatus(status);
                        // Only pending counts toward HasPending, which keeps polling alive.
                        result.Tracker.Record(record.YR, record.YS, status == "pending");
                        // Approved requests are activated only when a recovery intent exists for
                        // the record; others just show the approved text.
                        if (status == "approved" && authorizationStore.HasRecoveryIntentFor(record.Yq, baseUrl))
                        {
                            object licenseValue;
                            statusResult.TryGetValue("license_id", out licenseValue);
                            string licenseId = licenseValue as string;
                            // Without a license_id the user is sent to finish activation in
                            // authorization management.
                            if (licenseId == null)
                            {
                                message = "审核已通过。请返回“授权管理”，输入原授权码恢复使用。";
                            }
                            else
                            {
                                new AccessCredential(instanceId, licenseId, record.Yp, 1L);
                                Dictionary<string, object> activation = await new LicenseClient(client, instanceId).SendFingerprintRequestAsync(key, record.Yp, licenseId, cancellation.Token);
                                ServiceException.ValidateSession(activation);
                                var snapshot = new LicenseSnapshot(instanceId, JsonHelper.B(activation, "authorization"));
                                // The activation must match the record's Yp and the license id;
                                // otherwise IOException.
                                if (snapshot.es.eJ != record.Yp || snapshot.es.ei != licenseId)
                                {
                                    throw new IOException("恢复授权不匹配");
                                }
                                using (var session = new ApiSession(client, key, snapshot.es, activation, false))
                                {
                                    Dictionary<string, object> current = await session.A("GET", "/v2/licenses/current", null, cancellation.Token);
                                    new LicenseSnapshot(instanceId, current).A(snapshot.es, session.A());
                                    cancellation.Token.ThrowIfCancellationRequested();
                                    // The success text replaces the approved text only when
                                    // ValidateRecoveryRevision returns true.
                                    if (authorizationStore.ValidateRecoveryRevision(record.Yq, baseUrl, JsonHelper.A(current, "provider_id"), JsonHelper.A(current, "provider_type"), snapshot.es))
                                    {
                                        message = "审核通过，原授权已恢复使用。";
                                    }
                                }
                            }
                        }

                        result.Entries.Add(new RecoveryEntry
                        {
                            Record = record,
                            Message = message
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The fetch runs through Task.Run and the await resumes on the UI thread, where the list,
        /// tracker and timer are updated only if the form is still open and not cancelled.
        /// </summary>
        private async Task RefreshRecoveryListAsync(bool showOverlay = true)
        {
            if (this.busy || IsDisposed || cancellation.IsCancellationRequested)
            {
                return;
            }
            SetBusy(true, showOverlay);
            this.statusLabel.Text = "正在查询保存的恢复申请…";
            try
            {
                try
                {
                    string baseUrl = new ApiEndpoint("https://api.licensing.example", false).eM.AbsoluteUri.TrimEnd('/');
                    // Passing the token means a cancellation before the task starts cancels it
                    // instead of running the fetch.
                    RecoveryListResult result = await Task.Run(() => FetchRecoveryListAsync(baseUrl), cancellation.Token);
                    if (!IsDisposed && !cancellation.IsCancellationRequested)
                    {
                        // The tracker is swapped in first, so the SetBusy call in the finally
                        // re-evaluates submit against the new data.
                        revisionTracker = result.Tracker;
                        entriesList.Items.Clear();
                        foreach (RecoveryEntry entry in result.Entries)
                        {
                            entriesList.Items.Add(entry);
                        }
                        statusLabel.Text = result.Entries.Count == 0 ? "本设备没有保存的恢复申请，填写原码和原因后申请，后台审核。" : "审核状态已自动更新；原套餐期限和已用额度保留。";
                        // Polling continues only while some request is pending; e.g. one pending
                        // and one rejected keeps the timer on, all approved stops it.
                        if (result.Tracker.HasPending)
                        {
                            pollTimer.Start();
                        }
                        else
                        {
                            pollTimer.Stop();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed && !cancellation.IsCancellationRequested)
                    {
                        statusLabel.Text = ex is ServiceException ? ex.Message : "暂时无法查询审核结果，系统会自动重试，已提交的申请会保留。";
                        // Failures restart the timer so the query is retried a minute later.
                        pollTimer.Start();
                    }
                }
            }
            finally
            {
                // Skipped after close, so a disposed form's controls and overlay aren't touched.
                if (!IsDisposed && !cancellation.IsCancellationRequested)
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// ListBox shows each item through ToString, so Message is the displayed line;
        /// SelectionMode.None makes the list display-only.
        /// </summary>
        private sealed class RecoveryEntry
        {
            internal RecoveryRecordStore.RecoveryRecord Record;
            internal string Message;

            public override string ToString ()
            {
                return this.Message;
            }
        }

        /// <summary>
        /// Tracker is built during the fetch and replaces revisionTracker only when the fetch
        /// succeeds.
        /// </summary>
        private sealed class RecoveryListResult
        {
            internal RevisionTracker Tracker;
            internal readonly List<RecoveryEntry> Entries = new List<RecoveryEntry>();
        }
    }
}
