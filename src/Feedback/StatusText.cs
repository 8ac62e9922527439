/*
 * Turns internal download and feedback state into user-facing text and sends feedback requests.
 * StatusText swaps known status messages for display wording, and DownloadStatistics stores and
 * formats an average speed on a download task. FeedbackHttpClient posts a size-limited body and
 * reads a size-limited JSON reply. A non-success reply becomes a FeedbackServiceException, whose
 * code picks the message shown and is kept for FeedbackHistory.RecordException.
 */
using System;
using System.Collections.Generic;

namespace Feedback {
	static class StatusText {
		static readonly Dictionary<string, string> Messages = new Dictionary<string, string> {
			{ "直连百度 CDN", "正在下载" }, { "正在获取新直链", "正在获取下载地址" }, { "已检查已下载内容保留", "已暂停，下载进度已保留" }, { "保留已检查已下载内容", "已暂停，下载进度已保留" },
			{ "已检查同文件副本，保存其他选择路径", "正在将文件保存到其他所选位置" }, { "重试保存已检查文件", "正在重试保存文件" },
			{ "完整文件待保存", "下载完成，等待保存" }, { "MP4 待保存", "下载完成，等待保存" }, { "MP4 已保存", "视频已保存" },
			{ "正在合并 MP4", "正在合并视频" }, { "下载音视频", "正在下载视频" },
			{ "缺少可信原文件信息，旧已下载内容保留；不能跨新链接自动续传", "无法确认是否为同一文件，已下载内容保留。可重新下载。" },
			{ "保存未完成，原检查记录保留；检查目标和暂存后点击重试保存", "文件已下载但未保存，请检查位置和空间，再重试保存。" },
			{ "原文件已发生变化，无法继续上次下载。请重新读取文件列表；此前的下载内容已保留。", "原文件已变化，无法继续。请重新读取列表；已下载内容保留。" },
			{ "文件内容或版本已变化，不能合并原下载已下载内容。", "原文件已变化，无法继续。请重新读取列表；已下载内容保留。" },
			{ "新副本从头下载；旧已下载内容保留到新文件完成", "正在重新下载，此前的下载内容保留到新文件完成" }
		};
		/// <summary>
		/// One fixed status is replaced; every other status passes through unchanged.
		/// </summary>
		internal static string NormalizeStatus(string status) =>
			status == "待确认内容版本" ? "无法继续" : status;
		/// <summary>
		/// Exact matches in Messages come first. Otherwise one known prefix is swapped and the rest
		/// of the text kept, and any other text is returned as is; null gives null.
		/// </summary>
		internal static string LocalizeMessage(string message) {
			if (message == null) return null;
			string localized;
			if (Messages.TryGetValue(message, out localized)) return localized;
			return message.StartsWith("链接失效，自动重取（", StringComparison.Ordinal) ?
				"下载地址已失效，正在自动更新（" + message.Substring("链接失效，自动重取（".Length) : message;
		}
	}
	static class DownloadStatistics {
		internal static void SetDownloadStatistics(WangpanClient.DownloadTask task, long networkBytes, long milliseconds) {
			if (networkBytes < 0 || milliseconds < 0) throw new System.IO.IOException("下载统计不合法");
			// Zero bytes for a non-empty task returns without touching the stored values.
			if (networkBytes == 0 && task.Size > 0) return;
			task.DownloadNetworkBytes = networkBytes;
			task.DownloadMilliseconds = milliseconds;
			// Available when nothing was transferred or the time is positive; 5 bytes in 0 ms are
			// stored but marked unavailable.
			task.DownloadStatisticsAvailable = networkBytes == 0 || milliseconds > 0;
		}
		internal static string FormatDownloadSpeed(WangpanClient.DownloadTask task) {
			if (!task.DownloadStatisticsAvailable || task.DownloadNetworkBytes < 0 || task.DownloadMilliseconds < 0 ||
				(task.DownloadNetworkBytes > 0 && task.DownloadMilliseconds == 0)) return "统计不可用";
			// For example, 10485760 bytes in 4000 ms gives 10 × 1000 / 4000 = 2.50 MiB/s; the
			// invariant culture keeps the decimal point a dot in every locale.
			double mibPerSecond = task.DownloadNetworkBytes == 0 ? 0 : (task.DownloadNetworkBytes / 1048576.0) * 1000 / task.DownloadMilliseconds;
			return "平均 " + mibPerSecond.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
		}
		internal static void ResetDownloadStatistics(WangpanClient.DownloadTask task) {
			task.DownloadStatisticsAvailable = false;
			task.DownloadNetworkBytes = 0;
			task.DownloadMilliseconds = 0;
		}
	}
	sealed class FeedbackHttpClient : System.IDisposable {
		readonly global::Licensing.ServiceEndpoint endpoint;
		readonly System.Net.Http.HttpClient httpClient;
		/// <summary>
		/// With no redirects, cookies or proxy, a 3xx reaches PostFeedbackAsync as a response and
		/// is rejected there.
		/// </summary>
		internal FeedbackHttpClient() : this(new global::Licensing.ServiceEndpoint(ServerEndpointGuard.ApiBaseUrl, false),
			new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { }
		internal FeedbackHttpClient(global::Licensing.ServiceEndpoint serviceEndpoint, System.Net.Http.HttpMessageHandler handler) {
			endpoint = serviceEndpoint;
			// Passing true makes the HttpClient dispose the handler as well.
			httpClient = new System.Net.Http.HttpClient(handler, true);
			httpClient.Timeout = System.TimeSpan.FromSeconds(60);
		}
		/// <summary>低速请求先拿响应头和 Content-Length，避免最大体积响应全部入队列。</summary>
		internal async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> PostFeedbackAsync(string route, byte[] body,
				string contentType, string token, System.Threading.CancellationToken cancellationToken) {
			// Attachment routes accept up to 2 MiB, and other routes 32 KiB; a null body is
			// rejected.
			int maxBytes = route.Contains("/attachments/") ? 2097152 : 32768;
			if (body == null || body.Length > maxBytes) throw new System.IO.IOException("提交内容过大，请减少图片后重试。");
			using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, endpoint.CreateRequestUri(route))) {
				request.Content = new System.Net.Http.ByteArrayContent(body);
				request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
				if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Feedback " + token);
				using (var response = await httpClient.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false)) {
					if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
						throw new System.IO.IOException("服务连接异常，请稍后重试。");
					var contentLength = response.Content.Headers.ContentLength;
					// A declared length over 32 KiB fails before the body is read; a missing
					// length is left to the read loop.
					if (contentLength > 32768 && contentLength != null)
						throw new System.IO.IOException("服务响应异常，请稍后重试。");
					using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
						using (var buffer = new System.IO.MemoryStream()) {
							var readBuffer = new byte[8192];
							int bytesRead;
							// Counting the bytes actually read keeps the buffer within 32 KiB even
							// when Content-Length is missing or wrong.
							while ((bytesRead = await responseStream.ReadAsync(readBuffer, 0, readBuffer.Length, cancellationToken).ConfigureAwait(false)) > 0) {
								if (buffer.Length + bytesRead > 32768)
									throw new System.IO.IOException("服务响应异常，请稍后重试。");
								buffer.Write(readBuffer, 0, bytesRead);
							}
							// The strict UTF-8 decoder throws on invalid bytes instead of
							// substituting characters.
							var result = JsonHelper.DeserializeJson(new System.Text.UTF8Encoding(false, true).GetString(buffer.ToArray()));
							// The code comes from error.code when error is an object, and is
							// "request_failed" otherwise.
							if (!response.IsSuccessStatusCode) throw new FeedbackServiceException(result.TryGetValue("error", out
								var error) && error is System.Collections.Generic.Dictionary<string, object>
									? JsonHelper.GetString((System.Collections.Generic.Dictionary<string, object>)error, "code") : "request_failed");
							return result;
						}
					}
				}
			}
		}
		public void Dispose() => httpClient.Dispose();
	}
	sealed class FeedbackServiceException : System.IO.IOException {
		internal readonly string ErrorCode;
		/// <summary>
		/// The message comes from DescribeCode, and the raw code is kept in ErrorCode.
		/// </summary>
		internal FeedbackServiceException(string code) : base(DescribeCode(code)) => ErrorCode = code;
		static string DescribeCode(string code) {
			switch (code) {
				case "feedback_code_invalid": return "请核对授权码后重试。";
				case "feedback_daily_limit": return "今天提交的反馈已达上限，请明天再试。";
				case "feedback_description_required": return "请填写问题描述，最多 2000 个字。";
				case "feedback_image_limit": return "最多上传 5 张图片。";
				case "feedback_draft_expired":
				case "feedback_not_found":
					return "本次提交已过期，请重新填写后提交。";
				case "feedback_storage_full":
				case "feedback_temporarily_unavailable":
					return "暂时无法接收反馈，请稍后重试。";
				case "rate_limited":
				case "feedback_draft_limit":
					return "提交过于频繁，请稍后继续。";
				// Any unlisted code, including null, ends up here.
				default: return "反馈未提交完成，内容已保留，请稍后继续提交。";
			}
		}
	}
}
