/*
 * Holds the fields of the latest-release reply and chooses between the EXE and MSI downloads. A
 * small text scanner pulls single string and number values out of the JSON body by key. The EXE
 * entries win whenever an EXE URL is present, so the URL, hash and size always come from the same
 * installer.
 */
using System;
using System.Text;

namespace SipLine.WebSetup
{
    /// <summary>
    /// Release metadata returned by GET /api/updates/latest.
    /// </summary>
    sealed class ReleaseInfo
    {
        public string Version;
        public string ExeUrl;
        public string ExeSha256;
        public long   ExeSize;
        public string MsiUrl;
        public string Sha256;
        public string Changelog;
        public long   MsiSize;

        /// <summary>
        /// Preferred download URL: EXE first, MSI fallback.
        /// </summary>
        public string DownloadUrl
        {
            get { return !string.IsNullOrEmpty(ExeUrl) ? ExeUrl : MsiUrl; }
        }

        public string DownloadHash
        {
            get { return !string.IsNullOrEmpty(ExeUrl) ? ExeSha256 : Sha256; }
        }

        public long DownloadSize
        {
            get { return !string.IsNullOrEmpty(ExeUrl) ? ExeSize : MsiSize; }
        }

        public bool IsExe
        {
            get { return !string.IsNullOrEmpty(ExeUrl); }
        }
    }

    /// <summary>
    /// Minimal JSON string/long extractor.
    /// </summary>
    static class Json
    {
        /// <summary>
        /// Finds the first ordinal match of the quoted key anywhere in the text and skips
        /// whitespace and colons. It then returns the characters up to the next unescaped quote. A
        /// missing key or a value that is not a string gives null.
        /// </summary>
        public static string GetString(string json, string key)
        {
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern, StringComparison.Ordinal);
            if (idx < 0) return null;
            idx += pattern.Length;
            // Skip `: ` (allow whitespace and colon)
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == ':' || json[idx] == '\t' || json[idx] == '\r' || json[idx] == '\n')) idx++;
            if (idx >= json.Length || json[idx] != '"') return null;
            idx++;
            var sb = new StringBuilder();
            while (idx < json.Length && json[idx] != '"')
            {
                // A backslash makes the next character be copied as it stands, so \" does not end
                // the value.
                if (json[idx] == '\\' && idx + 1 < json.Length)
                {
                    idx++;
                    sb.Append(json[idx]);
                }
                else
                {
                    sb.Append(json[idx]);
                }
                idx++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same key search as GetString, but only spaces, tabs and colons are skipped.
        /// Returns 0 when the key is missing, no digits follow, or parsing fails.
        /// </summary>
        public static long GetLong(string json, string key)
        {
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern, StringComparison.Ordinal);
            if (idx < 0) return 0;
            idx += pattern.Length;
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == ':' || json[idx] == '\t')) idx++;
            if (idx >= json.Length) return 0;
            int start = idx;
            while (idx < json.Length && (char.IsDigit(json[idx]) || json[idx] == '-')) idx++;
            if (idx == start) return 0;
            long result;
            long.TryParse(json.Substring(start, idx - start), out result);
            return result;
        }
    }
}
