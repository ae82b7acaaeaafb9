/*
 * Localizes the updater's interface by looking up its Chinese source text in a fixed English
 * table. Apply must run first to set CurrentLanguage from the command line. ApplyForm, T, TFormat
 * and TError then translate only when that language is English. They return their input unchanged
 * otherwise, or when no entry matches. Form text is rewritten in place, so a second ApplyForm call
 * finds English captions, which have no keys, and leaves them as they are.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZensaVia
{
    /// <summary>
    /// 更新助手的界面语言：默认中文，命令行在当前版本之后给出 en 时用英文。
    /// </summary>
    public static class UpdateLanguageHelper
    {
        public const string Chinese = "zh-CN";
        public const string English = "en-US";

        /// <summary>
        /// Keys are the exact Chinese strings the updater passes in, including format strings with
        /// {0} placeholders. The two error keys reuse UpdateManager's constants, so the message and
        /// its key cannot drift apart. Any text missing from this table is shown in Chinese even in
        /// English mode.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTexts = new Dictionary<string, string>
        {
            // 窗体
            { "软件自动更新", "Software Update" },
            { "软件更新", "Software Update" },
            { "准备更新", "Ready to update" },
            { "更新内容：", "What's new:" },
            { "升级后自动重启应用", "Restarts after updating" },
            { "立即升级", "Update Now" },
            { "暂不升级", "Not Now" },
            { "取消升级", "Cancel Update" },
            // 状态
            { "准备升级", "Preparing update" },
            { "正在下载更新", "Downloading update" },
            { "下载失败", "Download failed" },
            { "正在解压更新", "Extracting update" },
            { "正在关闭主程序", "Closing the application" },
            { "等待升级", "Waiting to update" },
            { "正在替换文件", "Replacing files" },
            { "更新失败", "Update failed" },
            { "正在取消下载", "Cancelling download" },
            // 提示
            { "提示", "Notice" },
            { "更新参数不完整", "Incomplete update arguments" },
            { "已经是最新版本", "You already have the latest version" },
            { "检查更新失败：{0}", "Failed to check for updates: {0}" },
            { "下载更新失败：{0}", "Failed to download the update: {0}" },
            { "关闭主程序失败：{0}", "Failed to close the application: {0}" },
            { "更新失败：{0}", "Update failed: {0}" },
            { "正在关闭主程序或替换文件，请等待升级完成。", "Closing the application or replacing files, please wait for the update to finish." },
            { "正在下载或解压更新，是否取消升级？", "Downloading or extracting the update. Cancel the update?" },
            // 错误
            { "不能关闭更新程序自身", "The updater cannot close itself" },
            { "主程序已请求强制关闭，但仍未退出", "The application was asked to close by force but has not exited" },
            { UpdateManager.InvalidInfoError, "The update information is invalid" },
            { UpdateManager.IncompleteError, "The downloaded update package is incomplete" },
        };

        /// <summary>
        /// Defaults to Chinese, so every translation call is a no-op until Apply selects English.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = Chinese;

        /// <summary>
        /// 语言是当前版本之后的可选参数（args[4]）；以 en 开头为英文，其余为中文。
        /// </summary>
        public static void Apply(string[] args)
        {
            // When args is null or has fewer than five entries, the language is null, which
            // selects Chinese. For example, args[4] = "EN-gb" matches the case-insensitive "en"
            // prefix and gives English.
            string language = args != null && args.Length > 4 ? args[4] : null;
            CurrentLanguage = language != null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Chinese;
        }

        /// <summary>
        /// 把窗体及其控件上设计器给出的文字换成当前语言。
        /// </summary>
        public static void ApplyForm(Form form)
        {
            ApplyControl(form);
        }

        /// <summary>
        /// Walks the whole control tree depth-first; a control whose text has no table entry keeps
        /// it.
        /// </summary>
        private static void ApplyControl(Control control)
        {
            control.Text = T(control.Text);
            foreach (Control child in control.Controls)
            {
                ApplyControl(child);
            }
        }

        public static string T(string text)
        {
            string translated;
            // A null text is returned as null without a lookup, because Dictionary.TryGetValue
            // throws on a null key.
            if (CurrentLanguage == English && text != null && EnglishTexts.TryGetValue(text, out translated))
            {
                return translated;
            }
            return text;
        }

        public static string TFormat(string format, params object[] args)
        {
            // The format is translated before substitution, so the English entry's placeholders
            // receive the same arguments. For example, "下载更新失败：{0}" with "timeout" becomes "Failed
            // to download the update: timeout".
            return string.Format(T(format), args);
        }

        /// <summary>
        /// 翻译更新助手自身给出的错误信息；其他信息（如系统异常文字）原样返回。
        /// </summary>
        public static string TError(string message)
        {
            return T(message);
        }
    }
}
