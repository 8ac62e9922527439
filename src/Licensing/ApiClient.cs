/*
 * Sends GET and POST requests to one service endpoint and returns each JSON response body as a
 * dictionary. SendWithRetryAsync validates the request, may run an update check first, and then
 * calls SendOnceAsync, sending a second time only after a rate-limit reply. SendOnceAsync builds
 * the request and adds only allowed authentication headers, which a caller callback derives from
 * the body. It reads at most 8 MiB of the response, then either returns the parsed JSON or records
 * the route outcome and throws ApiException. VersionGuard checks a server's protocol version and
 * minimum client version against the built-in ProtocolVersion.
 */
namespace Licensing {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Feedback;

    internal sealed class RequestSender : IDisposable {
        private readonly ServiceEndpoint endpointInfo;
        private readonly HttpClient httpClient;
        /// <summary>
        /// The default handler turns off redirects, cookies and proxies, so a redirect reaches
        /// SendOnceAsync as a 3xx status and is rejected there.
        /// </summary>
        internal RequestSender(ServiceEndpoint endpoint) : this(endpoint, new HttpClientHandler() {
            AllowAutoRedirect=false,
            UseCookies=false,
            UseProxy=false
        }) { }
        internal RequestSender(ServiceEndpoint endpoint, HttpMessageHandler handler) {
            if(endpoint == null || handler == null) {
                throw new ArgumentException();
            }
            endpointInfo = endpoint;
            // With disposeHandler set to true, disposing this sender also disposes the handler
            // passed in, so the caller gives up ownership of it.
            httpClient=new HttpClient(handler, true);
            // No client-wide timeout is used; SendOnceAsync gives each request its own 45-second
            // deadline.
            httpClient.Timeout=Timeout.InfiniteTimeSpan;
        }
        internal async Task<Dictionary<string, object>> SendWithRetryAsync(string method, string path, byte[] body, Func<byte[], Dictionary<string, string>> headers, CancellationToken ct) {
            // The update check runs only when updates are configured, the endpoint base equals
            // ApiBaseUrl and the route is known; ThrowIfUpdateRequired then stops the request
            // before anything is sent.
            if(global::Feedback.UpdateManager.Configured && endpointInfo.ServiceUri.AbsoluteUri.TrimEnd('/') == global::Feedback.ServerEndpointGuard.ApiBaseUrl && global::Feedback.UpdateManager.IsKnownRoute(path)) {
                await global::Feedback.UpdateManager.CheckForUpdateAsync(false, ct).ConfigureAwait(false);
                global::Feedback.UpdateManager.ThrowIfUpdateRequired();
            }
            byte[] payload;
            // The body may be at most 262144 bytes for the enroll route and 32768 bytes for any
            // other route; GET needs an empty array, and a null body is rejected.
            if((method != "GET" && method != "POST") || body == null || body.Length > (path == "/v2/devices/enroll" ? 256 * 1024 : 32 * 1024) || (method == "GET" && body.Length != 0)) {
                throw new ArgumentException("服务请求不合法");
            }
            // The private copy means later changes to the caller's array cannot alter what a
            // second attempt sends.
            payload=(byte[])body.Clone();
            // Attempt 0 sends; only a 429 with code rate_limited and a nonzero Retry-After leads
            // to attempt 1, and any failure on attempt 1 is rethrown, so there are at most two
            // sends.
            for(int attempt=0;;attempt++) {
                ct.ThrowIfCancellationRequested();
                int delay;
                try {
                    return await this.SendOnceAsync(method, path, payload, headers, ct).ConfigureAwait(false);
                } catch(ApiException ex) {
                    if(attempt > 0 || ex.StatusCode != 429 || ex.ErrorCode != "rate_limited" || ex.RetryAfterSeconds == 0) {
                        throw;
                    }
                    delay=ex.RetryAfterSeconds;
                } catch(Exception ex) {
                    FeedbackHistory.RecordException(ex, "request", null);
                    throw;
                }
                // The delay is 1 to 60 seconds, so the wait is at most 60000 ms, and cancelling ct
                // ends it early.
                await Task.Delay(delay * 1000, ct).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Returns 0, meaning no retry, unless there is exactly one Retry-After value made of one
        /// or two digits with no leading zero and at most 60; for example "30" gives 30, while
        /// "05", "61", an HTTP date or two values give 0.
        /// </summary>
        internal static int GetRetryAfterSeconds(HttpResponseMessage response) {
            if(!response.Headers.TryGetValues("Retry-After", out IEnumerable<string> values)) {
                return 0;
            }
            string? value=null;
            foreach(string candidate in values) {
                if(value != null) {
                    return 0;
                }
                value=candidate;
            }
            return value != null && Regex.IsMatch(value, @"\A[1-9][0-9]?\z") && int.TryParse(value, out int seconds) && seconds <= 60 ? seconds : 0;
        }
        private async Task<Dictionary<string, object>> SendOnceAsync(string method, string path, byte[] body, Func<byte[], Dictionary<string, string>>? headers, CancellationToken ct) {
            // These are the same limits SendWithRetryAsync checks, so this method enforces them
            // for any caller.
            int maxBytes=path == "/v2/devices/enroll" ? 256 * 1024 : 32 * 1024;
            if(body == null || body.Length > maxBytes || (method != "GET" && method != "POST") || (method == "GET" && body.Length != 0)) {
                throw new ArgumentException("服务请求不合法");
            }
            byte[] bodyCopy=(byte[])body.Clone();
            Uri url=endpointInfo.CreateRequestUri(path);
            // Only job-status GETs whose id is 32 lowercase hex digits wait for a throttle slot,
            // keyed by the full URL.
            if(method == "GET" && Regex.IsMatch(path, @"\A/v2/jobs/[0-9a-f]{32}\z")) {
                await RequestThrottle.WaitForSlotAsync(url.AbsoluteUri, ct).ConfigureAwait(false);
            }
            using CancellationTokenSource requestCancellation=CancellationTokenSource.CreateLinkedTokenSource(ct, endpointInfo.ServiceUri.AbsoluteUri.TrimEnd('/') == global::Feedback.ServerEndpointGuard.ApiBaseUrl && global::Feedback.UpdateManager.IsKnownRoute(path) ? global::Feedback.UpdateManager.BusinessCancellation : CancellationToken.None);
            // The linked token ends the send and the body read on caller cancellation, after 45
            // seconds, or, for known routes on ApiBaseUrl, when BusinessCancellation fires.
            requestCancellation.CancelAfter(45000);
            using HttpRequestMessage request=new HttpRequestMessage(new HttpMethod(method), url);
            request.Headers.Add("X-WP-Client-Platform", "windows");
            request.Headers.Add("X-WP-Client-Version", global::Feedback.UpdateManager.Installed);
            if(method == "POST") {
                request.Content = new ByteArrayContent(bodyCopy);
                request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
            }
            if(headers != null) {
                // The callback gets its own copy of the body and returns header values for it.
                // Only the six listed names are allowed, and each value must be 1 to 8192
                // printable ASCII characters. Any rejection throws before the request is sent.
                Dictionary<string, string> values=headers((byte[])bodyCopy.Clone());
                if(values == null) {
                    throw new ArgumentException("认证请求头不合法");
                }
                foreach(KeyValuePair<string, string> item in values) {
                    if(item.Key != "Authorization" && item.Key != "X-WP-Device" && item.Key != "X-WP-Time" && item.Key != "X-WP-Nonce" && item.Key != "X-WP-Signature" && item.Key != "X-WP-Challenge") {
                        throw new ArgumentException("认证请求头不合法");
                    }
                    if(item.Value == null || item.Value.Length > 8192 || !Regex.IsMatch(item.Value, @"\A[\x20-\x7e]+\z") || !request.Headers.TryAddWithoutValidation(item.Key, item.Value)) {
                        throw new ArgumentException("认证请求头不合法");
                    }
                }
            }
            using HttpResponseMessage response=await this.httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestCancellation.Token).ConfigureAwait(false);
            int status=(int)response.StatusCode;
            if(status >= 300 && status < 400) {
                throw new IOException("授权服务不可重定向");
            }
            // A declared length over 8 MiB fails before reading; the loop below checks again
            // because the length may be missing or wrong.
            if(response.Content.Headers.ContentLength > 8388608L) {
                throw new IOException("服务响应过大");
            }
            using Stream stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using MemoryStream buffer=new MemoryStream();
            byte[] chunk=new byte[8192];
            int read;
            while((read = await stream.ReadAsync(chunk, 0, chunk.Length, requestCancellation.Token).ConfigureAwait(false)) != 0) {
                // For example, with 8388000 bytes already buffered, a further 8192-byte read would
                // exceed 8388608 and throws.
                if(read > 8388608L - buffer.Length) throw new IOException("服务响应过大");
                buffer.Write(chunk, 0, read);
            }
            // The error body is parsed only to find error.code; invalid UTF-8 or JSON throws one
            // of the two caught exception types, and error stays null.
            if(!response.IsSuccessStatusCode) {
                string? error=null;
                try {
                    Dictionary<string, object> errorBody=JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(buffer.ToArray()));
                    if(errorBody.TryGetValue("error", out object? errorValue) && errorValue is Dictionary<string, object> inner && inner.TryGetValue("code", out object? codeValue) && codeValue is string innerCode) error=innerCode;
                } catch(ArgumentException) {
                } catch(InvalidOperationException) {
                }
                // This second parse is not inside a try, so a 426 body that cannot be parsed ends
                // the call with that exception instead of ApiException.
                if(status == 426 && error == "client_update_required" && endpointInfo.ServiceUri.AbsoluteUri.TrimEnd('/') == global::Feedback.ServerEndpointGuard.ApiBaseUrl) {
                    global::Feedback.UpdateManager.ApplyUpdateResponse(JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(buffer.ToArray())));
                }
                ApiException apiError=new ApiException(status, error, GetRetryAfterSeconds(response));
                apiError.Route=path;
                // ResponseKind is one of the three listed media types, or "other"; "unspecified"
                // is used when no content type was sent.
                string media=response.Content.Headers.ContentType == null ? "unspecified" : response.Content.Headers.ContentType.MediaType;
                apiError.ResponseKind=media == "application/json" || media == "text/html" || media == "text/plain" ? media : "other";
                string requestId="";
                // The request id is best effort; any failure leaves it empty.
                try { requestId=JsonHelper.GetString(JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(buffer.ToArray())), "request_id"); } catch(Exception) {}
                FeedbackHistory.RecordRouteEvent(path, status, requestId, error ?? "request_failed");
                throw apiError;
            }
            // A success body must be strict UTF-8 JSON, and a parse failure propagates to the
            // caller.
            Dictionary<string, object> result=JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(buffer.ToArray()));
            FeedbackHistory.RecordRouteEvent(path, status, JsonHelper.GetString(result, "request_id"), "ok");
            return result;
        }
        public void Dispose() => this.httpClient.Dispose();
    }

    internal static class VersionGuard {
        internal const string ProtocolVersion="1.0.0";
        /// <summary>
        /// Requires protocol major version 2 and a non-negative minor version, and rejects a client
        /// whose ProtocolVersion is lower than minClientVersion.
        /// </summary>
        internal static void EnsureCompatible(int protocolMajor, int protocolMinor, string minClientVersion) {
            if(protocolMajor != 2 || protocolMinor < 0) throw new ArgumentException("服务协议不兼容，请更新软件");
            // When all three parts are equal the loop ends without throwing, so an exact match
            // passes.
            var current=ParseVersion(ProtocolVersion); var required=ParseVersion(minClientVersion);
            // Compares major, minor and patch in order; e.g. client 1.0.0 against minClientVersion 1.2.0
            // fails at the minor part.
            for(int i=0;i<3;i++) { if(current[i] > required[i]) return; if(current[i] < required[i]) throw new ArgumentException("客户端版本过旧，请更新软件"); }
        }
        /// <summary>
        /// Each part is 0 or has one to six digits with no leading zero, so int.Parse cannot
        /// overflow; "1.02.0" and "1.0" are both rejected.
        /// </summary>
        private static int[] ParseVersion(string version) {
            if(version == null || !Regex.IsMatch(version, @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z")) throw new ArgumentException("服务版本格式不合法，请联系服务管理员");
            string[] parts=version.Split(new[] { '.' }); return new[] { int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]) };
        }
    }
}
