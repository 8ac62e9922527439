/*
 * Builds user-facing Chinese text for a license. FormatExpiry turns Unix seconds into a UTC+8
 * timestamp, and DescribeLicense combines status, plan, usage counts, expiry and a maintenance
 * notice from the record and its raw data dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace App.Sharing
{
    internal static class LicenseFormatter
    {
        internal static string FormatExpiry(long expiresAt)
        {
            // Zero means no expiry, for example 86400 gives "1970-01-02 08:00" plus the
            // Beijing-time suffix.
            if (expiresAt != 0)
            {
                DateTimeOffset epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
                DateTimeOffset moment = epoch.AddSeconds(expiresAt);
                return moment.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "（北京时间）";
            }
            return "长期有效";
        }
        internal static string DescribeLicense(App.Media.LicenseRecord record, Dictionary<string, object> data, long now)
        {
            var plan = record.Plan;
            var isDaily = record.IsDaily;
            // Unknown plans get the fallback text, and "custom" is replaced just below with its
            // day count and quota.
            var planText = plan == "single" ? "单文件" : plan == "day" ? "24小时" : plan == "month" ? "30天" : plan == "year" ? "365天" : plan == "permanent" ? "永久" : "套餐待确认";
            if (plan == "custom")
            {
                planText = App.Media.LicenseRecord.GetValue(data, "duration_days") + "天 · " + (isDaily ? "每天" : "共") + record.Quota + "次";
            }
            // The indexer requires an "expires_at" key, and a null value counts as no expiry.
            var expiresValue = data["expires_at"];
            var expiresAt = expiresValue == null ? 0L : System.Convert.ToInt64(expiresValue);
            // An active license whose expiry is at or before now (same seconds unit) is shown as
            // expired.
            var statusText = record.Status == "active" ? expiresAt > 0 && expiresAt <= now ? "已到期" : "可用" : record.Status == "expired" ? "已到期" : record.Status == "revoked" ? "已停用" : record.Status == "issued" ? "未激活" : "暂不可用";
            // A blacklisted device overrides every status text.
            if (record.IsBlacklisted)
            {
                statusText = "设备已被加入黑名单";
            }
            var expiryText = FormatExpiry(expiresAt);
            // An issued custom license has not started its period yet, so its duration replaces
            // the date.
            if (plan == "custom" && record.Status == "issued")
            {
                expiryText = "首次激活后" + App.Media.LicenseRecord.GetValue(data, "duration_days") + "天有效";
            }
            var text = statusText + " · " + planText + "\n" + (isDaily ? "今日剩余：" : "剩余：") + record.Remaining + " 次\n" + (isDaily ? "今日已用：" : "已用：") + record.Used + " 次 · 处理中：" + record.Pending + " 次\n有效期：" + expiryText;
            if (plan == "single")
            {
                // This indexer requires a "bound_file" key, and null means no file is bound yet.
                text += "\n" + (data["bound_file"] == null ? "可下载一个文件，首次下载后确定。" : "仅可下载首次使用的文件。");
            }
            // The notice is added only when "maintenance" is a dictionary whose state is not
            // "ready", and a missing or differently typed value is ignored.
            if (data.TryGetValue("maintenance", out object maintenanceValue) && maintenanceValue is Dictionary<string, object> maintenance && Json.GetString(maintenance, "state") != "ready")
            {
                text += "\n服务正在维护，请稍后再试。";
            }
            return text;
        }
    }
}
