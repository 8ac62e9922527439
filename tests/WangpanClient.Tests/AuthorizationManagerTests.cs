using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Feedback;
using Xunit;

// Drives the 授权管理 dialog as a new user does; WinForms needs a display (xvfb-run under Mono).
public class AuthorizationManagerTests
{
    [Fact]
    public void NewUserSeesNoActivationAndABadCodeIsRefusedWithoutStoringAnything()
    {
        string dataDirectory = Path.Combine(Path.GetTempPath(), "auth-dialog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDirectory);
        try
        {
            OverlayTests.OnUiThread(() =>
            {
                using (var dialog = new AuthorizationManagerForm(dataDirectory, null))
                {
                    dialog.Show();
                    Func<string[]> texts = () => OverlayTests.Find<Label>(dialog).Select(label => label.Text).ToArray();
                    Button activate = OverlayTests.Find<Button>(dialog).Single(button => button.Text == "激活");
                    // The list is read when the dialog is shown; activation waits until it is done.
                    OverlayTests.Pump(() => texts().Contains("百度网盘：未激活") && texts().Contains("哔哩哔哩：未激活") && activate.Enabled);
                    foreach (string code in new[] { "", "0123456789ABCDEFGHIKMNPQR0" })
                    {
                        OverlayTests.Find<TextBox>(dialog).Single().Text = code;
                        activate.PerformClick();
                        // A code that passed would have turned the dialog busy before its first request.
                        Assert.True(activate.Enabled);
                        Assert.Contains("授权码格式不正确", texts());
                    }
                    Assert.False(File.Exists(Path.Combine(dataDirectory, "platform-authorizations.json")));
                    Assert.False(Directory.Exists(Path.Combine(dataDirectory, "binding-history")));
                }
            });
        }
        finally
        {
            Directory.Delete(dataDirectory, true);
        }
    }
}
