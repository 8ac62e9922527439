/*
 * Runs one anonymous share-link query against a service endpoint and keeps its identifiers in a
 * small JSON record file, so the same input, even from a later process, resumes the same query.
 * Create hashes the text and password. Under a cross-process named mutex it then reuses the saved
 * record when the endpoint and hash match, or writes a fresh one with a random token and two
 * operation ids. FetchAsync posts or polls the query and writes the returned query id back into
 * the record; on success it holds the result and its expiry. BindAsync requires a successful
 * fetch, and Discard deletes the record when the query cannot be resumed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Sharing;

namespace App.Media
{
    internal sealed class AnonymousQuery
    {
        private readonly string recordPath;
        private readonly byte[] requestBody;
        private readonly RequestHandler handler;
        private readonly string requestHash;
        private readonly string operation;
        private readonly string token;
        private readonly string bindOperation;
        internal readonly string Endpoint;
        /// <summary>
        /// Server clock values from the success response, compared in Expired against whole
        /// stopwatch seconds; the stopwatch restarts at that moment, so server time plus local
        /// elapsed time estimates the current server time.
        /// </summary>
        private long expiresAt;
        private long serverTime;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private string queryId;
        private string provider;
        private Dictionary<string, object> result;
        internal string QueryId
        {
            get { return queryId; }
            private set { queryId = value; }
        }
        internal string Provider
        {
            get { return provider; }
            private set { provider = value; }
        }
        internal Dictionary<string, object> Result
        {
            get { return result; }
            private set { result = value; }
        }
        internal bool Expired
        {
            // False until a fetch succeeds. Example: server_time 1000 and expires_at 1600 give
            // Expired once 600 seconds have elapsed, because 1600 <= 1000 + 600; fractional
            // seconds are truncated by the cast.
            get { return Result != null && expiresAt <= serverTime + (long)stopwatch.Elapsed.TotalSeconds; }
        }
        private AnonymousQuery(string recordPath, string endpoint, Dictionary<string, object> record,
            Dictionary<string, object> request, RequestHandler handler)
        {
            this.recordPath = recordPath;
            this.Endpoint = endpoint;
            this.handler = handler;
            this.operation = JsonHelper.GetString(record, "operation");
            this.token = JsonHelper.GetString(record, "token");
            this.requestHash = JsonHelper.GetString(record, "request_hash");
            this.bindOperation = JsonHelper.GetString(record, "bind_operation");
            this.QueryId = JsonHelper.GetString(record, "query_id");
            // This mutates the caller's dictionary after Create has already hashed it, so the
            // stored request_hash covers only text and pwd and stays the same across retries with
            // the same input.
            request["operation_id"] = this.operation;
            this.requestBody = Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(request));
        }
        private static T WithRecordLock<T>(string recordPath, Func<T> op)
        {
            // Upper-casing the full path makes differently cased spellings of the same path share
            // one mutex; the Local prefix scopes it to the current session.
            string mutexName = "Local\\Wangpan.AnonymousQuery." +
                Protocol.Sha256Hex(Encoding.UTF8.GetBytes(recordPath.ToUpperInvariant()));
            using (Mutex mutex = new Mutex(false, mutexName))
            { bool got = false;
                try {
                    try { got = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (AbandonedMutexException) { got = true; }
                    if (!got) { throw new IOException("另一查询正在保存，请稍后重试"); }
                    return op();
                } finally { if (got) mutex.ReleaseMutex(); } }
        }
        private static Dictionary<string, object> ReadRecord(string path)
        {
            if (!File.Exists(path)) return null;
            // A record that is a reparse point is refused rather than followed.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("查询记录不可重定向");
            string text;
            using(FileStream fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                // Records outside 1 to 4096 bytes are rejected before reading, and the decoder
                // throws on invalid UTF-8 instead of substituting characters.
                if(fs.Length<1||fs.Length>4096) throw new IOException("查询记录大小不合法");
                using(StreamReader reader=new StreamReader(fs,new UTF8Encoding(false,true),false))
                    text=reader.ReadToEnd();
            }
            Dictionary<string,object> value=JsonHelper.DeserializeJson(text);
            // Exactly the seven keys Create writes must be present; query_id may be empty before
            // the service assigns one, and the endpoint must already be in the canonical form that
            // re-normalizing produces.
            if(value.Count!=7||JsonHelper.GetLong(value,"schema")!=1||
                !Regex.IsMatch(JsonHelper.GetString(value,"operation"),@"\A[0-9a-f]{32}\z")||
                !Regex.IsMatch(JsonHelper.GetString(value,"bind_operation"),@"\A[0-9a-f]{32}\z")||
                !Regex.IsMatch(JsonHelper.GetString(value,"request_hash"),@"\A[0-9a-f]{64}\z")||
                !Regex.IsMatch(JsonHelper.GetString(value,"query_id"),@"\A(?:[0-9a-f]{32})?\z")||
                !Regex.IsMatch(JsonHelper.GetString(value,"token"),@"\A[A-Za-z0-9_-]{43}\z")||
                new ApiEndpoint(JsonHelper.GetString(value,"endpoint"),false).ServiceUri.AbsoluteUri.TrimEnd('/')!=
                JsonHelper.GetString(value,"endpoint"))
                throw new IOException("查询记录格式不合法");
            return value;
        }
        internal static AnonymousQuery Create(string dir, string endpoint, string input, string password,
            RequestHandler handler = null)
        {
            endpoint=new ApiEndpoint(endpoint,false).ServiceUri.AbsoluteUri.TrimEnd('/');
            if(string.IsNullOrWhiteSpace(input)) throw new IOException("请粘贴分享链接或完整分享文本");
            var request_body=new Dictionary<string,object>{{"text",input},{"pwd",password??""}};
            // The request is serialized once here for the hash and once more for the size check;
            // both cover only text and pwd.
            string request_hash=Protocol.Sha256Hex(Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(request_body)));
            // The serialized request plus 64 bytes must not exceed 32768 bytes.
            if(Encoding.UTF8.GetByteCount(JsonHelper.SerializeJson(request_body))+64>32768)
                throw new IOException("分享文本过长");
            string path=Path.Combine(Path.GetFullPath(dir),"anonymous-query.json");
            return WithRecordLock(path, () => {
                var saved=ReadRecord(path);
                // A missing record, another endpoint or different input starts a new query and
                // overwrites the file; otherwise the saved operation, token and query id are
                // reused.
                if(saved==null||JsonHelper.GetString(saved,"endpoint")!=endpoint||
                    JsonHelper.GetString(saved,"request_hash")!=request_hash) {
                    byte[] token=new byte[32];
                    using(RandomNumberGenerator rng=RandomNumberGenerator.Create()) rng.GetBytes(token);
                    // The 32 random bytes encode to 44 Base64 characters ending in one '=', which
                    // is trimmed to 43 URL-safe characters, matching the token pattern ReadRecord
                    // checks.
                    saved=new Dictionary<string,object>{
                        {"schema",1},{"endpoint",endpoint},
                        {"operation",Guid.NewGuid().ToString("N")},
                        {"token",Convert.ToBase64String(token).TrimEnd('=').Replace('+','-').Replace('/','_')},
                        {"bind_operation",Guid.NewGuid().ToString("N")},
                        {"request_hash",request_hash},{"query_id",""}};
                    JsonHelper.WriteAllTextAtomic(path,JsonHelper.SerializeJson(saved));
                }
                return new AnonymousQuery(path,endpoint,saved,request_body,handler);
            });
        }
        internal void Discard() { WithRecordLock(recordPath,DeleteRecord); }
        private void SetQueryId(string queryID)
        {
            // A query id must be 32 lowercase hex characters and, once known, may not change
            // between responses.
            if(!Regex.IsMatch(queryID,@"\A[0-9a-f]{32}\z")||
                (QueryId.Length!=0&&QueryId!=queryID)) throw new IOException("查询编号不一致");
            QueryId=queryID; WithRecordLock(recordPath,()=>{
                var saved=ReadRecord(recordPath);
                // The id is written only if the file still belongs to this instance's operation,
                // so a record that another Create has replaced is left untouched.
                if(saved!=null&&JsonHelper.GetString(saved,"operation")==operation)
                { saved["query_id"]=queryID; JsonHelper.WriteAllTextAtomic(recordPath,JsonHelper.SerializeJson(saved)); }
                return true;});
        }
        internal async Task<Dictionary<string,object>> FetchAsync(CancellationToken ct)
        {
            using(var api=new ApiClient(new ApiEndpoint(Endpoint,false))) {
            var watch=Stopwatch.StartNew();
            try {
                // Without a query id the request body is posted to create the query; with one, a
                // resumed query is polled with an empty GET.
                Dictionary<string,object> state=await SendAsync(api,QueryId.Length==0?"POST":"GET",
                    QueryId.Length==0?"/v2/queries":"/v2/queries/"+QueryId,
                    QueryId.Length==0?requestBody:new byte[0],ct).ConfigureAwait(false);
                while(true) {
                    ct.ThrowIfCancellationRequested();
                    // Every response, including the first, must carry the query id, which is
                    // persisted before its status is examined.
                    SetQueryId(JsonHelper.GetString(state,"query_id"));
                    string status=JsonHelper.GetString(state,"status");
                    if(status=="failed") {
                        // A failed query cannot be resumed, so the record is removed before the
                        // service error is raised.
                        Discard();
                        object detail;
                        state.TryGetValue("user_message",out detail);
                        throw new ServiceException(502,JsonHelper.GetString(state,"error"),0,detail as string);
                    }
                    if(status=="succeeded") {
                        Provider=JsonHelper.GetString(state,"provider_id");
                        var fetched=JsonHelper.GetObject(state,"result");
                        // The result's provider must equal the reported one, and "universal" is
                        // refused. Result is set only once every check has passed.
                        if(JsonHelper.GetString(fetched,"provider_id")!=Provider||Provider=="universal")
                            throw new IOException("查询内容平台不一致");
                        serverTime=JsonHelper.GetLong(state,"server_time"); expiresAt=JsonHelper.GetLong(state,"expires_at");
                        // Thrown inside the try, this reaches the catch below, which discards the
                        // record for query_expired.
                        if(serverTime<=0||expiresAt<=serverTime) throw new ServiceException(410,"query_expired",0,null);
                        stopwatch.Restart();
                        Result=fetched;
                        return Result;
                    }
                    if(status!="queued"&&status!="running")
                        throw new IOException("查询状态不合法");
                    // Polling stops after an hour, counted from the start of this call, but the
                    // record is kept, so calling again with the same input resumes by GET with the
                    // saved query id.
                    if(watch.Elapsed>=TimeSpan.FromHours(1))
                        throw new IOException("查询仍在处理，请使用相同输入继续查询");
                    await Task.Delay(1100,ct).ConfigureAwait(false);
                    state=await SendAsync(api,"GET","/v2/queries/"+QueryId,new byte[0],ct)
                        .ConfigureAwait(false);
                }
            }
            catch(ServiceException ex) {
                // These reasons delete the record so the next Create starts a new query; any other
                // service error leaves it for resumption.
                if(ex.Reason=="query_expired"||ex.Reason=="query_not_found"||
                    ex.Reason=="query_credential_required"||ex.Reason=="unsupported_provider"||
                    ex.Reason=="invalid_content_url"||ex.Reason=="invalid_share_url"||
                    ex.Reason=="invalid_extraction_code"||
                    ex.Reason=="extraction_code_conflict"||
                    ex.Reason=="ambiguous_content_urls") Discard();
                throw;
            }}
        }
        internal async Task<Dictionary<string,object>> BindAsync
            (ApiSession session,CancellationToken ct)
        {
            // Binding needs the result and query id from a successful FetchAsync on this instance.
            if(Result==null||QueryId.Length==0)
                throw new IOException("请先查询分享内容");
            // The bind operation id comes from the record, so repeated binds for the same input
            // send the same value.
            var body=new Dictionary<string,object>{{"query_token",token},
                {"operation_id",bindOperation}};
            var response=await session.RequestJsonAsync("POST","/v2/queries/"+QueryId+"/bind",body,ct)
                .ConfigureAwait(false);
            // The bound provider must match the one reported when the query succeeded.
            if(JsonHelper.GetString(response,"provider_id")!=Provider) throw new IOException("下载绑定平台不一致");
            return response;
        }
        /// <summary>
        /// Deletes only a record whose operation matches this instance's; the bool return lets it
        /// run through WithRecordLock.
        /// </summary>
        private bool DeleteRecord() { var saved=ReadRecord(recordPath); if(saved!=null&&JsonHelper.GetString(saved,"operation")==operation) File.Delete(recordPath); return true; }
        /// <summary>
        /// When supplied to Create, this replaces the ApiClient transport for the query's POST and
        /// GET calls; it receives the query-token header to send.
        /// </summary>
        internal delegate Task<Dictionary<string,object>> RequestHandler(string method,string path,byte[] body,
            Dictionary<string,string> extra_headers,CancellationToken ct);
        private async Task<Dictionary<string,object>> SendAsync(ApiClient api, string method, string path,
            byte[] body, CancellationToken ct)
        {
            // Every query request carries the record's token, whether it goes through the handler
            // or the client.
            var headers=new Dictionary<string,string>{{"X-WP-Query-Token",token}};
            if(handler!=null)
                return await handler(method,path,body,headers,ct).ConfigureAwait(false);
            // The retrying client asks for headers per attempt; each attempt gets the same token
            // header regardless of the body bytes.
            return await api.SendWithRetryAsync(method,path,body,bytes=>headers,ct)
                .ConfigureAwait(false);
        }
    }
}
