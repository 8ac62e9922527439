/*
 * Spaces calls that share a key at least 1.1 seconds apart, and parses and cross-checks a license
 * quota summary taken from a JSON dictionary. WaitForSlotAsync reserves its slot under a lock and
 * waits outside it, so concurrent callers for one key queue in order. The QuotaSummary constructor
 * validates package, limit, remaining and period, so EnsureDownloadable only checks binding, state
 * and expiry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Licensing
{
    internal static class RequestThrottle
    {
        private static readonly object SyncRoot=new object();
        /// <summary>
        /// Maps each key to the Stopwatch timestamp of the latest slot reserved for it.
        /// </summary>
        private static readonly Dictionary<string,long> NextSlots=new Dictionary<string,long>();
        internal static async Task WaitForSlotAsync(string key,CancellationToken token)
        {
            long notBefore;
            token.ThrowIfCancellationRequested();
            lock(SyncRoot)
            {
                var now=Stopwatch.GetTimestamp();
                // Eviction runs only when a new key would be added to a map already holding 4096
                // keys; entries whose slot is over 60 seconds old are dropped, and a still-full
                // map throws.
                if(!NextSlots.ContainsKey(key)&&NextSlots.Count>=4096)
                {
                    var expired=NextSlots.Where(p=>p.Value<now-Stopwatch.Frequency*60).Select(p=>p.Key).ToArray();
                    foreach(var staleKey in expired) NextSlots.Remove(staleKey);
                    if(NextSlots.Count>=4096) throw new System.IO.IOException("作业查询过多，请稍后继续原任务");
                }
                // Each slot is at least 1.1 seconds after the previous one; three calls at time 0
                // get slots at 0, 1.1 and 2.2 seconds, because the reserved time is stored before
                // waiting.
                notBefore=NextSlots.TryGetValue(key,out var last)?Math.Max(now,last+Stopwatch.Frequency*11/10):now;
                NextSlots[key]=notBefore;
            }
            while(true)
            {
                token.ThrowIfCancellationRequested();
                var remainingTicks=notBefore-Stopwatch.GetTimestamp();
                if(remainingTicks<=0) break;
                // Remaining ticks become milliseconds clamped to 1..1100, and the loop re-checks,
                // so cancellation is observed between waits.
                await Task.Delay((int)Math.Min(1100,Math.Max(1,remainingTicks*1000/Stopwatch.Frequency)),token).ConfigureAwait(false);
            }
        }
    }
    internal sealed class QuotaSummary
    {
        internal readonly LicenseBinding Binding;
        internal readonly string Package;
        internal readonly string State;
        internal readonly long Used;
        internal readonly long Reserved;
        internal readonly long Remaining;
        internal readonly long Limit;
        private readonly Dictionary<string,object> data;
        internal QuotaSummary(string endpoint,Dictionary<string,object> values)
        {
            if(values==null) throw new System.IO.IOException("授权摘要缺失");
            this.data=values;
            // ReadString and ReadCount throw IOException on a missing or mistyped field, so a
            // malformed summary never constructs.
            this.Binding=new LicenseBinding(endpoint,ReadString(values,"id"),ReadString(values,"device_id"),ReadCount(values,"binding_version"));
            this.Package=ReadString(values,"package");this.State=ReadString(values,"state");
            this.Limit=ReadCount(values,"limit");this.Used=ReadCount(values,"used");this.Reserved=ReadCount(values,"reserved");
            // quota_revision is read only to confirm it is a non-negative integer.
            this.Remaining=ReadCount(values,"remaining");ReadCount(values,"quota_revision");
            // Each package maps to a fixed limit; an unknown package gives -1 and is rejected.
            long d=this.Package=="single"?1:this.Package=="day"?100:this.Package=="month"?200:this.Package=="year"||this.Package=="permanent"?300:-1;
            if(d<0||this.Limit!=d) throw new System.IO.IOException("授权套餐额度不合法");
            // Remaining is limit minus used, then minus reserved, each floored at 0; limit 200,
            // used 150, reserved 60 gives 50 and then 0.
            var e=this.Used>=this.Limit?0:this.Limit-this.Used;e=this.Reserved>=e?0:e-this.Reserved;
            if(this.Remaining!=e) throw new System.IO.IOException("授权剩余额度不一致");
            var f=ReadString(values,"period_key");
            // month, year and permanent need a yyyy-mm-dd shaped period_key; single and day need
            // exactly "lifetime".
            if(this.Package=="month"||this.Package=="year"||this.Package=="permanent"?!System.Text.RegularExpressions.Regex.IsMatch(f,@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}\z"):f!="lifetime") throw new System.IO.IOException("授权计费周期不合法");
        }
        internal void EnsureDownloadable(LicenseBinding binding,long now)
        {
            this.Binding.EnsureSameBinding(binding);
            if(now<=0||this.State!="active"||ReadString(this.data,"data_status")!="current") throw new System.InvalidOperationException("此授权暂不可下载");
            if(!this.data.TryGetValue("maintenance",out var d)||!(d is Dictionary<string,object> mp&&ReadString(mp,"state")=="ready")) throw new System.InvalidOperationException("服务正在核对授权状态");
            if(!this.data.TryGetValue("expires_at",out var e)) throw new System.IO.IOException("授权有效期缺失");
            // The expires_at key must exist for every package; day, month and year need a count
            // later than now, while single and permanent need it null.
            if(this.Package=="day"||this.Package=="month"||this.Package=="year")
            {
                if(e==null||ReadCount(this.data,"expires_at")<=now) throw new System.InvalidOperationException("授权已到期");
            }
            else if(e!=null) throw new System.IO.IOException("授权有效期不合法");
        }
        internal static string ReadString(Dictionary<string,object> values,string key)
        {
            if(!values.TryGetValue(key,out var d)||!(d is string s)) throw new System.IO.IOException("授权字段不合法");
            return s;
        }
        internal static long ReadCount(Dictionary<string,object> values,string key)
        {
            // Only boxed int or long values count; a double or string is rejected even when its
            // value is whole.
            if(!values.TryGetValue(key,out var d)||!(d is int||d is long)||Convert.ToInt64(d)<0) throw new System.IO.IOException("授权计数字段不合法");
            return Convert.ToInt64(d);
        }
    }
}
