/*
 * Turns pasted text into a download request and turns a video manifest into selectable entries.
 * ParseVideoLink finds the first matching video or episode page URL and normalizes it, keeping
 * only the p parameter. When no page URL matches, it passes the whole input to
 * RemoteDownloadClient.BuildShareRequest. BuildVideoEntries validates each manifest item and the
 * default selection, then marks every entry as media with an unknown size.
 */
namespace Licensing {
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Globalization;
    using Feedback;

    internal static class MediaLinks {
        /// <summary>
        /// Negative values clamp to 0. For example, 65000 ms gives "01:05", and 3725000 ms gives
        /// "1:02:05", where the hour count is not padded.
        /// </summary>
        internal static string FormatDuration(long milliseconds) { long s = Math.Max(0, milliseconds) / 1000; return s < 3600 ? string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", s / 60, s % 60) : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", s / 3600, (s / 60) % 60, s % 60); }

        internal static Dictionary<string,object> ParseVideoLink(string input,string password)
        {
            // The lookahead requires the URL to end the input or be followed by '?', whitespace,
            // or a full-width comma or full stop, so an id with extra characters does not match.
            var videoPage=Regex.Match(input ?? "","https://www\\.bilibili\\.com/(?:video/(?:BV[A-Za-z0-9]{10}|av[1-9][0-9]*)|bangumi/play/(?:ep|ss)[1-9][0-9]*)/?(?=$|[?\\s，。])(?:\\?[^\\s，。]*)?");
            if(!videoPage.Success) return RemoteDownloadClient.BuildShareRequest(input,password);
            Uri uri=new Uri(videoPage.Value); string page=null;
            // A second p parameter, a value that is not a positive number, or a value that
            // overflows int all throw; for example "?p=3&t=10" gives page "3".
            foreach(string part in uri.Query.TrimStart('?').Split('&')) if(part.StartsWith("p=",StringComparison.Ordinal)) {
                string value=part.Substring(2); if(page!=null||!Regex.IsMatch(value,@"\A[1-9][0-9]*\z")||!int.TryParse(value,out _)) throw new System.IO.IOException("视频分集参数不合法"); page=value;
            }
            // Other query parameters and any trailing slash are dropped, and p is kept only for
            // /video/ paths, so "/video/BV…/?p=2&t=5" becomes "/video/BV…?p=2".
            return new Dictionary<string,object>{{"url","https://www.bilibili.com"+uri.AbsolutePath.TrimEnd('/')+(page!=null&&uri.AbsolutePath.StartsWith("/video/",StringComparison.Ordinal)?("?p="+page):"")}};
        }

        internal static Dictionary<string,object>[] BuildVideoEntries(Dictionary<string,object> manifest)
        {
            if(JsonHelper.GetString(manifest,"provider_id")!="bilibili"||JsonHelper.GetString(manifest,"provider_type")!="video") throw new System.IO.IOException("视频目录平台不符");
            var ids=new HashSet<string>(); var output=new List<Dictionary<string,object>>();
            foreach(var raw in JsonHelper.GetObjectList(manifest,"items")) {
                // The JSON round trip gives each item a fresh dictionary, so the fields set below
                // do not change the manifest.
                var item=JsonHelper.DeserializeJson(JsonHelper.SerializeJson(raw)); string id=JsonHelper.GetString(item,"id"), title=JsonHelper.GetString(item,"title");
                if(!Regex.IsMatch(id,@"\A[A-Za-z0-9:_-]{1,128}\z")||!ids.Add(id)||string.IsNullOrWhiteSpace(title)||!item.TryGetValue("duration_ms",out object duration)||(!(duration is int)&&!(duration is long))||Convert.ToInt64(duration)<0) throw new System.IO.IOException("视频目录条目不合法");
                if(JsonHelper.GetObject(item,"media_reference").Count==0) throw new System.IO.IOException("缺少媒体内容引用");
                // Colons in the id become underscores in path, so "ep:12" becomes "ep_12".
                item["kind"]="media"; item["name"]=title; item["path"]=id.Replace(':','_'); item["size_known"]=false; output.Add(item);
            }
            // The default selection must be a list, not a string or object. Each entry must be a
            // string id from items with no repeats, and an empty list selects nothing.
            if(!manifest.TryGetValue("default_selected_ids",out object selectedValue)||!(selectedValue is System.Collections.IEnumerable)||selectedValue is string||selectedValue is System.Collections.IDictionary) throw new System.IO.IOException("视频默认选择不合法");
            var selected=new HashSet<string>(); foreach(object selectedItem in (System.Collections.IEnumerable)selectedValue) { string id=selectedItem as string; if(id==null||!ids.Contains(id)||!selected.Add(id)) throw new System.IO.IOException("视频默认选择不合法"); }
            foreach(var item in output) item["default_selected"]=selected.Contains(JsonHelper.GetString(item,"id"));
            return output.ToArray();
        }
    }
}
