using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (var dialog = new AuthorizationManagerForm(dataDirectory, null))
            {
                dialog.Show();
                Func<string[]> texts = () => Controls(dialog).OfType<Label>().Select(label => label.Text).ToArray();
                Button activate = Controls(dialog).OfType<Button>().Single(button => button.Text == "激活");
                // The list is read when the dialog is shown; activation waits until it is done.
                Pump(() => texts().Contains("百度网盘：未激活") && texts().Contains("哔哩哔哩：未激活") && activate.Enabled);
                foreach (string code in new[] { "", "0123456789ABCDEFGHIKMNPQR0" })
                {
                    Controls(dialog).OfType<TextBox>().Single().Text = code;
                    activate.PerformClick();
                    // A code that passed would have turned the dialog busy before its first request.
                    Assert.True(activate.Enabled);
                    Assert.Contains("授权码格式不正确", texts());
                }
                Assert.False(File.Exists(Path.Combine(dataDirectory, "platform-authorizations.json")));
                Assert.False(Directory.Exists(Path.Combine(dataDirectory, "binding-history")));
            }
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            Directory.Delete(dataDirectory, true);
        }
    }

    private static IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control nested in Controls(child)) yield return nested;
        }
    }

    private static void Pump(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "the dialog did not finish reading the authorizations");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
