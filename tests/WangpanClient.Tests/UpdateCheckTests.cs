using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Feedback;
using Licensing;
using Xunit;

[Collection("ui")]
public class UpdateCheckTests
{
    private Dictionary<string, object> answer;

    /// <summary>
    /// Starts the update manager on a new data directory with the answer field as the service's
    /// answer, and checks once.
    /// </summary>
    private string Start(Dictionary<string, object> first)
    {
        string directory = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        answer = first;
        UpdateManager.Initialize(directory, token => Task.FromResult(answer));
        Check(answer);
        return directory;
    }

    private void Check(Dictionary<string, object> next)
    {
        answer = next;
        UpdateManager.CheckForUpdateAsync(true, CancellationToken.None).GetAwaiter().GetResult();
    }

    [Fact]
    public void MalformedAnswerKeepsThePolicyAndEndsInTheProgramsMessage()
    {
        try
        {
            string directory = Start(UpdateRuleTests.Policy("999.0", "0.1"));
            UpdateManager.Initialize(directory, token => Task.FromResult(answer));
            // The policy cached by the first check is read back on Initialize and survives the bad answer.
            Assert.Equal("999.0", UpdateManager.Policy.LatestVersion);
            Check(new Dictionary<string, object> { { "latest_version", 5 } });
            Assert.Equal("暂时无法检查更新，请检查网络后重试。", UpdateManager.Error);
            Assert.Equal("999.0", UpdateManager.Policy.LatestVersion);
        }
        finally { UpdateManager.Initialize(null); }
    }

    [Fact]
    public void ReminderShowsOnceADayPerVersion()
    {
        try
        {
            Start(UpdateRuleTests.Policy(UpdateManager.Installed, "0.1"));
            Assert.False(UpdateManager.ShouldShowReminder(true));
            Check(UpdateRuleTests.Policy("999.0", "0.1"));
            Assert.True(UpdateManager.ShouldShowReminder(false));
            Assert.False(UpdateManager.ShouldShowReminder(false));
            Assert.True(UpdateManager.ShouldShowReminder(true));
            Check(UpdateRuleTests.Policy("999.1", "0.1"));
            Assert.True(UpdateManager.ShouldShowReminder(false));
        }
        finally { UpdateManager.Initialize(null); }
    }

    [Fact]
    public void RequiredVersionStopsBusinessWorkAndThePromptOnlyExits()
    {
        try
        {
            Start(UpdateRuleTests.Policy("999.0", "0.1"));
            CancellationToken running = UpdateManager.BusinessCancellation;
            UpdateManager.ApplyUpdateResponse(new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", "client_update_required" } } }, { "update", UpdateRuleTests.Policy("999.0", "999.0") } });
            Assert.True(UpdateManager.Forced);
            Assert.True(running.IsCancellationRequested);
            Assert.True(UpdateManager.BusinessCancellation.IsCancellationRequested);
            Assert.Equal("client_update_required", Assert.Throws<ApiException>(() => UpdateManager.ThrowIfUpdateRequired()).ErrorCode);

            bool exitRequested = false;
            OverlayTests.OnUiThread(() =>
            {
                using (var prompt = new UpgradePromptForm(true))
                {
                    prompt.ExitRequested += () => exitRequested = true;
                    prompt.Show();
                    var buttons = new List<Button>(OverlayTests.Find<Button>(prompt));
                    Assert.All(buttons, button => Assert.False(button.Enabled));
                    prompt.UpdateDetails(true, null);
                    prompt.Close();
                    Assert.True(prompt.Visible);
                    buttons.Find(button => button.Text == "退出").PerformClick();
                    Assert.True(exitRequested);
                    prompt.AllowClose = true;
                    prompt.Close();
                    Assert.True(prompt.IsDisposed || !prompt.Visible);
                }
            });

            Check(UpdateRuleTests.Policy("999.0", "0.1"));
            Assert.False(UpdateManager.Forced);
            Assert.False(UpdateManager.BusinessCancellation.IsCancellationRequested);
        }
        finally { UpdateManager.Initialize(null); }
    }
}
