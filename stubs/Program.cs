// Stand-in for the program's own /v2 service (https://api.service.example) and for the file and
// video download hosts, which can't be reached here. Not part of the client's build or tests;
// start.sh beside it makes the certificate, points the host names at this machine and starts it.
// - licence routes always refuse, in the error shape ApiException reads;
// - GET /v2/info answers what VersionGuard and EnrollmentClient check;
// - GET /v2/client-updates/windows answers from client-update.json, read on each request;
// - the feedback routes store what they receive under data/feedback/<id>/;
// - the download host names serve the files under data/files/ with Range, ETag and If-Match.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Net.Http.Headers;

var app = WebApplication.CreateBuilder(args).Build();
string root = app.Environment.ContentRootPath;
string data = Path.Combine(root, "data");
string policyPath = Path.Combine(root, "client-update.json");
string feedbackDir = Path.Combine(data, "feedback"), filesDir = Path.Combine(data, "files");
Directory.CreateDirectory(feedbackDir);
Directory.CreateDirectory(filesDir);
// The instance id is made once and kept, so the client sees the same service after a restart.
string instanceFile = Path.Combine(data, "instance-id");
if (!File.Exists(instanceFile)) File.WriteAllText(instanceFile, NewId());
string instanceId = File.ReadAllText(instanceFile).Trim();
var feedbackGate = new object();
var api = app.MapGroup("/v2").RequireHost("api.service.example");

api.MapGet("/info", () => Results.Json(new {
    protocol_major = 2, protocol_minor = 0, min_client_version = "1.0.0", instance_id = instanceId,
    server_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), request_id = NewId() }));

// No licence is ever granted: every licence route refuses, and so do the routes that need a
// licence session.
var refusals = new Dictionary<string, (int Status, string Code)> {
    ["POST /v2/devices/enroll"] = (403, "license_code_invalid"),
    ["POST /v2/licenses/activate"] = (403, "license_code_invalid"),
    ["POST /v2/auth/discover"] = (404, "license_not_found"),
    ["POST /v2/auth/session"] = (404, "license_not_found"),
    ["POST /v2/recovery/requests"] = (403, "recovery_unavailable"),
    ["GET /v2/recovery/requests/{id}"] = (404, "recovery_not_found"),
    ["POST /v2/shares/list"] = (401, "session_expired"),
    ["POST /v2/shares/resolve"] = (401, "session_expired"),
    ["POST /v2/licenses/preflight"] = (401, "session_expired"),
    ["GET /v2/licenses/current"] = (401, "session_expired"),
    ["GET /v2/jobs/{id}"] = (401, "session_expired"),
};
foreach (var (route, refusal) in refusals)
    api.MapMethods(route.Split(' ')[1][3..], new[] { route.Split(' ')[0] }, () => Refuse(refusal.Status, refusal.Code));
// A challenge is refused as the route its purpose leads to, e.g. "activate" as /v2/licenses/activate.
var purposes = new Dictionary<string, string> {
    ["enroll"] = "POST /v2/devices/enroll", ["discover"] = "POST /v2/auth/discover", ["activate"] = "POST /v2/licenses/activate",
    ["session"] = "POST /v2/auth/session", ["recovery"] = "POST /v2/recovery/requests" };
api.MapPost("/auth/challenge", async (HttpRequest request) =>
    purposes.TryGetValue(Text(await ReadObject(request), "purpose"), out var route)
        ? Refuse(refusals[route].Status, refusals[route].Code) : Refuse(400, "invalid_request_fields"));

api.MapGet("/client-updates/windows", () => {
    try {
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip };
        if (JsonNode.Parse(File.ReadAllText(policyPath), null, options) is JsonObject policy)
            return Results.Text(policy.ToJsonString(), "application/json");
        app.Logger.LogError("{Policy} does not hold a JSON object", policyPath);
    } catch (Exception e) when (e is IOException or JsonException) {
        app.Logger.LogError("{Policy} is unreadable: {Message}", policyPath, e.Message);
    }
    return Refuse(500, "internal_error");
});

