using System;
using System.IO;
using System.Reflection;
using Feedback;
using Licensing;
using Xunit;

public class StartTests
{
    [Theory]
    [InlineData("--bogus")]
    [InlineData("--sign-restore-device-record", "https://api.service.example", "record.json")]
    [InlineData("--other", "https://api.service.example", "record.json", "out.json")]
    public void AnyOtherArgumentsExitWithTwoWithoutAWindow(params string[] args)
    {
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        try
        {
            main.Invoke(null, new object[] { args });
            Assert.Equal(2, Environment.ExitCode);
        }
        finally { Environment.ExitCode = 0; }
    }

    [Fact]
    public void ReadingWithoutAuthorizationAsksToAuthorizeFirst()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var store = new PlatformAuthStore(Path.Combine(directory, "platform-authorizations.json"));
        Exception error = Assert.ThrowsAny<Exception>(() => store.FindAuthorization("baidu"));
        // What the share query shows in its message box.
        Assert.Equal("请先到我的页面激活授权，再读取分享。", ErrorReporter.FindErrorMessage(error, ""));
    }
}
