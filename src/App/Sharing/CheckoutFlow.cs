/*
 * Runs the purchase and free-trial activation flow for a universal license paid through WeChat
 * Native pay, and keeps the in-progress order in OrderRecoveryStore so it survives restarts. A 200
 * ms WinForms timer calls PollAsync. While this process owns the foreground window, PollAsync
 * calls ResolveOrderAsync, and the purchase, trial and copy-button actions reach the same method.
 * ResolveOrderAsync loads the stored state under the store lock and creates or reloads the pending
 * order through ResolveInstanceAsync and LoadSessionAsync. ProcessOrderStatusAsync then branches
 * on the server state, which may open the QR payment window or run ActivateLicenseAsync. The
 * resolving, checking and copying flags keep these paths from overlapping, and UpdateStatus pushes
 * the resulting text and copy-button visibility to the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace App.Sharing
{
    /// <summary>
    /// Owns the polling timer, the cancellation source and the payment window. Dispose runs when
    /// the owner form closes; it stops the timer, cancels outstanding requests and closes the
    /// window.
    /// </summary>
    internal sealed class CheckoutFlow : IDisposable
    {
        private const string CheckoutSessionsPath = "/v2/checkout/sessions";
        /// <summary>
        /// Used as the payment_channel value stored in pending purchases and sent to the server. It
        /// is also the key read from the checkout availability response.
        /// </summary>
        private const string WeChatNativeChannel = "wechat_native";
        private const string WeChatPayUnavailableMessage = "微信扫码支付暂未开放，请稍后再试。";
        private const string DirectTrialUnavailableMessage = "客户端直接试用暂未开放。";
        private readonly Form ownerForm;
        private readonly DownloadQueue downloadQueue;
        private readonly string dataDirectory;
        private readonly OrderRecoveryStore orderStore;
        private readonly global::App.Media.AuthorizationStore authorizationStore;
        private readonly Action onActivated;
        private readonly Action onReturnToPage;
        private readonly Func<bool> confirmActivation;
        /// <summary>
        /// Cancelled once, by Dispose. Network calls and the activation wait loop pass its token,
        /// so work in flight stops when the owner closes.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Ticks every 200 ms on the UI thread once the owner form has been shown. Each tick runs
        /// PollAsync, which is where all scheduled checks begin.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// Monotonic clock shared by every deadline below, such as nextCheckAt, nextRefreshAt,
        /// qrExpiresAt and licenseCheckedAt. Those values are milliseconds elapsed since
        /// construction, not wall-clock time.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Compared in IsForeground with the process that owns the foreground window. The unchecked
        /// cast keeps the bits of the int id as the uint that GetWindowThreadProcessId reports.
        /// </summary>
        private readonly uint processId = unchecked((uint)Process.GetCurrentProcess().Id);
        /// <summary>
        /// Exposed through OrderStatus. UpdateStatus shows it only while statusText is non-empty.
        /// </summary>
        private readonly Label statusLabel = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Visible = false
        };
        /// <summary>
        /// Set while a ResolveOrderAsync pass runs, so ActivateOrderAsync and CopyLicenseCodeAsync
        /// can await that pass before starting their own. That pass's finally block completes it
        /// and sets the field back to null.
        /// </summary>
        private TaskCompletionSource<bool> resolveCompletion;
        private Button copyButton;
        private Action authorizationChanged;
        private Form paymentWindow;
        private PictureBox qrPicture;
        private Label paymentStatusLabel;
        private Button retryButton;
        /// <summary>
        /// resolving guards ResolveOrderAsync against re-entry. checking and copying mark
        /// user-started activation and copy operations, and PollAsync skips its tick while any of
        /// the three is set.
        /// </summary>
        private bool resolving;
        private bool checking;
        private bool copying;
        /// <summary>
        /// Foreground state seen on the previous tick. A change from false to true requests a full
        /// recheck and clears the cached license.
        /// </summary>
        private bool wasForeground;
        private bool refreshRequested;
        private bool disposed;
        /// <summary>
        /// hasPending mirrors whether the stored state holds a pending order and decides whether
        /// nextCheckAt is scheduled at all. awaitingActivation stops timed order checks once an
        /// order is delivered but not yet activated.
        /// </summary>
        private bool hasPending;
        private bool awaitingActivation;
        private bool activating;
        private bool licenseRefreshEnabled;
        /// <summary>
        /// Set after a successful activation of an order that was started from the owner form.
        /// PollAsync consumes it and may call onReturnToPage.
        /// </summary>
        private bool returnToPagePending;
        /// <summary>
        /// Deadlines and start times are in clock milliseconds. licenseExpiresAt and
        /// licenseServerTime come from the server, and UpdateStatus treats their difference as
        /// seconds.
        /// </summary>
        private long nextCheckAt;
        private long nextRefreshAt;
        private long lastCheckStartedAt;
        private long paymentWindowShownAt;
        private long qrExpiresAt;
        private long licenseExpiresAt;
        private long licenseServerTime;
        private long licenseCheckedAt;
        /// <summary>
        /// License details cached for the copy button. ClearLicense empties them, which hides the
        /// button at the next UpdateStatus.
        /// </summary>
        private string licenseCode = "";
        private string licenseId = "";
        private string statusText = "";
        /// <summary>
        /// Last checkout state of a purchase order; trial states are never written here.
        /// UpdateStatus shows the QR image only while this is awaiting_payment.
        /// </summary>
        private string orderState = "";

        /// <summary>
        /// These Win32 calls are used only by IsForeground, to find which process owns the active
        /// window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Raised after a successful activation. The accessors add and remove handlers with a
        /// compare-exchange loop: each pass combines the value it read, then retries if another
        /// thread replaced the field in between, so concurrent subscribers are not lost.
        /// </summary>
        internal event Action AuthorizationChanged
        {
            add
            {
                var handler = this.authorizationChanged;
                Action handler2;
                do
                {
                    handler2 = handler;
                    var value2 = (Action) Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.authorizationChanged, value2, handler2);
                } while ((object) handler != handler2);
            }
            remove
            {
                var handler = this.authorizationChanged;
                Action handler2;
                do
                {
                    handler2 = handler;
                    var value2 = (Action) Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.authorizationChanged, value2, handler2);
                } while ((object) handler != handler2);
            }
        }

        /// <summary>
        /// True only while ActivateLicenseAsync is inside its try block, from before the first
        /// download-queue call until its finally block.
        /// </summary>
        internal bool Activating => this.activating;

        /// <summary>
        /// The owner's Shown event starts polling and its FormClosed event disposes this instance,
        /// so no checks run before the form is visible or after it closes. Grants are kept in
        /// universal-authorizations.json in dataDirectory, next to the order store.
        /// </summary>
        internal CheckoutFlow(
            Form owner,
            string dataDirectory,
            DownloadQueue downloadQueue,
            Func<bool> confirmActivation,
            Action onActivated,
            Action onReturnToPage = null)
        {
            this.ownerForm = owner;
            this.dataDirectory = dataDirectory;
            this.downloadQueue = downloadQueue;
            this.confirmActivation = confirmActivation;
            this.onActivated = onActivated;
            this.onReturnToPage = onReturnToPage;
            this.orderStore = new OrderRecoveryStore(dataDirectory);
            this.authorizationStore = new global::App.Media.AuthorizationStore(Path.Combine(dataDirectory, "universal-authorizations.json"));
            this.timer.Tick += this.OnTimerTick;
            owner.Shown += this.OnOwnerShown;
            owner.FormClosed += this.OnOwnerClosed;
        }

        internal Control OrderStatus => this.statusLabel;

        /// <summary>
        /// Attaches the copy button and hides it until a license is cached. It enables periodic
        /// license refresh and sets nextRefreshAt to 0, so the next eligible tick refreshes at
        /// once. When the button is disposed, refresh stops and the cache is cleared, but only if
        /// it is still the attached button; disposing a replaced button therefore leaves its
        /// successor alone.
        /// </summary>
        internal void A(Button button)
        {
            this.copyButton = button;
            this.copyButton.Visible = false;
            this.licenseRefreshEnabled = true;
            this.nextRefreshAt = 0L;
            this.ClearLicense();
            button.Click += async (sender, e) => await this.CopyLicenseCodeAsync(button);
            button.Disposed += (sender, e) =>
            {
                if (this.copyButton == button)
                {
                    this.copyButton = null;
                    this.licenseRefreshEnabled = false;
                    this.ClearLicense();
                }
            };
        }

        /// <summary>
        /// Returns the grant whose ProviderId is universal, or null if there is none.
        /// SingleOrDefault throws if more than one such grant is stored; UpdateStatus catches that
        /// and treats it as no grant.
        /// </summary>
        private global::App.Media.AuthorizationStore.PlatformGrant GetUniversalGrant()
        {
            var grants = this.authorizationStore.GetGrants();
            return grants.SingleOrDefault(grant => grant.ProviderId == "universal");
        }

        /// <summary>
        /// Returns null both when the key is missing and when its value is not a nested dictionary,
        /// so callers handle a malformed entry like an absent one.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(
            Dictionary<string, object> source,
            string key)
        {
            object value;
            if (!source.TryGetValue(key, out value))
            {
                return null;
            }
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Accepts exactly 32 lowercase hex characters, the form NewOperationId produces. An
        /// upper-case id, or one with dashes, throws IOException. Server order ids, instance ids
        /// and operation ids are checked this way before they are compared or put into request
        /// paths.
        /// </summary>
        private static string ReadOrderId(
            Dictionary<string, object> source,
            string key)
        {
            var text = JsonHelper.A(source, key);
            if (!Regex.IsMatch(text, "\\A[0-9a-f]{32}\\z"))
            {
                throw new IOException("订单编号不合法");
            }
            return text;
        }

        private static string NewOperationId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Produces a 32-byte random secret as unpadded base64url. 32 bytes encode to 44 base64
        /// characters ending in one '=', which is trimmed to leave 43, and '+' and '/' become '-'
        /// and '_'. The secret is stored with the pending purchase and sent in the Authorization
        /// header of that order's session requests.
        /// </summary>
        private static string NewCredential()
        {
            var array = new byte[32];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(array);
            }
            return Convert.ToBase64String(array).TrimEnd(new char[]
            {
                '='
            }).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// A null body becomes an empty payload, as the GET requests use.
        /// </summary>
        private static byte[] SerializeBody(Dictionary<string, object> body)
        {
            if (body == null)
            {
                return new byte[0];
            }
            return Encoding.UTF8.GetBytes(JsonHelper.A(body));
        }

        /// <summary>
        /// Refuses to send unless this process is in the foreground, throwing
        /// OperationCanceledException; ResolveOrderAsync reports that like any other failure. The
        /// pending order's credential goes in an Authorization header of the form "Checkout
        /// &lt;credential&gt;", and a fresh ApiClient is created and disposed for each call.
        /// </summary>
        private async Task<Dictionary<string, object>> SendRequestAsync(
            string method,
            string path,
            Dictionary<string, object> pending,
            Dictionary<string, object> body = null)
        {
            if (!this.IsForeground())
            {
                throw new OperationCanceledException();
            }
            using (var client = new global::App.Media.ApiClient(new global::App.Media.ApiEndpoint("https://api.licensing.example", false)))
            {
                return await client.A(
                    method,
                    path,
                    SerializeBody(body),
                    bytes => new Dictionary<string, string>
                    {
                        {
                            "Authorization",
                            "Checkout " + JsonHelper.A(pending, "credential")
                        }
                    },
                    this.cancellation.Token);
            }
        }

        /// <summary>
        /// Trial orders carry kind=trial. Purchase orders built by ResolveInstanceAsync have no
        /// kind field.
        /// </summary>
        private static bool IsTrial(Dictionary<string, object> pending)
        {
            return JsonHelper.A(pending, "kind") == "trial";
        }

        /// <summary>
        /// Asks the server whether the trial entry or the WeChat checkout entry is open. For
        /// checkout, a missing wechat_native key means closed. For trial, a missing enabled key
        /// falls through to the type check and throws. Any non-boolean value throws IOException,
        /// and the three listed service reasons count as closed rather than as errors.
        /// </summary>
        private async Task<bool> CheckAvailabilityAsync(bool trial)
        {
            try
            {
                using (var client = new global::App.Media.ApiClient(new global::App.Media.ApiEndpoint("https://api.licensing.example", false)))
                {
                    var response = await client.A(
                        "GET",
                        trial ? "/v2/trial/availability" : "/v2/checkout/availability",
                        new byte[0],
                        null,
                        this.cancellation.Token);
                    object enabled;
                    if (!response.TryGetValue(trial ? "enabled" : WeChatNativeChannel, out enabled) && !trial)
                    {
                        return false;
                    }
                    if (!(enabled is bool))
                    {
                        throw new IOException("订单入口配置不合法");
                    }
                    return (bool) enabled;
                }
            }
            catch (ServiceException ex)
            {
                if (ex.Reason == "checkout_disabled" ||
                    ex.Reason == "route_not_found" ||
                    ex.Reason == "session_required")
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Foreground here means three things: not disposed, the thread lookup for the foreground
        /// window succeeded (a nonzero result), and that window belongs to this process. Most
        /// network steps recheck this, so switching to another application aborts or postpones
        /// work.
        /// </summary>
        private bool IsForeground()
        {
            uint foregroundProcessId;
            return !this.disposed &&
                   GetWindowThreadProcessId(
                       GetForegroundWindow(),
                       out foregroundProcessId) != 0 &&
                   foregroundProcessId == this.processId;
        }

        /// <summary>
        /// Chooses at most one resolve pass per tick, in priority order: a recheck requested by
        /// regaining focus, then a due order check (skipped while a delivered order awaits
        /// activation), then a due license refresh. It returns early when the process is not in the
        /// foreground or another operation is running, so passes never overlap.
        /// </summary>
        private async Task PollAsync()
        {
            bool foreground = this.IsForeground();
            // On regaining focus the next pass resets awaitingActivation and forces a license
            // refresh. The order or the active license may have changed while the process was in
            // the background.
            if (foreground && !this.wasForeground)
            {
                this.refreshRequested = true;
                this.nextRefreshAt = 0L;
                this.ClearLicense();
            }
            this.wasForeground = foreground;
            if (!foreground || this.resolving || this.checking || this.copying)
            {
                return;
            }
            if (this.refreshRequested)
            {
                this.refreshRequested = false;
                this.awaitingActivation = false;
                // form is null here, so ResolveOrderAsync only reloads an existing pending order
                // and never creates one.
                await this.ResolveOrderAsync(null, false, false);
            }
            else if (this.clock.ElapsedMilliseconds >= this.nextCheckAt && !this.awaitingActivation)
            {
                await this.ResolveOrderAsync(null, false, false);
            }
            else if (this.licenseRefreshEnabled && this.clock.ElapsedMilliseconds >= this.nextRefreshAt)
            {
                // licenseOnly pass: order handling is skipped and only the cached license is
                // refreshed.
                await this.ResolveOrderAsync(null, true, false);
            }
            this.UpdateStatus();
            // The return callback runs once after a successful activation, when the owner form is
            // enabled again and no copy button is attached. With a copy button attached, the
            // pending flag is just cleared.
            if (this.returnToPagePending && this.IsForeground() &&
                (this.copyButton != null || this.ownerForm.Enabled))
            {
                this.returnToPagePending = false;
                if (this.copyButton == null && this.onReturnToPage != null)
                {
                    this.onReturnToPage();
                }
            }
        }

        /// <summary>
        /// Starts a purchase from the given form. The overload below starts a trial and reuses the
        /// caller's overlay.
        /// </summary>
        internal Task A(Form form)
        {
            return this.ActivateOrderAsync(form, false);
        }

        internal Task A(
            Form form,
            BusyOverlay overlay)
        {
            return this.ActivateOrderAsync(form, true, overlay);
        }

        /// <summary>
        /// Shows a busy overlay, either the caller's or a temporary one on form. It waits for any
        /// pass already in flight before running its own, because ResolveOrderAsync returns at once
        /// while resolving is set. The checking flag blocks the copy button and timer polling
        /// meanwhile, and finally clears it even on failure.
        /// </summary>
        private async Task ActivateOrderAsync(
            Form form,
            bool trial,
            BusyOverlay overlay = null)
        {
            if (this.disposed || this.checking || this.copying ||
                form.IsDisposed || !this.IsForeground())
            {
                return;
            }
            this.checking = true;
            try
            {
                using (BusyOverlay ownOverlay = overlay == null ? new BusyOverlay(form) : null)
                {
                    BusyOverlay activeOverlay = overlay ?? ownOverlay;
                    using (BusyOverlay.BusyToken busyToken = activeOverlay.A(
                        trial ? "正在领取并激活试用，请稍候…" : "正在核对订单，请稍候…",
                        null))
                    {
                        if (this.resolveCompletion != null)
                        {
                            await this.resolveCompletion.Task;
                        }
                        // State can change during the wait, so the disposal and foreground checks
                        // are repeated.
                        if (!this.disposed && !form.IsDisposed && this.IsForeground())
                        {
                            await this.ResolveOrderAsync(
                                form,
                                false,
                                false,
                                trial,
                                activeOverlay,
                                busyToken);
                        }
                    }
                }
            }
            finally
            {
                this.checking = false;
            }
        }

        /// <summary>
        /// Disables the button and changes its text while copying. After any running pass finishes,
        /// it runs a forced license-only refresh with copyCode set, so the clipboard gets a code
        /// verified just now. finally restores the button unless it was disposed meanwhile.
        /// </summary>
        private async Task CopyLicenseCodeAsync(Button button)
        {
            if (this.disposed || this.copying || this.checking || !this.IsForeground())
            {
                return;
            }
            this.copying = true;
            button.Enabled = false;
            button.Text = "正在复制…";
            try
            {
                if (this.resolveCompletion != null)
                {
                    await this.resolveCompletion.Task;
                }
                if (!this.disposed && !button.IsDisposed)
                {
                    await this.ResolveOrderAsync(
                        button.FindForm(),
                        true,
                        true);
                }
            }
            finally
            {
                this.copying = false;
                if (!button.IsDisposed)
                {
                    button.Text = "复制授权码";
                    button.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Single entry point for checking and advancing an order, serialized by the resolving
        /// flag: a call made while another runs returns immediately. licenseOnly skips order
        /// handling. A non-null form means a user action that may create an order and show dialogs.
        /// copyCode copies the cached code afterwards. The resulting message becomes statusText,
        /// and finally reschedules nextCheckAt.
        /// </summary>
        private async Task ResolveOrderAsync(
            Form form,
            bool licenseOnly,
            bool copyCode,
            bool trial = false,
            BusyOverlay overlay = null,
            BusyOverlay.BusyToken busyToken = null)
        {
            if (this.disposed || this.resolving)
            {
                return;
            }
            this.resolving = true;
            // RunContinuationsAsynchronously keeps waiters from resuming inline inside the finally
            // block while resolving is still being reset.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.resolveCompletion = completion;
            if (!licenseOnly)
            {
                // The next scheduled check is timed from when this pass started, not from when it
                // ended.
                this.lastCheckStartedAt = this.clock.ElapsedMilliseconds;
            }
            bool isTrial = false;
            string message = "";
            try
            {
                try
                {
                    // The stored state is read and written only under the store lock, which stays
                    // held across the awaits. State is saved after each change, so an interrupted
                    // pass leaves the last consistent order record.
                    using (this.orderStore.AcquireLock())
                    {
                        Dictionary<string, object> state = this.orderStore.Load();
                        Dictionary<string, object> pending = GetDictionary(state, "pending");
                        // A purchase pending without a payment_channel is not continued here. It
                        // is moved into retired_purchases, keyed by its operation id (which must
                        // pass ReadOrderId), and pending is removed so a new order can start.
                        if (pending != null && !IsTrial(pending) &&
                            JsonHelper.A(pending, "payment_channel").Length == 0)
                        {
                            Dictionary<string, object> retired = GetDictionary(state, "retired_purchases") ??
                                new Dictionary<string, object>();
                            retired[ReadOrderId(pending, "operation")] = pending;
                            state["retired_purchases"] = retired;
                            state.Remove("pending");
                            this.orderStore.Save(state);
                            pending = null;
                        }
                        this.hasPending = pending != null;
                        // Order handling runs for user actions, or when a pending order exists. A
                        // timer pass with nothing pending does no order network work.
                        if (!licenseOnly && (form != null || pending != null))
                        {
                            // Only user actions reach order creation, since form can be null here
                            // only when pending exists.
                            if (pending == null)
                            {
                                if (!await this.CheckAvailabilityAsync(trial))
                                {
                                    // A closed entry ends the pass with the matching unavailable
                                    // message; nothing is stored.
                                    message = trial ? DirectTrialUnavailableMessage : WeChatPayUnavailableMessage;
                                    return;
                                }
                                if (!this.IsForeground() || form.IsDisposed)
                                {
                                    return;
                                }
                                // from_my_page records whether the order began on the owner form
                                // and later sets returnToPagePending. The new order is saved
                                // before any session request, so a later pass reuses its operation
                                // id instead of making another.
                                pending = await this.ResolveInstanceAsync(trial);
                                pending["from_my_page"] = form == this.ownerForm;
                                state["pending"] = pending;
                                this.orderStore.Save(state);
                                this.hasPending = true;
                            }
                            else if (form != null && trial != IsTrial(pending))
                            {
                                message = trial ?
                                    "请先处理待办购买订单。" :
                                    "请先处理待激活的免费试用。";
                                return;
                            }
                            isTrial = IsTrial(pending);
                            Dictionary<string, object> session;
                            try
                            {
                                session = await this.LoadSessionAsync(state, pending);
                            }
                            catch (ServiceException ex)
                            {
                                // Trial already claimed on this device: the pending trial is
                                // discarded and awaitingActivation cleared. The overlay token is
                                // disposed before the information box is shown.
                                if (IsTrial(pending) && ex.Reason == "native_trial_already_used")
                                {
                                    state.Remove("pending");
                                    this.orderStore.Save(state);
                                    this.hasPending = false;
                                    this.awaitingActivation = false;
                                    if (busyToken != null)
                                    {
                                        busyToken.Dispose();
                                    }
                                    if (form != null && !form.IsDisposed && this.IsForeground())
                                    {
                                        MessageBox.Show(
                                            form,
                                            "此设备已领取过免费试用。",
                                            "免费试用",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Asterisk);
                                    }
                                    return;
                                }
                                // Trial entry turned off on the server: the pending trial is
                                // dropped and the unavailable message is reported.
                                if (IsTrial(pending) && ex.Reason == "native_trial_disabled")
                                {
                                    state.Remove("pending");
                                    this.orderStore.Save(state);
                                    this.hasPending = false;
                                    message = DirectTrialUnavailableMessage;
                                    return;
                                }
                                // An order that never received a server id is discarded when
                                // checkout is off, so it does not block later attempts. Once an id
                                // exists, the error propagates and the order is kept.
                                if (!pending.ContainsKey("id") &&
                                    (ex.Reason == "checkout_disabled" ||
                                     ex.Reason == "route_not_found" ||
                                     ex.Reason == "wechat_pay_not_configured"))
                                {
                                    state.Remove("pending");
                                    this.orderStore.Save(state);
                                    this.hasPending = false;
                                    message = isTrial ? DirectTrialUnavailableMessage : WeChatPayUnavailableMessage;
                                    return;
                                }
                                throw;
                            }
                            // Purchases close the overlay before confirmation dialogs and the QR
                            // window. Trials pass the token on, so activation decides when to
                            // close it.
                            if (!isTrial && busyToken != null)
                            {
                                busyToken.Dispose();
                            }
                            message = await this.ProcessOrderStatusAsync(
                                state,
                                pending,
                                session,
                                form,
                                overlay,
                                isTrial ? busyToken : null);
                        }
                        // A license refresh runs when explicitly requested, or on timer passes
                        // when nextRefreshAt has come due.
                        if (licenseOnly || (form == null && this.clock.ElapsedMilliseconds >= this.nextRefreshAt))
                        {
                            await this.RefreshLicenseAsync(state, copyCode);
                        }
                        // Copying happens after the refresh above, so licenseCode is empty if that
                        // verification failed. SetDataObject retries up to 5 times, 100 ms apart,
                        // and ExternalException from a busy clipboard is caught here rather than
                        // failing the pass.
                        if (copyCode && !this.disposed && (form == null || !form.IsDisposed))
                        {
                            Form target = form ?? this.ownerForm;
                            if (this.licenseCode.Length == 0)
                            {
                                if (this.IsForeground())
                                {
                                    global::App.Media.Dialogs.A(target, "");
                                }
                            }
                            else
                            {
                                try
                                {
                                    Clipboard.SetDataObject(this.licenseCode, true, 5, 100);
                                    if (this.IsForeground())
                                    {
                                        global::App.Media.Dialogs.A(target, "");
                                    }
                                }
                                catch (ExternalException)
                                {
                                    if (this.IsForeground())
                                    {
                                        global::App.Media.Dialogs.A(target, "");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // License-only failures clear the cache and, for copy requests, tell the user.
                    // Order failures become a status message; the generic one is replaced when a
                    // delivered order is already waiting for activation.
                    var serviceError = ex as ServiceException;
                    if (licenseOnly)
                    {
                        this.ClearLicense();
                        if (copyCode && this.IsForeground() &&
                            (form == null || !form.IsDisposed))
                        {
                            global::App.Media.Dialogs.A(
                                form ?? this.ownerForm,
                                "授权暂不可复制，请稍后重试。");
                        }
                    }
                    else if (serviceError != null &&
                             serviceError.Reason == "wechat_pay_closure_pending")
                    {
                        message = "付款码已到期，正在核对原单。";
                    }
                    else if (serviceError != null &&
                             (serviceError.Reason == "wechat_pay_not_configured" ||
                              serviceError.Reason == "wechat_pay_unavailable"))
                    {
                        message = "微信支付暂时无法连接，请稍后继续本单。";
                    }
                    else
                    {
                        // awaitingActivation is still true here when a delivered order's
                        // activation attempt failed, so the message says payment or trial
                        // succeeded but activation is pending.
                        message = this.awaitingActivation ?
                            (trial ? "试用已领取，待激活。" : "已付款，待激活。请重新核对本单。") :
                            "订单暂时无法核对，请稍后重试。";
                    }
                }
            }
            finally
            {
                // Runs on every exit path. The token is disposed, the resolve lock released and
                // waiters woken before the status and schedule are updated.
                if (busyToken != null)
                {
                    busyToken.Dispose();
                }
                this.resolving = false;
                this.resolveCompletion = null;
                completion.TrySetResult(true);
                if (!licenseOnly)
                {
                    this.statusText = message;
                    // With a pending order, the next check is 10 s after the base time, or 3 s
                    // while the payment window is open; with nothing pending, long.MaxValue turns
                    // timed checks off. Purchases use the later of pass start and last window
                    // change: pass at 50000 ms and window shown at 52000 ms and still open gives
                    // 55000 ms. Trials use now.
                    long baseTime = isTrial ?
                        this.clock.ElapsedMilliseconds :
                        Math.Max(this.lastCheckStartedAt, this.paymentWindowShownAt);
                    this.nextCheckAt = this.hasPending ?
                        baseTime + (this.paymentWindow == null ? 10000L : 3000L) :
                        long.MaxValue;
                }
                if (!this.disposed)
                {
                    this.UpdateStatus();
                    // Dialogs appear only for user actions and only when no payment window is
                    // open; an open window shows the message in its own label instead.
                    if (form != null && !form.IsDisposed &&
                        message.Length != 0 && this.paymentWindow == null)
                    {
                        global::App.Media.Dialogs.A(form, message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new pending order after reading the server instance id from /v2/info.
        /// knownInstance is true when the instance was recorded locally or an existing grant is
        /// bound to it. Only an unknown instance that passes IsFirstActivationCompatible may create
        /// a device key. Both kinds record the current grant revision, so activation can detect a
        /// grant change.
        /// </summary>
        private async Task<Dictionary<string, object>> ResolveInstanceAsync(bool trial)
        {
            using (var client = new global::App.Media.ApiClient(new global::App.Media.ApiEndpoint("https://api.licensing.example", false)))
            {
                var info = await client.A("GET", "/v2/info", new byte[0], null, this.cancellation.Token);
                string instanceId = ReadOrderId(info, "instance_id");
                var grant = this.GetUniversalGrant();
                bool knownInstance = new global::App.Media.an(this.dataDirectory).B(instanceId) ||
                    this.authorizationStore.GetGrants().Any(item => item.Binding.XA.eI == instanceId);
                string fingerprint = "";
                bool allowCreate = !knownInstance && global::App.Media.TpmKeyProvisioner.IsFirstActivationCompatible(info);
                if (trial)
                {
                    string hint = global::App.Media.WindowsDeviceIdentity.ComputeCachedRecoveryHint(instanceId);
                    string anchor = global::App.Media.WindowsDeviceIdentity.ComputeTrialDeviceHash(instanceId);
                    // A trial cannot be claimed without the cached recovery hint.
                    if (string.IsNullOrEmpty(hint))
                    {
                        throw new IOException("无法核对试用设备");
                    }
                    // Trials obtain the device fingerprint inside DeviceEnrollment.A, creating the
                    // key only when allowCreate permits.
                    fingerprint = await DeviceEnrollment.A<string>(
                        instanceId,
                        this.cancellation.Token,
                        () => ReadDeviceFingerprint(instanceId, allowCreate));
                    return new Dictionary<string, object>
                    {
                        { "kind", "trial" },
                        { "operation", NewOperationId() },
                        { "instance", instanceId },
                        { "fingerprint", fingerprint },
                        { "anchor", anchor },
                        { "hint", hint },
                        { "revision", grant == null ? "" : grant.Revision }
                    };
                }
                // For a purchase, the fingerprint is read only if a key already exists. An empty
                // fingerprint is accepted for a new instance and filled in during activation, but
                // a known instance without one throws.
                if (DeviceKey.Exists(instanceId, allowCreate))
                {
                    using (DeviceKey key = DeviceKey.LoadExistingDevice(instanceId))
                    {
                        fingerprint = key.Fingerprint;
                    }
                }
                if (knownInstance && fingerprint.Length == 0)
                {
                    throw new IOException("原设备信息不可用");
                }
                return new Dictionary<string, object>
                {
                    { "operation", NewOperationId() },
                    { "credential", NewCredential() },
                    { "instance", instanceId },
                    { "payment_channel", WeChatNativeChannel },
                    { "fingerprint", fingerprint },
                    { "revision", grant == null ? "" : grant.Revision }
                };
            }
        }

        /// <summary>
        /// Loads the existing device key or, when allowCreate is set, creates one. With neither, it
        /// throws, so a known instance never gets a new key here.
        /// </summary>
        private static string ReadDeviceFingerprint(string instanceId, bool allowCreate)
        {
            bool exists = DeviceKey.Exists(instanceId, allowCreate);
            if (!exists && !allowCreate)
            {
                throw new IOException("原设备信息不可用");
            }
            using (DeviceKey key = exists ? DeviceKey.LoadExistingDevice(instanceId) : DeviceKey.CreateKey(instanceId, false, true))
            {
                return key.Fingerprint;
            }
        }

        /// <summary>
        /// Fetches the server state of the pending order and checks that it matches what was
        /// recorded. Trials do a signed challenge exchange with the device key. Purchases create
        /// the checkout session on the first call and reload it by id afterwards. Mismatches throw
        /// IOException, and new facts are saved. Each call also resets lastCheckStartedAt, which
        /// pushes back the next scheduled check.
        /// </summary>
        private async Task<Dictionary<string, object>> LoadSessionAsync(
            Dictionary<string, object> state,
            Dictionary<string, object> pending)
        {
            this.lastCheckStartedAt = this.clock.ElapsedMilliseconds;
            if (IsTrial(pending))
            {
                if (!this.IsForeground())
                {
                    throw new OperationCanceledException();
                }
                string instanceId = ReadOrderId(pending, "instance");
                string operationId = ReadOrderId(pending, "operation");
                using (var client = new global::App.Media.ApiClient(new global::App.Media.ApiEndpoint("https://api.licensing.example", false)))
                using (DeviceKey key = DeviceKey.LoadExistingDevice(instanceId))
                {
                    // The key loaded now must be the one whose fingerprint was recorded when the
                    // trial order was built.
                    if (key.Fingerprint != JsonHelper.A(pending, "fingerprint"))
                    {
                        throw new IOException("原设备身份不一致");
                    }
                    var licenseClient = new global::App.Media.LicenseClient(client, instanceId);
                    var request = new Dictionary<string, object>
                    {
                        { "platform", "windows" },
                        { "operation_id", operationId },
                        { "anchor", JsonHelper.A(pending, "anchor") },
                        { "spki", key.Spki }
                    };
                    // The challenge request carries the same fields plus purpose. recovery_hint is
                    // added only to the signed request that follows.
                    var challengeRequest = new Dictionary<string, object>(request)
                    {
                        { "purpose", "client_trial" }
                    };
                    var challenge = await licenseClient.EnrollWithChallengeAsync(challengeRequest, this.cancellation.Token);
                    request["recovery_hint"] = JsonHelper.A(pending, "hint");
                    var delivery = await licenseClient.SendSignedAsync(key, "client_trial", challenge, request, this.cancellation.Token);
                    // The delivery must echo the operation id and the expected app and sku, or the
                    // trial is rejected.
                    if (ReadOrderId(delivery, "id") != operationId ||
                        JsonHelper.A(delivery, "app") != "pansusu" ||
                        JsonHelper.A(delivery, "sku") != "trial")
                    {
                        throw new IOException("试用交付不一致");
                    }
                    // The operation id becomes the trial's order id the first time.
                    // ProcessOrderStatusAsync needs it to build its session path.
                    if (!pending.ContainsKey("id"))
                    {
                        pending["id"] = operationId;
                        this.orderStore.Save(state);
                    }
                    return delivery;
                }
            }
            string orderId = JsonHelper.A(pending, "id");
            Dictionary<string, object> session;
            if (orderId.Length == 0)
            {
                var body = new Dictionary<string, object>
                {
                    { "operation_id", ReadOrderId(pending, "operation") },
                    { "app", "pansusu" },
                    { "sku", "day" },
                    { "platform", "windows" }
                };
                // The channel is sent only when the pending order records one.
                if (pending.ContainsKey("payment_channel"))
                {
                    body["payment_channel"] = WeChatNativeChannel;
                }
                session = await this.SendRequestAsync("POST", CheckoutSessionsPath, pending, body);
            }
            else
            {
                session = await this.SendRequestAsync("GET", "/v2/checkout/sessions/" + ReadOrderId(pending, "id"), pending);
            }
            // On a reload the server must return the same id. On creation, its id, item name and
            // price are recorded so VerifySessionItem can compare later responses against them.
            string sessionId = ReadOrderId(session, "id");
            if (JsonHelper.A(session, "app") != "pansusu" ||
                JsonHelper.A(session, "sku") != "day" ||
                (orderId.Length != 0 && sessionId != orderId))
            {
                throw new IOException("订单归属不一致");
            }
            if (orderId.Length == 0)
            {
                var item = JsonHelper.B(session, "item");
                pending["id"] = sessionId;
                pending["name"] = JsonHelper.A(item, "name");
                pending["price_fen"] = JsonHelper.a(item, "price_fen");
            }
            // A download limit offered by the server is stored the first time it appears. State is
            // saved only when something new was recorded.
            long downloadLimit = VerifySessionItem(pending, session);
            bool storeLimit = downloadLimit > 0L && !pending.ContainsKey("download_limit");
            if (storeLimit)
            {
                pending["download_limit"] = downloadLimit;
            }
            if (orderId.Length == 0 || storeLimit)
            {
                this.orderStore.Save(state);
            }
            return session;
        }

        /// <summary>
        /// An absent limit returns 0. A present value must be a positive int or long, so zero,
        /// negative or non-integer values throw.
        /// </summary>
        private static long ReadDownloadLimit(Dictionary<string, object> source)
        {
            object value;
            if (!source.TryGetValue("download_limit", out value))
            {
                return 0L;
            }
            if ((!(value is int) && !(value is long)) || Convert.ToInt64(value) <= 0L)
            {
                throw new IOException("本单下载次数不合法");
            }
            return Convert.ToInt64(value);
        }

        /// <summary>
        /// Rejects an order that changed after the user saw it: payment channel, item name and
        /// price must equal what pending holds, and download limits must match when both sides have
        /// one. Returns the session's limit, or 0 if absent. For example, pending 5 with no session
        /// limit passes, while 5 against 3 throws.
        /// </summary>
        private static long VerifySessionItem(
            Dictionary<string, object> pending,
            Dictionary<string, object> session)
        {
            Dictionary<string, object> item = JsonHelper.B(session, "item");
            if (JsonHelper.A(pending, "payment_channel") != JsonHelper.A(session, "payment_channel"))
            {
                throw new IOException("本单付款方式已变化");
            }
            if (JsonHelper.A(item, "name") != JsonHelper.A(pending, "name") ||
                JsonHelper.a(item, "price_fen") != JsonHelper.a(pending, "price_fen"))
            {
                throw new IOException("本单商品或金额与原确认不一致");
            }
            long sessionLimit = ReadDownloadLimit(item);
            long pendingLimit = ReadDownloadLimit(pending);
            if (sessionLimit > 0L && pendingLimit > 0L && sessionLimit != pendingLimit)
            {
                throw new IOException("本单下载次数与原确认不一致");
            }
            return sessionLimit;
        }

        /// <summary>
        /// Maps the server state of the order to an action and a status message. Closed or refunded
        /// orders are dropped. Delivered orders are activated after confirmation.
        /// Payment-in-progress and refund states only report. Awaiting states may ask the user to
        /// confirm, request a payment entry and show the QR window. An unknown state throws
        /// IOException.
        /// </summary>
        private async Task<string> ProcessOrderStatusAsync(
            Dictionary<string, object> state,
            Dictionary<string, object> pending,
            Dictionary<string, object> session,
            Form form,
            BusyOverlay overlay = null,
            BusyOverlay.BusyToken busyToken = null)
        {
            string status = JsonHelper.A(session, "state");
            // ReadOrderId validates the stored id before it is placed in the request path.
            string sessionPath = "/v2/checkout/sessions/" + ReadOrderId(pending, "id");
            if (!IsTrial(pending))
            {
                this.orderState = status;
            }
            switch (status)
            {
                // The order is finished, so it is removed from state, and the payment window is
                // closed.
                case "closed":
                case "refunded":
                    state.Remove("pending");
                    this.orderStore.Save(state);
                    this.hasPending = false;
                    this.awaitingActivation = false;
                    this.ClosePaymentWindow();
                    return status == "refunded" ? "订单已退款。" : "订单已关闭，可重新购买。";
                case "delivered":
                    {
                        this.awaitingActivation = true;
                        string waitingMessage = IsTrial(pending) ? "试用已领取，待激活。" : "已付款，待激活。";
                        // Activation needs the foreground and the confirmActivation callback's
                        // consent. Otherwise the order stays delivered, and awaitingActivation
                        // stops timed checks until the user acts or focus returns.
                        if (!this.IsForeground() || !this.confirmActivation())
                        {
                            return waitingMessage;
                        }
                        this.statusText = IsTrial(pending) ? "试用已领取，正在激活…" : "已付款，正在激活…";
                        this.UpdateStatus();
                        // A false result leaves the pending order in state, so a later pass can
                        // attempt activation again.
                        if (!await this.ActivateLicenseAsync(state, pending, session, form, overlay, busyToken))
                        {
                            return waitingMessage + "请重新核对。";
                        }
                        if (busyToken != null)
                        {
                            busyToken.Dispose();
                        }
                        this.hasPending = false;
                        this.awaitingActivation = false;
                        this.ClosePaymentWindow();
                        this.onActivated();
                        if (this.authorizationChanged != null)
                        {
                            this.authorizationChanged();
                        }
                        object fromMyPage;
                        // true.Equals accepts only a stored boolean true; a missing or non-boolean
                        // value leaves returnToPagePending false.
                        this.returnToPagePending = pending.TryGetValue("from_my_page", out fromMyPage) && true.Equals(fromMyPage);
                        await this.RefreshLicenseAsync(state, false);
                        return IsTrial(pending) ? "免费试用已激活。" : "本单授权已激活。";
                    }
                case "paid_delivery_pending":
                    return "已付款，正在交付。";
                case "refund_pending_check":
                case "refund_review":
                    return "退款结果核对中。";
                case "awaiting_payment":
                case "awaiting_confirmation":
                    {
                        // resumeEntry covers a timer pass for an order that has an attempt id but
                        // no issued entry, for example when the app stopped between confirming and
                        // receiving the QR code. It continues without asking the user again, while
                        // other timer passes only report status.
                        bool resumeEntry = form == null && pending.ContainsKey("attempt") && !pending.ContainsKey("entry_issued");
                        if (form == null && !resumeEntry)
                        {
                            if (status != "awaiting_payment")
                            {
                                return "";
                            }
                            return this.paymentWindow != null ?
                                "请使用微信扫一扫付款。" :
                                "等待付款，可在购买入口继续本单。";
                        }
                        Dictionary<string, object> item = JsonHelper.B(session, "item");
                        long priceFen = JsonHelper.a(item, "price_fen");
                        string name = JsonHelper.A(item, "name");
                        // The item is checked before any price is shown: a positive price in fen
                        // and a non-blank name of at most 120 characters.
                        if (priceFen <= 0L || string.IsNullOrWhiteSpace(name) || name.Length > 120)
                        {
                            throw new IOException("订单商品不合法");
                        }
                        // User-started passes need a fresh confirmation. Cancelling returns an
                        // empty message, so no dialog follows.
                        if (!resumeEntry &&
                            (!this.IsForeground() || form.IsDisposed ||
                             !this.ConfirmPurchase(form, name, priceFen, ReadDownloadLimit(pending))))
                        {
                            return "";
                        }
                        // An attempt id is reused until an entry has been issued for it, so a
                        // confirm retried after a lost response asks for the same attempt. Once an
                        // entry was issued, a new attempt id is made for a fresh QR code.
                        string attemptId = JsonHelper.A(pending, "attempt");
                        if (attemptId.Length == 0 || pending.ContainsKey("entry_issued"))
                        {
                            attemptId = NewOperationId();
                            pending["attempt"] = attemptId;
                            pending.Remove("entry_issued");
                            this.orderStore.Save(state);
                        }
                        Dictionary<string, object> confirmed = null;
                        // The progress token exists only when the caller supplied an overlay; it
                        // is disposed when the confirm calls finish.
                        using (BusyOverlay.BusyToken progress = overlay != null ? overlay.A("正在生成付款码，请稍候…", null) : null)
                        {
                            try
                            {
                                confirmed = await this.SendRequestAsync(
                                    "POST",
                                    sessionPath + "/confirm",
                                    pending,
                                    new Dictionary<string, object>
                                    {
                                        { "attempt_id", attemptId }
                                    });
                            }
                            catch (ServiceException ex)
                            {
                                // Only an expired entry is recovered from; other service errors
                                // propagate.
                                if (ex.Reason != "checkout_entry_expired")
                                {
                                    throw;
                                }
                            }
                            // An expired entry on a timer resume is marked issued, and the user is
                            // told to continue from the purchase entry. A user action retries once
                            // with a new attempt id.
                            if (confirmed == null)
                            {
                                if (resumeEntry)
                                {
                                    pending["entry_issued"] = true;
                                    this.orderStore.Save(state);
                                    return "付款入口已过期，可在购买入口继续本单。";
                                }
                                attemptId = NewOperationId();
                                pending["attempt"] = attemptId;
                                this.orderStore.Save(state);
                                confirmed = await this.SendRequestAsync(
                                    "POST",
                                    sessionPath + "/confirm",
                                    pending,
                                    new Dictionary<string, object>
                                    {
                                        { "attempt_id", attemptId }
                                    });
                            }
                        }
                        // The confirm response must name the same order and pass the same item
                        // checks as the session.
                        if (ReadOrderId(confirmed, "id") != ReadOrderId(pending, "id"))
                        {
                            throw new IOException("入口订单不一致");
                        }
                        VerifySessionItem(pending, confirmed);
                        Dictionary<string, object> entry = GetDictionary(confirmed, "entry");
                        // No entry means the order has moved on, for example to paid. Its new
                        // state is processed with no form, so no prompts appear; awaiting_payment
                        // without an entry is an error.
                        if (entry == null)
                        {
                            if (JsonHelper.A(confirmed, "state") == "awaiting_payment")
                            {
                                throw new IOException("付款入口未就绪");
                            }
                            return await this.ProcessOrderStatusAsync(state, pending, confirmed, null);
                        }
                        // entry_issued is saved before the window opens, so this attempt id is not
                        // reused. orderState is set here so UpdateStatus shows the QR image. The
                        // window's lifetime is entry_expires_at minus server_time, so the local
                        // clock does not affect it.
                        pending["entry_issued"] = true;
                        this.orderStore.Save(state);
                        this.orderState = "awaiting_payment";
                        if (this.IsForeground())
                        {
                            this.ShowPaymentWindow(
                                form,
                                JsonHelper.A(entry, "qr"),
                                name + " · ¥" + (priceFen / 100m).ToString("0.00", CultureInfo.InvariantCulture),
                                JsonHelper.a(confirmed, "entry_expires_at") - JsonHelper.a(confirmed, "server_time"));
                        }
                        return "请使用微信扫一扫付款。";
                    }
                default:
                    throw new IOException("订单状态不合法");
            }
        }

        /// <summary>
        /// Converts fen to yuan with invariant formatting, so 1990 fen shows as ¥19.90. The
        /// download count is added when the order has a limit. Returns true only when the user
        /// presses OK.
        /// </summary>
        private bool ConfirmPurchase(
            Form form,
            string name,
            long priceFen,
            long downloadLimit)
        {
            string text = name + " · ¥" + (priceFen / 100m).ToString("0.00", CultureInfo.InvariantCulture);
            if (downloadLimit > 0L)
            {
                text = text + "\n下载次数：共 " + downloadLimit.ToString(CultureInfo.InvariantCulture) + " 次";
            }
            return MessageBox.Show(form, text + "\n\n付款后会暂停下载并保存断点，再自动切换为本单授权。\n是否继续付款？", "确认购买", MessageBoxButtons.OKCancel, MessageBoxIcon.None) == DialogResult.OK;
        }

        /// <summary>
        /// Turns a delivered order into an active universal grant. It records the delivered license
        /// and code, and asks before replacing a grant that changed since the order was created. It
        /// then calls the download queue's b and waits up to 30 s for the queue to go inactive,
        /// rechecks the session, obtains a device signature, activates, checks the current license,
        /// and stores the grant and the code. Returns false when the user can retry and throws on
        /// mismatched data.
        /// </summary>
        private async Task<bool> ActivateLicenseAsync(
            Dictionary<string, object> state,
            Dictionary<string, object> pending,
            Dictionary<string, object> session,
            Form form,
            BusyOverlay overlay,
            BusyOverlay.BusyToken busyToken)
        {
            Dictionary<string, object> delivery = JsonHelper.B(session, "delivery");
            string orderLicenseId = ReadOrderId(delivery, "license_id");
            if (JsonHelper.A(delivery, "type") != "license")
            {
                throw new IOException("订单交付类型不一致");
            }
            // The code is normalized before comparison, so the same code delivered in a different
            // format still matches.
            string code = Protocol.NormalizeActivationCode(JsonHelper.A(delivery, "code"));
            // A retry must see the same license id and code as the first delivery; otherwise the
            // order counts as changed.
            if (pending.ContainsKey("license"))
            {
                if (JsonHelper.A(pending, "license") != orderLicenseId || JsonHelper.A(pending, "code") != code)
                {
                    throw new IOException("订单交付已变化");
                }
            }
            pending["license"] = orderLicenseId;
            pending["code"] = code;
            this.orderStore.Save(state);
            var currentGrant = this.GetUniversalGrant();
            string revision = (currentGrant == null) ? "" : currentGrant.Revision;
            // alreadyActivated covers a retry after the grant was already bound to this license
            // and activation was verified. It skips the queue steps, the revision prompt and a
            // fresh activation, and only repeats the fingerprint request.
            bool alreadyActivated = currentGrant != null && currentGrant.Binding.XA.ei == orderLicenseId && pending.ContainsKey("activation_verified");
            BusyOverlay.BusyToken progress = null;
            // The revision recorded with the order differs from the current grant's, so the active
            // license was replaced. The user must agree before switching, and the new revision is
            // then stored.
            if (!alreadyActivated && revision != JsonHelper.A(pending, "revision"))
            {
                if (busyToken != null)
                {
                    busyToken.Dispose();
                }
                if (form == null ||
                    MessageBox.Show(
                            form,
                            "当前授权已更换。是否暂停下载并切换为" + (
                                IsTrial(pending) ? "这份试用授权" : "本单授权"
                            ) +
                            "？",
                            "重新核对授权",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.None
                        ) !=
                        DialogResult.OK)
                {
                    return false;
                }
                pending["revision"] = revision;
                this.orderStore.Save(state);
                if (busyToken != null)
                {
                    // The trial overlay was closed for the prompt, so a new progress message is
                    // shown on the same overlay.
                    progress = overlay.A("正在激活试用，请稍候…", null);
                }
            }
            this.activating = true;
            bool downloadsPaused = false;
            try
            {
                if (!alreadyActivated)
                {
                    // downloadsPaused is set right after this call, so finally calls c() only when
                    // b() was reached.
                    await Task.Run(() => this.downloadQueue.b());
                    downloadsPaused = true;
                    // Polls Active every 100 ms and gives up after 30 s or when focus is lost. For
                    // example, a wait starting at 10000 ms with the queue still active at 40000 ms
                    // returns false.
                    long deadline = this.clock.ElapsedMilliseconds + 30000L;
                    while (await Task.Run(() => this.downloadQueue.Active))
                    {
                        if (this.clock.ElapsedMilliseconds >= deadline || !this.IsForeground())
                        {
                            return false;
                        }
                        await Task.Delay(100, this.cancellation.Token);
                    }
                    await Task.Run(() => this.downloadQueue.C());
                }
                if (!this.IsForeground())
                {
                    return false;
                }
                // The order is rechecked after the wait, since it may have been refunded or closed
                // meanwhile. A non-delivered state clears awaitingActivation and leaves the rest
                // to the next pass.
                Dictionary<string, object> current = await this.LoadSessionAsync(state, pending);
                if (JsonHelper.A(current, "state") != "delivered")
                {
                    this.awaitingActivation = false;
                    return false;
                }
                Dictionary<string, object> currentDelivery = JsonHelper.B(current, "delivery");
                if (ReadOrderId(currentDelivery, "license_id") != orderLicenseId ||
                    Protocol.NormalizeActivationCode(JsonHelper.A(currentDelivery, "code")) != code)
                {
                    return false;
                }
                string serverUrl = "https://api.licensing.example";
                string instanceId = ReadOrderId(pending, "instance");
                using (var client = new global::App.Media.ApiClient(new global::App.Media.ApiEndpoint(serverUrl, false)))
                {
                    Dictionary<string, object> info = await client.A("GET", "/v2/info", new byte[0], null, this.cancellation.Token);
                    // The server instance must still be the one the order was created for.
                    if (ReadOrderId(info, "instance_id") != instanceId)
                    {
                        throw new IOException("订单服务实例已变化");
                    }
                    var licenseClient = new global::App.Media.LicenseClient(client, instanceId);
                    var instances = new global::App.Media.an(this.dataDirectory);
                    string expectedFingerprint = JsonHelper.A(pending, "fingerprint");
                    bool knownInstance = instances.B(instanceId) ||
                        this.authorizationStore.GetGrants().Any(item => item.Binding.XA.eI == instanceId);
                    // The signature is obtained inside DeviceEnrollment.A. The recorded
                    // fingerprint, if any, is checked against the existing key first, and the
                    // async request is waited on synchronously inside the delegate.
                    string signature = await DeviceEnrollment.A<string>(
                        instanceId,
                        this.cancellation.Token,
                        () =>
                        {
                            if (expectedFingerprint.Length != 0)
                            {
                                using (DeviceKey existing = DeviceKey.LoadExistingDevice(instanceId))
                                {
                                    if (existing.Fingerprint != expectedFingerprint)
                                    {
                                        throw new IOException("原设备身份不一致");
                                    }
                                }
                            }
                            return licenseClient.RequestSignatureAsync(
                                code,
                                global::App.Media.WindowsDeviceIdentity.ComputeCachedRecoveryHint(instanceId),
                                knownInstance,
                                info,
                                this.cancellation.Token).GetAwaiter().GetResult();
                        });
                    // The key is checked again after enrollment, then its fingerprint is saved
                    // with the order and instances.b is called with the instance id.
                    using (DeviceKey key = DeviceKey.LoadExistingDevice(instanceId))
                    {
                        if (expectedFingerprint.Length != 0 && key.Fingerprint != expectedFingerprint)
                        {
                            throw new IOException("原设备身份不一致");
                        }
                        pending["fingerprint"] = key.Fingerprint;
                        this.orderStore.Save(state);
                        instances.b(instanceId);
                        if (!this.IsForeground())
                        {
                            return false;
                        }
                        // A repeat activation only re-sends the fingerprint request for the known
                        // license. A first activation goes through ExecuteWithRetryAsync with the
                        // code.
                        Dictionary<string, object> activation = alreadyActivated
                            ? await licenseClient.SendFingerprintRequestAsync(key, signature, orderLicenseId, this.cancellation.Token)
                            : await licenseClient.ExecuteWithRetryAsync(key, signature, code, this.cancellation.Token, null);
                        ServiceException.ValidateSession(activation);
                        var record = new global::App.Media.LicenseRecord(instanceId, JsonHelper.B(activation, "authorization"));
                        // The returned authorization must name the delivered license and the
                        // signature just obtained.
                        if (record.es.ei != orderLicenseId || record.es.eJ != signature)
                        {
                            throw new IOException("订单授权不一致");
                        }
                        using (var licenseApi = new global::App.Media.LicenseApi(client, key, record.es, activation, false))
                        {
                            Dictionary<string, object> currentLicense = await licenseApi.A("GET", "/v2/licenses/current", null, this.cancellation.Token);
                            new global::App.Media.LicenseRecord(instanceId, currentLicense).A(record.es, licenseApi.A());
                            // Only a current license from the universal provider is accepted.
                            if (JsonHelper.A(currentLicense, "provider_id") != "universal" ||
                                JsonHelper.A(currentLicense, "provider_type") != "universal")
                            {
                                return false;
                            }
                        }
                        // Last checks before committing: the queue must still be inactive and the
                        // order still delivered.
                        if (!this.IsForeground() || this.downloadQueue.Active)
                        {
                            return false;
                        }
                        Dictionary<string, object> latest = await this.LoadSessionAsync(state, pending);
                        if (JsonHelper.A(latest, "state") != "delivered")
                        {
                            this.awaitingActivation = false;
                            return false;
                        }
                        if (downloadsPaused)
                        {
                            await Task.Run(() => this.downloadQueue.C());
                        }
                        if (!this.IsForeground())
                        {
                            return false;
                        }
                        // activation_verified is saved before the grant is written, so a failure
                        // after this point resumes as alreadyActivated.
                        pending["activation_verified"] = true;
                        this.orderStore.Save(state);
                        if (!alreadyActivated && !this.authorizationStore.AddGrant("universal", "universal", new global::App.Media.AuthorizationChoice.ahd(serverUrl, record.es), revision))
                        {
                            return false;
                        }
                        // On a repeat activation, no grant is added. The existing grant must still
                        // carry the revision this order recorded.
                        if (alreadyActivated)
                        {
                            var grant = this.GetUniversalGrant();
                            if (grant == null || grant.Revision != revision)
                            {
                                return false;
                            }
                        }
                        // The code is stored in the cards entry keyed by license id, which
                        // RefreshLicenseAsync reads. pending is removed, which ends the order.
                        JsonHelper.B(state, "cards")[orderLicenseId] = new Dictionary<string, object>
                        {
                            { "code", code }
                        };
                        state.Remove("pending");
                        this.orderStore.Save(state);
                    }
                }
                return true;
            }
            finally
            {
                // Cleanup runs whatever the outcome: it disposes the optional progress token,
                // calls downloadQueue.c if b was called, and clears activating.
                if (progress != null)
                {
                    progress.Dispose();
                }
                if (downloadsPaused)
                {
                    this.downloadQueue.c();
                }
                this.activating = false;
            }
        }

        /// <summary>
        /// Checks the grant's license with the server and caches its code and expiry for the copy
        /// button. It needs an attached button and, unless forced, the foreground, and the grant's
        /// license must have a card. Results are dropped if the button was replaced or the grant
        /// revision changed during the awaits, and any failure clears the cache.
        /// </summary>
        private async Task RefreshLicenseAsync(Dictionary<string, object> state, bool force = false)
        {
            if (this.copyButton == null || (!force && !this.IsForeground()))
            {
                return;
            }
            Button button = this.copyButton;
            // Scheduled before the work starts, so a failing refresh is retried 30 s later rather
            // than on every tick.
            this.nextRefreshAt = this.clock.ElapsedMilliseconds + 30000L;
            var grant = this.GetUniversalGrant();
            Dictionary<string, object> cards = JsonHelper.B(state, "cards");
            // With no cards stored, periodic refresh stops until a later refresh, such as the one
            // after focus returns, finds cards again.
            this.licenseRefreshEnabled = cards.Count != 0;
            // No grant, or a grant whose license has no stored card, leaves nothing to copy.
            if (grant == null || GetDictionary(cards, grant.Binding.XA.ei) == null)
            {
                this.ClearLicense();
                return;
            }
            var credential = grant.Binding.XA;
            string code = Protocol.NormalizeActivationCode(JsonHelper.A(GetDictionary(cards, credential.ei), "code"));
            try
            {
                // ServerOriginGuard checks the grant's server origin before any request is sent to
                // it.
                global::App.Media.ServerOriginGuard.EnsureOfficialServer(grant.Binding.wz);
                using (var client = new global::App.Media.ApiClient(new global::App.Media.ApiEndpoint(grant.Binding.wz, false)))
                using (DeviceKey key = DeviceKey.LoadExistingDevice(credential.eI))
                {
                    Dictionary<string, object> activation = await new global::App.Media.LicenseClient(client, credential.eI)
                        .SendFingerprintRequestAsync(key, credential.eJ, credential.ei, this.cancellation.Token);
                    using (var licenseApi = new global::App.Media.LicenseApi(client, key, credential, activation, false))
                    {
                        Dictionary<string, object> currentLicense = await licenseApi.A("GET", "/v2/licenses/current", null, this.cancellation.Token);
                        var record = new global::App.Media.LicenseRecord(credential.eI, currentLicense);
                        record.A(credential, licenseApi.A());
                        // The button was replaced during the awaits, so this result no longer
                        // belongs to it and is discarded.
                        if (this.copyButton != button)
                        {
                            return;
                        }
                        var latestGrant = this.GetUniversalGrant();
                        if (latestGrant == null || latestGrant.Revision != grant.Revision)
                        {
                            this.ClearLicense();
                            return;
                        }
                        // The server expiry and server time are cached together with the local
                        // check time; UpdateStatus computes the remaining time from all three.
                        this.licenseExpiresAt = JsonHelper.a(currentLicense, "expires_at");
                        this.licenseServerTime = licenseApi.A();
                        this.licenseCheckedAt = this.clock.ElapsedMilliseconds;
                        this.licenseCode = code;
                        this.licenseId = credential.ei;
                    }
                }
            }
            catch (Exception)
            {
                if (this.copyButton == button)
                {
                    this.ClearLicense();
                }
            }
        }

        private void ClearLicense()
        {
            this.licenseCode = this.licenseId = "";
            this.licenseExpiresAt = 0L;
        }

        /// <summary>
        /// Remaining time is expires_at minus server_time, minus whole seconds since the check. An
        /// expiry 3600 s after server time, checked 600000 ms ago, gives 3000, so the button stays
        /// visible. The current grant must also be for the cached license. The payment window shows
        /// the QR image until qrExpiresAt while awaiting payment, and adjusts its label and retry
        /// text.
        /// </summary>
        private void UpdateStatus()
        {
            long remaining = this.licenseExpiresAt - this.licenseServerTime - (this.clock.ElapsedMilliseconds - this.licenseCheckedAt) / 1000L;
            bool showCopy = this.licenseCode.Length != 0 && remaining > 0L;
            if (showCopy)
            {
                try
                {
                    var grant = this.GetUniversalGrant();
                    showCopy = grant != null && grant.Binding.XA.ei == this.licenseId;
                }
                catch (Exception)
                {
                    showCopy = false;
                }
            }
            if (this.copyButton != null)
            {
                this.copyButton.Visible = showCopy;
            }
            this.statusLabel.Text = this.statusText;
            this.statusLabel.Visible = this.statusText.Length != 0;
            if (this.paymentStatusLabel != null && !this.paymentStatusLabel.IsDisposed)
            {
                bool expired = this.clock.ElapsedMilliseconds >= this.qrExpiresAt;
                this.qrPicture.Visible = !expired && this.orderState == "awaiting_payment";
                this.retryButton.Text = this.qrPicture.Visible ? "继续本单付款" : "重新核对本单";
                // After expiry the scan prompt is replaced by an expired notice; other messages
                // are shown unchanged.
                if (expired && this.statusText == "请使用微信扫一扫付款。")
                {
                    this.paymentStatusLabel.Text = "付款码已到期，正在核对原单。";
                }
                else if (this.statusText.Length != 0)
                {
                    this.paymentStatusLabel.Text = this.statusText;
                }
            }
            // The retry button is shown whenever the payment window exists, not only after expiry.
            if (this.retryButton != null && !this.retryButton.IsDisposed)
            {
                this.retryButton.Visible = true;
            }
        }

        /// <summary>
        /// Replaces any open payment window with a new one that holds the QR image, title, status
        /// label, retry and close buttons. When the current window's retry button triggers this,
        /// owner is that window, so its own owner becomes the parent before it closes.
        /// </summary>
        private void ShowPaymentWindow(
            Form owner,
            string qrContent,
            string title,
            long expiresInSeconds)
        {
            if (owner != null && owner == this.paymentWindow)
            {
                owner = this.paymentWindow.Owner;
            }
            this.ClosePaymentWindow();
            Form parent = owner == null || owner.IsDisposed ? this.ownerForm : owner;
            // The image is disposed by the window's FormClosed handler while it is still the
            // current window.
            Bitmap qrImage = CommerceAuthorization.DecodeQrImage(qrContent);
            Form window = new Form
            {
                Text = "微信扫码付款",
                Font = this.ownerForm.Font,
                StartPosition = FormStartPosition.Manual,
                ClientSize = new Size(420, 430),
                MinimumSize = new Size(350, 365),
                ShowInTaskbar = false
            };
            TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                ColumnCount = 1,
                RowCount = 5
            };
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int num = 0; num < 3; num++)
            {
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            window.Controls.Add(tableLayoutPanel);
            tableLayoutPanel.Controls.Add(new Label
            {
                Text = title,
                AutoSize = true
            });
            // A negative lifetime counts as 0, so the code is expired at once; 300 s gives now +
            // 300000 ms.
            this.qrExpiresAt = this.clock.ElapsedMilliseconds + Math.Max(0L, expiresInSeconds) * 1000L;
            this.qrPicture = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = qrImage,
                AccessibleName = "微信付款二维码"
            };
            tableLayoutPanel.Controls.Add(this.qrPicture);
            this.paymentStatusLabel = new Label
            {
                AutoSize = true,
                Text = "请使用微信扫一扫付款。"
            };
            tableLayoutPanel.Controls.Add(this.paymentStatusLabel);
            this.retryButton = new Button
            {
                Text = "继续本单付款",
                AutoSize = true,
                Visible = false
            };
            tableLayoutPanel.Controls.Add(this.retryButton);
            // Retry runs a user-started purchase pass with this window as its form.
            this.retryButton.Click += async (sender, e) => await this.A(window);
            Button closeButton = new Button
            {
                Text = "收起付款窗口",
                AutoSize = true
            };
            tableLayoutPanel.Controls.Add(closeButton);
            closeButton.Click += (sender, e) => window.Close();
            window.CancelButton = closeButton;
            window.Load += (sender, e) =>
            {
                // Centers on the parent, clamped to the screen's working area. A parent at left
                // 100 and width 800 with a 420-wide window gives x = 290; a value past the right
                // edge is pulled back to Right minus width, and never below Left.
                Rectangle workingArea = Screen.FromControl(parent).WorkingArea;
                window.Location = new Point(
                    Math.Max(
                        workingArea.Left,
                        Math.Min(
                            workingArea.Right - window.Width,
                            parent.Left + (parent.Width - window.Width) / 2)),
                    Math.Max(
                        workingArea.Top,
                        Math.Min(
                            workingArea.Bottom - window.Height,
                            parent.Top + (parent.Height - window.Height) / 2)));
            };
            // Only the current window clears the shared references, so closing a replaced window
            // leaves the new one intact. Closing also schedules the next order check 10 s later.
            window.FormClosed += (sender, e) =>
            {
                if (this.paymentWindow == window)
                {
                    this.paymentWindow = null;
                    this.qrPicture.Image.Dispose();
                    this.qrPicture = null;
                    this.retryButton = null;
                    this.paymentStatusLabel = null;
                    this.paymentWindowShownAt = this.clock.ElapsedMilliseconds;
                    this.nextCheckAt = this.paymentWindowShownAt + 10000L;
                }
            };
            this.paymentWindow = window;
            global::App.Media.ControlStyler.A(window);
            window.Show(parent);
            // Used as a scheduling base, so the first check comes 3 s after the window appears.
            this.paymentWindowShownAt = this.clock.ElapsedMilliseconds;
        }

        private void ClosePaymentWindow()
        {
            if (this.paymentWindow != null)
            {
                this.paymentWindow.Close();
            }
        }

        /// <summary>
        /// Does nothing after the first call. Setting disposed first makes IsForeground return
        /// false, so running passes stop at their next check; then requests are cancelled and the
        /// payment window is closed.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            this.timer.Stop();
            this.timer.Dispose();
            this.cancellation.Cancel();
            this.ClosePaymentWindow();
            this.ClearLicense();
        }

        /// <summary>
        /// Tick handlers must be void, so PollAsync runs as async void. Its flag checks keep a tick
        /// that arrives mid-pass from starting a second pass.
        /// </summary>
        private async void OnTimerTick(object sender, EventArgs e)
        {
            await this.PollAsync();
        }

        /// <summary>
        /// Polling starts only once the owner form is visible.
        /// </summary>
        private void OnOwnerShown(object sender, EventArgs e)
        {
            this.timer.Start();
        }

        /// <summary>
        /// Closing the owner disposes this flow, which stops the timer and cancels pending
        /// requests.
        /// </summary>
        private void OnOwnerClosed(object sender, FormClosedEventArgs e)
        {
            this.Dispose();
        }
    }
}