// A draft is stored as data/feedback/<id>/draft.json; each attachment beside it as <slot>.<ext>;
// complete.json marks it submitted. A repeated submit of the same draft (same operation_id) gets
// the same id and token back, with the slots already held, so the client sends only the rest.
api.MapPost("/feedback", async (HttpRequest request) => {
    var body = await ReadObject(request);
    if (body == null) return Refuse(400, "invalid_json");
    if (Text(body, "description").Trim() == "") return Refuse(400, "feedback_description_required");
    if (body["attachments"] is not JsonArray || !IsOperationId(Text(body, "operation_id"))) return Refuse(400, "invalid_request_fields");
    lock (feedbackGate) {
        foreach (string dir in Directory.GetDirectories(feedbackDir)) {
            var draft = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "draft.json")))!;
            if (Text(draft["draft"], "operation_id") == Text(body, "operation_id"))
                return Results.Json(new { id = Path.GetFileName(dir), upload_token = Text(draft, "upload_token"), uploaded = Stored(dir), request_id = NewId() });
        }
        string id = "FB" + DateTime.UtcNow.ToString("yyyyMMdd") + "-" + NewId()[..8];
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Directory.CreateDirectory(Path.Combine(feedbackDir, id));
        var stored = new JsonObject { ["upload_token"] = token, ["received_at"] = DateTimeOffset.UtcNow.ToString("o"), ["draft"] = body };
        File.WriteAllText(Path.Combine(feedbackDir, id, "draft.json"), stored.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        return Results.Json(new { id, upload_token = token, uploaded = Array.Empty<string>(), request_id = NewId() });
    }
});
api.MapPost("/feedback/{id}/attachments/{slot}", async (string id, string slot, HttpRequest request) => {
    string? dir = DraftFolder(id, request);
    if (dir == null) return Refuse(404, "feedback_not_found");
    var draft = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "draft.json")))!;
    var declared = draft["draft"]!["attachments"]!.AsArray().FirstOrDefault(item => Text(item, "slot") == slot);
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    byte[] bytes = buffer.ToArray();
    string mediaType = (request.ContentType ?? "").Split(';')[0].Trim();
    // The bytes must be what the draft declared for this slot.
    if (declared == null || !Regex.IsMatch(slot, @"\A[A-Za-z0-9_-]{1,32}\z") || Text(declared, "media_type") != mediaType
        || declared["size"] is not JsonValue size || !size.TryGetValue(out long length) || length != bytes.Length || Text(declared, "sha256") != Convert.ToHexStringLower(SHA256.HashData(bytes)))
        return Refuse(400, "invalid_request_fields");
    string extension = mediaType == "image/png" ? ".png" : mediaType == "image/jpeg" ? ".jpg" : mediaType == "application/gzip" ? ".gz" : ".bin";
    lock (feedbackGate) File.WriteAllBytes(Path.Combine(dir, slot + extension), bytes);
    return Results.Json(new { id, slot, request_id = NewId() });
});
api.MapPost("/feedback/{id}/complete", (string id, HttpRequest request) => {
    string? dir = DraftFolder(id, request);
    if (dir == null) return Refuse(404, "feedback_not_found");
    var draft = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "draft.json")))!;
    lock (feedbackGate) {
        // Every declared attachment must have arrived; the client then sends the missing ones again.
        if (draft["draft"]!["attachments"]!.AsArray().Any(item => !Stored(dir).Contains(Text(item, "slot"))))
            return Refuse(409, "feedback_attachments_missing");
        File.WriteAllText(Path.Combine(dir, "complete.json"), new JsonObject { ["completed_at"] = DateTimeOffset.UtcNow.ToString("o") }.ToJsonString());
    }
    app.Logger.LogInformation("Feedback {Id} stored in {Folder}", id, dir);
    return Results.Json(new { id, request_id = NewId() });
});

// Download hosts: the path names a file under data/files; any host name the client accepts.
app.MapGet("/{**path}", (string? path) => {
    string file = Path.GetFullPath(Path.Combine(filesDir, path ?? ""));
    if (!file.StartsWith(filesDir + Path.DirectorySeparatorChar) || !File.Exists(file)) return Results.NotFound();
    var info = new FileInfo(file);
    var etag = new EntityTagHeaderValue("\"" + info.Length.ToString("x") + "-" + info.LastWriteTimeUtc.Ticks.ToString("x") + "\"");
    return Results.File(file, "application/octet-stream", null, null, etag, true);
}).RequireHost("d.pcs.baidu.com", "*.baidupcs.com", "*.bilivideo.com", "*.v.smtcdns.com");

app.Run();

static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
static bool IsOperationId(string value) => Regex.IsMatch(value, @"\A[0-9a-f]{32}\z");
static IResult Refuse(int status, string code) => Results.Json(new { error = new { code }, request_id = NewId() }, statusCode: status);
static string Text(JsonNode? node, string name) =>
    node is JsonObject item && item[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
static async Task<JsonObject?> ReadObject(HttpRequest request) {
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject; } catch (JsonException) { return null; }
}
static string[] Stored(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName)
    .Where(name => name != "draft.json" && name != "complete.json").Select(name => Path.GetFileNameWithoutExtension(name!)).ToArray();
// The folder of a draft whose upload token the request carries, or null.
string? DraftFolder(string id, HttpRequest request) {
    string dir = Path.Combine(feedbackDir, id);
    if (!Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,64}\z") || !File.Exists(Path.Combine(dir, "draft.json"))) return null;
    var draft = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "draft.json")));
    return request.Headers.Authorization.ToString() == "Feedback " + Text(draft, "upload_token") ? dir : null;
}
