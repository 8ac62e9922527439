/*
 * Maps internal stage names and status messages to shorter user-facing text, and returns any
 * unknown input unchanged.
 */
using System;

namespace App.Sharing {
    internal static class StatusText {
        /// <summary>
        /// Only this one stage is rewritten; any other stage passes through.
        /// </summary>
        internal static string TranslateStage(string stage) => stage == "待确认内容版本" ? "无法继续" : stage;
        private static readonly System.Collections.Generic.Dictionary<string,string> Messages = new System.Collections.Generic.Dictionary<string,string>{{"直连百度 CDN","正在下载"},{"正在获取新直链","正在获取下载地址"},{"已检查已下载内容保留","已暂停，下载进度已保留"},{"保留已检查已下载内容","已暂停，下载进度已保留"},{"已检查同文件副本，保存其他选择路径","正在将文件保存到其他所选位置"},{"重试保存已检查文件","正在重试保存文件"},{"完整文件待保存","下载完成，等待保存"},{"MP4 待保存","下载完成，等待保存"},{"MP4 已保存","视频已保存"},{"正在合并 MP4","正在合并视频"},{"下载音视频","正在下载视频"},{"缺少可信原文件信息，旧已下载内容保留；不能跨新链接自动续传","无法确认是否为同一文件，已下载内容保留。可重新下载。"},{"保存未完成，原检查记录保留；检查目标和暂存后点击重试保存","文件已下载但未保存，请检查位置和空间，再重试保存。"},{"原文件已发生变化，无法继续上次下载。请重新读取文件列表；此前的下载内容已保留。","原文件已变化，无法继续。请重新读取列表；已下载内容保留。"},{"文件内容或版本已变化，不能合并原下载已下载内容。","原文件已变化，无法继续。请重新读取列表；已下载内容保留。"},{"新副本从头下载；旧已下载内容保留到新文件完成","正在重新下载，此前的下载内容保留到新文件完成"}};
        /// <summary>
        /// Exact matches are tried first; failing that, the auto-refresh prefix is replaced and the
        /// rest of the message, such as a count and closing bracket, is kept as is.
        /// </summary>
        internal static string TranslateMessage(string message) {
            if (message == null) return null;
            if (Messages.TryGetValue(message, out var translated)) return translated;
            return message.StartsWith("链接失效，自动重取（", StringComparison.Ordinal) ? "下载地址已失效，正在自动更新（" + message.Substring("链接失效，自动重取（".Length) : message;
        }
    }
}
