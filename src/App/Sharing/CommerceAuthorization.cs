/*
 * Builds the licensing UI pieces and checks the entry configuration that carries a QR image for
 * each commerce action. Both BuildActionUrl and LoadEntryQrCode accept only the action strings
 * trial, purchase and referral. LoadEntryQrCode checks the parsed configuration in a fixed order:
 * global switch, version, the action's entry, that entry's optional switch, then its https URL.
 * Only then is the embedded image passed to DecodeQrImage. IsAuthorizationError lets callers
 * detect license or quota failures that are wrapped in other exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using App.Media;

namespace App.Sharing {
internal static class CommerceAuthorization {
    internal const string EntryConfigUrl = "https://share-portal.example/authorization/entry.json"; internal const string BaseUrl = "https://share-portal.example";
    internal const string EntryUnavailableMessage = "正式小程序入口尚未开放，请稍后再试。已有授权码可返回授权管理激活。";
    /// <summary>
    /// The action is checked against the allowed values before it is concatenated unescaped into
    /// the query string.
    /// </summary>
    internal static string BuildActionUrl(string action){if(action!="trial"&&action!="purchase"&&action!="referral")throw new ArgumentException("操作类型无效");return "https://share-portal.example/authorization/?action="+action+"&client=windows";}
    internal static bool IsAuthorizationError(Exception error) {
        // Follows at most eight levels of InnerException, and the first ServiceException found
        // decides the result. For example, a ServiceException with another reason at depth 1
        // returns false, even if a license_expired one sits deeper.
        for(int depth = 0; error != null && depth < 8; depth++,error=error.InnerException){
            ServiceException serviceError = error as ServiceException; if(serviceError != null)return serviceError.Reason == "license_expired" || serviceError.Reason == "quota_exhausted";
        } return false;
    }
    internal static TableLayoutPanel CreateCommerceActionPanel(Form owner, Func<bool> canProceed, Action<Form> purchaseAction, Action<Form> trialAction = null)
    {
        var trialButton = new Button {
            Text = "免费试用", Dock = DockStyle.Fill, Enabled = trialAction != null };
        var purchaseButton = new Button {
            Text = "购买授权", Dock = DockStyle.Fill, Enabled = purchaseAction != null };
        var panel = new TableLayoutPanel{
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Name = "ClientCommerceActions"
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        panel.Controls.Add(trialButton);
        panel.Controls.Add(purchaseButton);
        // canProceed is evaluated on every click before the action runs, so the caller can refuse
        // at that moment. A null action also leaves its button disabled.
        trialButton.Click += (_, __) => { if(canProceed() && trialAction != null) trialAction(owner); };
        purchaseButton.Click += (_, __) => { if(canProceed() && purchaseAction != null) purchaseAction(owner); };
        // On each layout pass, any child with a nonzero minimum width has that width reset to zero
        // and keeps its height. This lets the two 50% columns shrink the buttons instead of being
        // held open by them.
        panel.Layout += (_, __) => {
            foreach (Control control in panel.Controls) {
                var minimumSize = control.MinimumSize;
                if (minimumSize.Width == 0) continue;
                control.MinimumSize = new Size(0, control.MinimumSize.Height);
            }
        };
        return panel;
    }
    internal static bool ShowLicensePrompt(Form owner, string title, string message) {
        // The dialog is disposed once ShowDialog returns. Escape, the cancel button or closing the
        // window all yield false.
        using (var dialog = new Form()) {
            dialog.Text = title; dialog.Font = owner.Font; dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ClientSize = new Size(480, 210); dialog.MinimumSize = new Size(400, 240);
            dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.ShowInTaskbar = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            dialog.Controls.Add(layout);
            layout.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, AutoSize = true }, 0, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var okButton = new Button { Text = "获取授权", AutoSize = true, DialogResult = DialogResult.OK };
            var cancelButton = new Button { Text = "暂不", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(okButton); buttons.Controls.Add(cancelButton);
            layout.Controls.Add(buttons, 0, 1); dialog.CancelButton = cancelButton;
            ButtonTheme.ApplyTheme(dialog); ButtonTheme.StylePrimaryButton(okButton);
            return dialog.ShowDialog(owner) == DialogResult.OK;
        }
    }
    internal static Bitmap LoadEntryQrCode(string json, string action) {
        if(action != "trial"&&action != "purchase"&&action != "referral")throw new ArgumentException("操作类型无效");
        // Null input and input over a million characters are rejected before any parsing.
        if(json == null || json.Length > 1000000)throw new IOException("入口配置无效，请重试。");
        var config = JsonHelper.A(json); object enabled;
        // The top-level enabled value must be a real boolean true; a missing key, a non-boolean
        // value or false all produce EntryUnavailableMessage.
        if(config == null || !config.TryGetValue("enabled", out enabled) || !(enabled is bool) || !(bool) enabled)throw new IOException(EntryUnavailableMessage);
        if(JsonHelper.a(config, "version") != 1)throw new IOException("入口配置版本暂不支持，请打开引导页。");
        object entryValue;if(!config.TryGetValue(action, out entryValue) || !(entryValue is Dictionary<string, object>))throw new IOException(action=="referral"?"推荐中心正式入口尚未开放，请稍后重试。":EntryUnavailableMessage);
        var entry = (Dictionary<string, object>) entryValue; object entryEnabled;
        // The per-entry enabled key is optional, so its absence means open. If it is present, it
        // must be boolean true.
        if(entry.TryGetValue("enabled", out entryEnabled) && (!(entryEnabled is bool) || !(bool) entryEnabled))throw new IOException("该小程序入口暂未开放，请稍后重试。");
        string qr = JsonHelper.A(entry, "qr"), url = JsonHelper.A(entry, "url"); Uri uri;
        // The URL must be absolute, use https and carry no user-info part, or the whole
        // configuration is rejected.
        if(!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))throw new IOException("入口配置无效，请重试。");
        return DecodeQrImage(qr);
    }
    internal static Bitmap DecodeQrImage(string dataUri) {
        // Only the exact, case-sensitive PNG or JPEG base64 data-URI prefixes are accepted.
        string prefix = dataUri.StartsWith("data:image/png;base64,", StringComparison.Ordinal) ? "data:image/png;base64," : dataUri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) ? "data:image/jpeg;base64," : null;
        // The 450000-character cap covers the whole string, prefix included.
        if (prefix == null || dataUri.Length > 450000) throw new IOException("小程序码暂不可用，请打开引导页。");
        var bytes = Convert.FromBase64String(dataUri.Substring(prefix.Length));
        using (var stream = new MemoryStream(bytes)) {
            using (var image = Image.FromStream(stream, true, true)) {
                // Each side must be between 120 and 2048 pixels inclusive. For example, 100×300
                // fails on width.
                if (image.Width < 120 || image.Height < 120 || image.Width > 2048 || image.Height > 2048)
                    throw new IOException("小程序码尺寸无效，请重新读取。");
                // Copying into a new Bitmap gives a result that does not depend on the stream,
                // which is disposed right after.
                return new Bitmap(image);
            }
        }
    }
}
}
