/*
 * Collects a licence code, a problem description and up to five screenshots, then sends them to a
 * feedback service in three steps: create a draft, upload each attachment, then complete. Images
 * are re-encoded on a background thread into PNG or JPEG of at most 2 MB before they join the
 * selection. The first submit freezes the inputs into a draft, and a recent-activity log is
 * attached as an extra slot. Later submits reuse that draft and skip attachments the service
 * reports as already uploaded. A busy flag, shared with a blocking overlay, stops re-entry and
 * closing while work is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Licensing;

namespace Feedback
{
internal sealed class FeedbackForm : Form
{
    /// <summary>
    /// MaxLength counts UTF-16 code units, so 4000 leaves room for 2000 characters outside the BMP;
    /// SubmitAsync enforces the 2000-character limit with CountCharacters.
    /// </summary>
    private readonly TextBox _code = new TextBox { MaxLength = 128 }, _description = new TextBox { Multiline = true, MaxLength = 4000, Height = 140, ScrollBars = ScrollBars.Vertical };
    private readonly Button _pick = new Button { Text = "添加图片", AutoSize = true }, _submit = new Button { Text = "提交反馈", AutoSize = true }, _reset = new Button { Text = "重新填写", AutoSize = true }, _copy = new Button { Text = "复制反馈编号", Visible = false };
    private readonly Label _count = new Label { AutoSize = true }, _status = new Label { AutoSize = true };
    private readonly FlowLayoutPanel _thumbs = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
    /// <summary>
    /// Holds the images in slot order; while a draft exists it also holds the log entry, which has
    /// Slot "log".
    /// </summary>
    private readonly List<ImageAttachment> _selected = new List<ImageAttachment>();
    private readonly BusyOverlay _guard;
    private readonly Func<FeedbackHttpClient> _clientFactory;
    private readonly Action<string, string> _showResult;
    /// <summary>
    /// Non-null once a submit has built the request; while set, inputs stay locked and retries
    /// resend this same body, operation_id included.
    /// </summary>
    private Dictionary<string, object> _draft;
    /// <summary>
    /// Feedback id returned by the complete call, which the copy button puts on the clipboard.
    /// </summary>
    private string _reference;
    /// <summary>
    /// Set during image reading and submitting; it blocks re-entry into those handlers, Reset and
    /// closing the form.
    /// </summary>
    private bool _busy;
    // Mono's WinForms lacks Control.DeviceDpi (.NET 4.7); it is read by name where it exists.
    private new int DeviceDpi => (int?)typeof(Control).GetProperty("DeviceDpi")?.GetValue(this) ?? 96;
    internal FeedbackForm(string dataDirectory, Func<FeedbackHttpClient> clientFactory = null) : this(dataDirectory, clientFactory, null) { }
    /// <summary>
    /// Tests or hosts can inject the HTTP client factory and the result display; otherwise a new
    /// client is made per submit and a message box is shown.
    /// </summary>
    internal FeedbackForm(string dataDirectory, Func<FeedbackHttpClient> clientFactory, Action<string, string> showResult)
    {
        _clientFactory = clientFactory ?? CreateClient;
        // Only the success title gets the information icon; every other title gets the warning
        // icon.
        _showResult = showResult ?? ((title, message) => MessageBox.Show(this, message, title, MessageBoxButtons.OK, title == "反馈已提交" ? MessageBoxIcon.Information : MessageBoxIcon.Warning));
        FeedbackHistory.Start(dataDirectory);
        Text = "问题反馈"; Font = new Font("Microsoft YaHei UI", 9F); AutoScaleMode = AutoScaleMode.Font; Size = new Size(600, 740); MinimumSize = new Size(500, 700);
        StartPosition = FormStartPosition.CenterParent; BackColor = ButtonTheme.SurfaceColor; _code.UseSystemPasswordChar = true;
        var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20) };
        Controls.Add(page);
        var labels = new List<Label>();
        // Each label is remembered so that update can cap its width and make it wrap.
        Action<string> label = text => { var control = new Label { Text = text, AutoSize = true, Margin = new Padding(0,8,0,6) }; labels.Add(control); page.Controls.Add(control); };
        label("授权码（必填）"); page.Controls.Add(_code);
        label("问题描述（必填）"); page.Controls.Add(_description); label("请描述当时的操作、遇到的问题和大致时间，最多 2000 个字。");
        var picker = new TableLayoutPanel{ AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, ColumnCount=2, RowCount=1, Margin=Padding.Empty, Padding=Padding.Empty };
        picker.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); picker.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        picker.Controls.Add(_pick, 0, 0); picker.Controls.Add(_count, 1, 0); _pick.Anchor=AnchorStyles.Left; _count.Anchor=AnchorStyles.Left;
        page.Controls.Add(picker); page.Controls.Add(_thumbs);
        label("请自行截图后选择上传，最多 5 张；单张图片处理后最多 2 MB。");
        label("将自动附带近期操作日志，帮助排查问题。请先检查描述和图片中是否有个人信息。");
        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        actions.Controls.Add(_submit);
        actions.Controls.Add(_reset);
        actions.Controls.Add(_copy);
        page.Controls.Add(actions); page.Controls.Add(_status);
        // AutoSize is turned off after styling so that the widths assigned in update take effect.
        ButtonTheme.ApplyTheme(this); _pick.Margin = Padding.Empty; _count.Margin = new Padding(12, 0, 0, 0); ButtonTheme.StylePrimaryButton(_submit); _status.ForeColor = ButtonTheme.TextColor; _submit.AutoSize = _reset.AutoSize = false;
        Action update = () =>
        {
            // The content width follows the page, with a floor: a client width of 584 gives 524,
            // and anything under 360 gives 300.
            var width = Math.Max(300, page.ClientSize.Width - 60);
            _code.Width = _description.Width = _thumbs.Width = width;
            // Setting equal minimum and maximum widths pins the auto-sized panel, so thumbnails
            // wrap instead of widening it; a height of 0 means no height cap.
            _thumbs.MinimumSize = new Size(width, 0); _thumbs.MaximumSize = new Size(width, 0);
            actions.Width = width;
            _submit.Width = _reset.Width = _copy.Width = width - 10;
            _status.MaximumSize = new Size(width, 0);
            foreach (var control in labels) control.MaximumSize = new Size(width, 0);
        };
        page.SizeChanged += (_, __) => update(); Shown += (_, __) => update();
        _guard = new BusyOverlay(this);
        // Closing is refused while a read or upload is awaited, so its continuation never runs
        // against a closed form.
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };
        FormClosed += (_, __) => { _guard.Dispose(); DisposeThumbnails(); };
        // Clipboard access can throw if another process holds the clipboard; the status then asks
        // the user to note the id by hand.
        _copy.Click += (_, __) => { try { Clipboard.SetText(_reference); } catch (Exception) { _status.Text += "\r\n复制未完成，请手动保存编号。"; } };
        _pick.Click += async (_, __) => await SelectImagesAsync(); _submit.Click += async (_, __) => await SubmitAsync(); _reset.Click += (_, __) => Reset();
        UpdateState();
    }
    private static FeedbackHttpClient CreateClient()
    {
        return new FeedbackHttpClient();
    }
    private async Task SelectImagesAsync()
    {
        // Images cannot be added once a draft exists, because the draft already lists every
        // attachment's size and hash.
        if (_busy || _draft != null) return;
        using (var dialog = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp", Multiselect = true, Title = "选择自己准备的截图" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The whole pick is rejected before any file is read: with 3 images selected, choosing
            // 3 more gives 6 > 5.
            if (_selected.Count + dialog.FileNames.Length > 5) { _status.Text = "最多上传 5 张图片。"; return; }
            _busy = true;
            using (_guard.Begin("正在读取图片，请稍候…", null))
                try
                {
                    var files = dialog.FileNames;
                    // Decoding and encoding run on the thread pool; the await resumes on the UI
                    // thread before _selected is touched.
                    var images = await Task.Run(() => PrepareImages(files));
                    _selected.AddRange(images); _status.Text = ""; UpdateState();
                }
                catch (Exception error) { _status.Text = error is IOException && error.Message.StartsWith("图片", StringComparison.Ordinal) ? error.Message : "无法读取图片，请选择 PNG 或 JPG 图片后重试。"; }
                finally { _busy = false; }
        }
    }
    /// <summary>
    /// This is a synchronous counterpart to the picker for callers such as tests. It reports limits
    /// by throwing IOException and encodes on the caller's thread.
    /// </summary>
    internal void AddImages(IEnumerable<string> paths)
    {
        var files = paths.ToArray();
        if (_draft != null || _selected.Count + files.Length > 5) throw new IOException("最多上传 5 张图片。");
        var images = PrepareImages(files);
        _selected.AddRange(images);
        _status.Text = "";
        UpdateState();
    }
    /// <summary>
    /// Counts Unicode code points by treating a valid surrogate pair as one character; a lone
    /// surrogate counts as one. For example, "a😀" has Length 3 but counts as 2.
    /// </summary>
    internal static int CountCharacters(string text)
    {
        var count = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])) index++;
            count++;
        }
        return count;
    }
    /// <summary>
    /// A single failing file throws out of the loop, so callers get all of the images or none.
    /// </summary>
    private static List<ImageAttachment> PrepareImages(string[] paths)
    {
        var result = new List<ImageAttachment>();
        foreach (var path in paths)
        {
            var bytes = EncodeImageForUpload(path);
            // 137 (0x89) is the first byte of the PNG signature; the encoder returns only PNG or
            // JPEG, and JPEG starts with 0xFF.
            result.Add(new ImageAttachment { Data = bytes, MediaType = bytes[0] == 137 ? "image/png" : "image/jpeg" });
        }
        return result;
    }
    internal static byte[] EncodeImageForUpload(string path)
    {
        // The 30 MB file-size check runs before any decoding, so oversized files are never loaded.
        if (new FileInfo(path).Length > 30L * 1024 * 1024) throw new IOException("图片过大，请选择较小的图片。");
        using (var source = File.OpenRead(path)) using (var original = Image.FromStream(source, true, true))
        {
            // The pixel count is computed in long to avoid int overflow; 6000×4000 = 24,000,000
            // passes, and 6001×4000 is rejected.
            if ((long)original.Width * original.Height > 24000000L) throw new IOException("图片尺寸过大，请裁剪后重试。");
            // 0x0112 is the EXIF Orientation tag. Values 3, 6 and 8 are rotated upright, and the
            // mirrored values are left as stored. An unreadable tag throws ArgumentException and
            // leaves the image unrotated.
            if (original.PropertyIdList.Contains(0x0112)) try
            {
                var orientation = original.GetPropertyItem(0x0112).Value[0];
                if (orientation == 3) original.RotateFlip(RotateFlipType.Rotate180FlipNone); else if (orientation == 6) original.RotateFlip(RotateFlipType.Rotate90FlipNone); else if (orientation == 8) original.RotateFlip(RotateFlipType.Rotate270FlipNone);
            }
            catch (ArgumentException) { }
            // Rotation has already swapped Width and Height where needed. Drawing onto a white
            // 24-bit canvas flattens any transparency, so the same bitmap can be saved as JPEG.
            using (var bitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap)) { graphics.Clear(Color.White); graphics.DrawImage(original, 0, 0, original.Width, original.Height); }
                // Lossless PNG is preferred whenever it fits in 2097152 bytes (2 × 1024 × 1024).
                using (var png = new MemoryStream()) { bitmap.Save(png, ImageFormat.Png); if (png.Length <= 2097152L) return png.ToArray(); }
                var jpeg = ImageCodecInfo.GetImageEncoders().First(item => item.FormatID == ImageFormat.Jpeg.Guid);
                // JPEG qualities are tried from highest to lowest, and the first result that fits
                // is returned; the image is never downscaled, so a result still too large ends in
                // the exception below.
                foreach (var quality in new[] { 90L, 80L, 70L })
                using (var parameters = new EncoderParameters(1)) using (var stream = new MemoryStream())
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality); bitmap.Save(stream, jpeg, parameters); if (stream.Length <= 2097152L) return stream.ToArray();
                }
                throw new IOException("图片处理后超过 2 MB，请裁剪或选择较小的图片。");
            }
        }
    }
    private void Reset()
    {
        if (_busy) return;
        // Confirmation is asked only when a draft exists, since dropping it abandons uploads
        // already made.
        if (_draft != null && MessageBox.Show(this, "重新填写后，未完成的上传会在到期后自动清理。是否继续？", "重新填写", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // _selected is cleared before SetEditable, so its UpdateState call rebuilds an empty
        // thumbnail strip; this also removes any log entry.
        _draft = null; _reference = null; _copy.Visible = false; _code.Clear(); _description.Clear(); _selected.Clear(); SetEditable(true); _status.Text = ""; _submit.Enabled = true; _submit.Text = "提交反馈";
    }
    private async Task SubmitAsync()
    {
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(_code.Text)) { _status.Text = "请填写授权码。"; return; }
        // The trimmed text is what gets counted and sent, so surrounding whitespace does not use
        // up the 2000-character limit.
        if (string.IsNullOrWhiteSpace(_description.Text) || CountCharacters(_description.Text.Trim()) > 2000) { _status.Text = "请填写问题描述，最多 2000 个字。"; return; }
        // The request is built only on the first submit; after a failure that keeps the draft, the
        // next press goes straight to the upload steps.
        if (_draft == null)
        {
            FeedbackHistory.RecordProviderEvent("feedback", "unknown", null, "started");
            var client = FeedbackHistory.BuildClientInfo();
            byte[] log = null;
            try { log = FeedbackHistory.BuildUploadPayload(client); }
            catch (Exception error)
            {
                // A log over the size limit stops the submit with an explanation, and any other
                // log failure lets the user choose to send without it. In both cases no draft is
                // created.
                if (error.Message.StartsWith("日志超过上传限制", StringComparison.Ordinal)) { _showResult("日志无法完整附带", error.Message); return; }
                if (MessageBox.Show(this, "日志未能附带。是否仅提交描述和图片？选择“否”可稍后重试。", "日志暂不可用", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            }
            // Slots are numbered from the current order, image1 to imageN, and the log always
            // comes last.
            for (var index = 0; index < _selected.Count; index++) _selected[index].Slot = "image" + (index + 1);
            if (log != null) _selected.Add(new ImageAttachment { Slot = "log", Data = log, MediaType = "application/gzip" });
            // The draft declares every attachment's slot, size and SHA-256 hex before anything is
            // uploaded; logs_missing records whether the log was left out.
            _draft = new Dictionary<string, object>
            {
                { "code", _code.Text.Trim() }, { "operation_id", Guid.NewGuid().ToString("N") }, { "description", _description.Text.Trim() }, { "client", client }, { "logs_missing", log == null },
                { "attachments", _selected.Select(item => new Dictionary<string,object>{{"slot",item.Slot},{"size",item.Data.Length},{"sha256",ActivationProtocol.HashSha256Hex(item.Data)},{"media_type",item.MediaType}}).ToArray() }
            };
            SetEditable(false);
        }
        // Failure and completion are only recorded here; their dialogs are shown after the overlay
        // is closed and _busy is cleared.
        _busy = true; _reset.Enabled = false; _status.Text = ""; string failure = null; Dictionary<string, object> completed = null;
        try
        {
            using (var progress = _guard.Begin("正在提交反馈，请稍候…", null))
            {
                try
                {
                    using (var client = _clientFactory())
                    {
                        var draft = await client.PostFeedbackAsync("/v2/feedback", System.Text.Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(_draft)), "application/json", null, CancellationToken.None);
                        var draftId = JsonHelper.GetString(draft, "id"); var token = JsonHelper.GetString(draft, "upload_token");
                        // The service lists the slots it already holds, which lets a repeated
                        // submit resume instead of uploading everything again.
                        var uploaded = new HashSet<string>(((System.Collections.IEnumerable)draft["uploaded"]).Cast<object>().Select(Convert.ToString));
                        var uploadIndex = 0;
                        foreach (var item in _selected)
                        {
                            // The index advances before a slot is skipped, so the progress text
                            // shows the item's position among all attachments, for example "3 /
                            // 4".
                            uploadIndex++;
                            if (uploaded.Contains(item.Slot)) continue;
                            progress.Update("正在上传资料（" + uploadIndex + " / " + _selected.Count + "），请稍候…");
                            await client.PostFeedbackAsync("/v2/feedback/" + draftId + "/attachments/" + item.Slot, item.Data, item.MediaType, token, CancellationToken.None);
                        }
                        progress.Update("正在确认提交结果，请稍候…");
                        completed = await client.PostFeedbackAsync("/v2/feedback/" + draftId + "/complete", System.Text.Encoding.UTF8.GetBytes("{}"), "application/json", token, CancellationToken.None);
                    }
                }
                catch (Exception error)
                {
                    FeedbackHistory.RecordException(error, "feedback", null);
                    var apiError = error as FeedbackServiceException;
                    var message = apiError == null ? "反馈未提交完成，内容已保留，请稍后继续提交。" : apiError.Message;
                    _status.Text = message; failure = message;
                    // For these three error codes the draft cannot be resumed. It is dropped, the
                    // log entry is removed so the next submit attaches a fresh one and renumbers
                    // the slots, and the inputs unlock; every other error keeps the draft for a
                    // retry.
                    if (apiError != null && (apiError.ErrorCode == "feedback_code_invalid" || apiError.ErrorCode == "feedback_draft_expired" || apiError.ErrorCode == "feedback_not_found")) { _draft = null; _selected.RemoveAll(item => item.Slot == "log"); SetEditable(true); }
                    _submit.Text = _draft == null ? "提交反馈" : "继续提交";
                }
            }
        }
        finally { _busy = false; _reset.Enabled = true; }
        // The dialog is skipped if the form was disposed while the request was running.
        if (failure != null && !IsDisposed) _showResult("反馈未提交", failure);
        if (completed != null)
        {
            var reference = JsonHelper.GetString(completed, "id");
            // After success the code is cleared, but the description and images stay visible and
            // read-only. Submit remains disabled until Reset.
            _draft = null; _selected.RemoveAll(item => item.Slot == "log");
            _code.Clear(); _submit.Enabled = false; _submit.Text = "已提交"; _status.Text = "反馈已提交\r\n反馈编号：" + reference; _reference = reference; _copy.Visible = true;
            // The scroll is deferred with BeginInvoke so that it runs after the longer status text
            // has been laid out.
            BeginInvoke((Action)ScrollToStatus);
            FeedbackHistory.RecordProviderEvent("feedback", "unknown", null, "completed");
            _showResult("反馈已提交", _status.Text);
        }
    }
    private void SetEditable(bool editable)
    {
        // UpdateState is called here because thumbnails are built with the current draft state and
        // must be rebuilt when that state changes.
        _code.ReadOnly = _description.ReadOnly = !editable; _pick.Enabled = editable; UpdateState();
    }
    private void UpdateState()
    {
        // Thumbnails are always disposed and rebuilt from _selected, and the log entry is never
        // shown.
        DisposeThumbnails();
        var images = _selected.Where(item => item.Slot != "log").ToArray();
        _count.Text = images.Length + " / 5 张";
        for (var index = 0; index < images.Length; index++)
        {
            var attachment = images[index];
            var item = new AttachmentItem(attachment.Data, index + 1, _draft == null, DeviceDpi);
            // The preview copies the decoded image into its own Bitmap so the stream-backed source
            // can be disposed, and it disposes that copy after the dialog closes.
            item.Click += (_, __) => { using (var preview = new Form { Text = "图片预览", Font = Font, BackColor = ButtonTheme.SurfaceColor, Size = new Size(800, 700), StartPosition = FormStartPosition.CenterParent }) using (var stream = new MemoryStream(attachment.Data)) using (var source = Image.FromStream(stream)) using (var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = new Bitmap(source) }) { preview.Controls.Add(picture); preview.ShowDialog(this); picture.Image.Dispose(); } };
            // Removing an image rebuilds the strip, so the numbers of the images after it shift
            // down by one.
            item.Remove.Click += (_, __) => { _selected.Remove(attachment); UpdateState(); };
            _thumbs.Controls.Add(item);
        }
    }
    private void ScrollToStatus()
    {
        // This relies on the first child control being the scrolling page panel.
        if (!IsDisposed) ((FlowLayoutPanel)Controls[0]).ScrollControlIntoView(_status);
    }
    private void DisposeThumbnails()
    {
        // The controls are copied with ToArray first because disposing a control removes it from
        // the collection being walked.
        foreach (var item in _thumbs.Controls.Cast<Control>().ToArray())
        {
            foreach (var picture in item.Controls.OfType<PictureBox>()) if (picture.Image != null) picture.Image.Dispose();
            item.Dispose();
        }
        _thumbs.Controls.Clear();
    }
    /// <summary>
    /// Slot stays null for images until a submit builds the draft.
    /// </summary>
    private sealed class ImageAttachment { internal byte[] Data; internal string Slot; internal string MediaType; }
}
}
