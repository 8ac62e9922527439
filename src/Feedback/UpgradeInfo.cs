using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Feedback
{
    /// <summary>
    /// The update policy for Windows: the answer of GET /v2/client-updates/windows, or the "update"
    /// object of a 426 client_update_required reply. The constructor throws on a malformed object,
    /// so a bad answer never replaces the policy in force.
    /// </summary>
    internal sealed class UpgradeInfo
    {
        private readonly string minimumVersion;

        internal UpgradeInfo(Dictionary<string, object> fields)
        {
            if (fields == null)
            {
                throw new IOException("升级信息不完整");
            }

            LatestVersion = ReadVersion(fields, "latest_version");
            minimumVersion = ReadVersion(fields, "minimum_version");
            // A minimum above the latest release would force an update that cannot be installed.
            if (CompareVersions(minimumVersion, LatestVersion) > 0)
            {
                throw new IOException("升级信息不合法");
            }

            DownloadUrl = ReadText(fields, "download_url");
            ValidateDownloadUrl(DownloadUrl);
            ReleaseNotes = ReadText(fields, "release_notes");
            // Only the four fields are kept, so the cache in client-update.json holds what was
            // checked here and reads back the same.
            RawFields = new Dictionary<string, object>
            {
                { "latest_version", LatestVersion },
                { "minimum_version", minimumVersion },
                { "download_url", DownloadUrl },
                { "release_notes", ReleaseNotes }
            };
        }

        internal string LatestVersion { get; }

        internal string DownloadUrl { get; }

        internal string ReleaseNotes { get; }

        internal Dictionary<string, object> RawFields { get; }

        internal bool IsBelowMinimum(string installed)
        {
            return CompareVersions(installed, minimumVersion) < 0;
        }

        internal bool IsUpdateAvailable(string installed)
        {
            return CompareVersions(installed, LatestVersion) < 0;
        }

        /// <summary>
        /// Accepts only an absolute https address with a host and no user name or password, since
        /// the shell opens whatever the address names.
        /// </summary>
        internal static void ValidateDownloadUrl(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new IOException("升级下载地址不合法");
            }
        }

        /// <summary>
        /// Versions are 2 to 4 dotted numbers; missing parts count as 0, so 2.1 equals 2.1.0.0.
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            int[] leftParts = ParseVersion(left), rightParts = ParseVersion(right);
            for (int index = 0; index < 4; index++)
            {
                if (leftParts[index] != rightParts[index])
                {
                    return leftParts[index] < rightParts[index] ? -1 : 1;
                }
            }

            return 0;
        }

        private static int[] ParseVersion(string version)
        {
            // Up to nine digits a part, so int.Parse cannot overflow.
            if (version == null || !Regex.IsMatch(version, @"\A[0-9]{1,9}(\.[0-9]{1,9}){1,3}\z"))
            {
                throw new IOException("版本号格式不合法");
            }

            int[] parts = new int[4];
            string[] texts = version.Split('.');
            for (int index = 0; index < texts.Length; index++)
            {
                parts[index] = int.Parse(texts[index]);
            }

            return parts;
        }

        private static string ReadVersion(Dictionary<string, object> fields, string key)
        {
            string version = ReadText(fields, key);
            ParseVersion(version);
            return version;
        }

        private static string ReadText(Dictionary<string, object> fields, string key)
        {
            object value;
            if (!fields.TryGetValue(key, out value) || !(value is string))
            {
                throw new IOException("升级信息不完整");
            }

            return (string)value;
        }
    }
}
