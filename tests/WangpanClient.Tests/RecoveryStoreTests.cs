using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Feedback;
using Xunit;

public class RecoveryStoreTests : IDisposable
{
    const string Endpoint = "https://api.service.example";
    const string Instance = "00000000000000000000000000000001";
    const string Device = "00000000000000000000000000000003";
    const string Code = "01234-56789-ABCDE-FGHJK-MNPQR0";
    static readonly string Fingerprint = new string('f', 64);
    readonly string directory = Path.Combine(Path.GetTempPath(), "recovery-store-" + Guid.NewGuid().ToString("N"));

    public RecoveryStoreTests() { Directory.CreateDirectory(directory); }
    public void Dispose() { Directory.Delete(directory, true); }

    [Fact]
    public void RequestsAreKeptAcrossReopeningWithTheirResult()
    {
        var created = new RecoveryStore(directory).CreateRecord(Endpoint, Instance, Device, Fingerprint, ActivationProtocol.NormalizeActivationCode(Code), "换了主板");

        var store = new RecoveryStore(directory);
        var saved = Assert.Single(store.GetRecords(Instance, Fingerprint));
        Assert.Empty(store.GetRecords(Instance, new string('e', 64)));
        Assert.Equal(created.RequestId, saved.RequestId);
        Assert.Matches("\\A[0-9a-f]{32}\\z", saved.RequestId);
        Assert.Equal(ActivationProtocol.HashSha256Hex(Encoding.ASCII.GetBytes(ActivationProtocol.NormalizeActivationCode(Code))), saved.CodeHash);
        Assert.Equal("换了主板", saved.Reason);
        Assert.Equal(1, saved.Sequence);
        // Saved before sending: until the service answers, the request has no result.
        Assert.Null(store.ReadResult(saved));
        Assert.DoesNotContain("MNPQR", File.ReadAllText(Path.Combine(directory, "recovery-requests.private.json")));

        store.SaveResult(saved, new Dictionary<string, object> { { "application_id", Instance }, { "query_token", new string('A', 43) }, { "status", "rejected" }, { "server_time", 1 } });
        var result = new RecoveryStore(directory).ReadResult(saved);
        Assert.Equal("rejected", result["status"]);
        Assert.Equal(new string('A', 43), result["query_token"]);

        var retry = store.CreateRetry(saved, "rejected", Code, "再次申请");
        Assert.Equal(2, retry.Sequence);
        Assert.NotEqual(saved.RequestId, retry.RequestId);
        Assert.Equal(2, new RecoveryStore(directory).GetRecords(Instance, Fingerprint).Length);
    }

    [Fact]
    public void RetryNeedsTheOriginalCodeAndAClosedRequest()
    {
        var store = new RecoveryStore(directory);
        var original = store.CreateRecord(Endpoint, Instance, Device, Fingerprint, Code, "原因");
        Assert.Throws<IOException>(() => store.CreateRetry(original, "expired", "ABCDE-FGHJK-MNPQR-01234-56789W", "原因"));
        Assert.Throws<InvalidOperationException>(() => store.CreateRetry(original, "pending", Code, "原因"));
        Assert.Single(store.GetRecords(Instance, Fingerprint));
    }

    [Fact]
    public void DamagedOrOversizedFileIsRefused()
    {
        string path = Path.Combine(directory, "recovery-requests.private.json");
        File.WriteAllText(path, "{\"schema\":1,\"requests\":[{\"request_id\":\"x\"}]}");
        Assert.Throws<IOException>(() => new RecoveryStore(directory).GetRecords(Instance, Fingerprint));
        File.WriteAllText(path, "{\"schema\":1,\"requests\":[]}" + new string(' ', 1048576));
        Assert.Throws<IOException>(() => new RecoveryStore(directory).GetRecords(Instance, Fingerprint));
    }
}
