/*
 * Carries the update description read from the server and chooses which changelog to show;
 * GetChangelog never returns null, so callers can enumerate its result directly.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    /// <summary>
    /// 更新服务器上的更新描述（JSON），由 UpdateManager.CheckForUpdate 读取。
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>新版本号，例如 "1.2.5.0"。</summary>
        public string Version { get; set; }

        /// <summary>更新包（zip）的地址；相对地址按更新描述的地址解析。</summary>
        public string PackageUrl { get; set; }

        /// <summary>中文更新内容，每项一行。</summary>
        public List<string> Changelog { get; set; }

        /// <summary>英文更新内容，每项一行。</summary>
        public List<string> ChangelogEn { get; set; }

        /// <summary>
        /// 按界面语言给出更新内容；英文缺省时用中文。
        /// </summary>
        public List<string> GetChangelog(string language)
        {
            // Only the exact English constant selects ChangelogEn, and only when that list is
            // present; a null or any other language falls back to Changelog.
            List<string> lines = language == UpdateLanguageHelper.English && ChangelogEn != null ? ChangelogEn : Changelog;
            return lines ?? new List<string>();
        }
    }
}
