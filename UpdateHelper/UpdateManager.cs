/*
 * Handles the updater's network side in two steps. CheckForUpdate fetches and parses the JSON
 * description and returns it only for a newer version, with PackageUrl made absolute. Download
 * then streams that package to disk. Both methods report failure through an out error string
 * instead of throwing. Their two message constants double as keys in UpdateLanguageHelper's
 * translation table.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZensaVia
{
    /// <summary>
    /// 检查更新描述并下载更新包。
    /// </summary>
    public static class UpdateManager
    {
        public const string InvalidInfoError = "更新信息格式无效";
        public const string IncompleteError = "下载的更新包不完整";

        /// <summary>
        /// 读取 updateUrl 上的更新描述；版本比 current 新时返回它，否则返回 null。
        /// 读取或解析失败时返回 null 并给出 error。
        /// </summary>
        public static UpdateInfo CheckForUpdate(string updateUrl, Version current, out string error)
        {
            error = null;
            string json;
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    json = client.DownloadString(updateUrl);
                }
            }
            catch (Exception ex)
            {
                // A network failure passes on the exception's own message. Parse failures below
                // are replaced by InvalidInfoError, so only those can be translated.
                error = ex.Message;
                return null;
            }

            UpdateInfo info;
            Version latest;
            try
            {
                info = new JavaScriptSerializer().Deserialize<UpdateInfo>(json);
                // A null Version, or one not in dotted numeric form, throws here and is reported
                // as invalid info. A JSON null body fails the same way, because info is then null.
                latest = new Version(info.Version);
                // Resolves PackageUrl against the description's address. A relative value such as
                // "pkg/a.zip" replaces the last path segment of updateUrl, while an absolute value
                // is kept as it is.
                info.PackageUrl = new Uri(new Uri(updateUrl), info.PackageUrl).ToString();
            }
            catch (Exception)
            {
                error = InvalidInfoError;
                return null;
            }
            // An equal or older version returns null with error still null; this is how callers
            // tell "already up to date" apart from a failure.
            return latest > current ? info : null;
        }

        /// <summary>
        /// 下载更新包到 zipPath + ".tmp"，完整后改名为 zipPath；progress 报告 0–100。
        /// 取消或失败时返回 false，不留下文件。
        /// </summary>
        public static bool Download(UpdateInfo info, string zipPath, Action<int> progress, CancellationToken token, out string error)
        {
            error = null;
            // Writing to a side file means zipPath never holds a partial package; it appears only
            // after the full download and the rename.
            string tempPath = zipPath + ".tmp";
            try
            {
                token.ThrowIfCancellationRequested();
                var request = WebRequest.Create(info.PackageUrl);
                // Cancelling aborts the request, so a blocked GetResponse or Read fails and lands
                // in the catch. Disposing the registration detaches the callback once this request
                // is finished.
                using (token.Register(request.Abort))
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(tempPath))
                {
                    long total = response.ContentLength;
                    long received = 0;
                    int lastPercent = -1;
                    byte[] buffer = new byte[16384];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        received += read;
                        // ContentLength is -1 when the server sends no length, and progress then
                        // stays at 0 until the final 100. For example, 49152 of 98304 bytes gives
                        // 50. A report fires only when the integer percent changes.
                        int percent = total > 0 ? (int)(received * 100 / total) : 0;
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress?.Invoke(percent);
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // The length check is only possible when the length was known; a short body
                    // then fails with IncompleteError instead of succeeding.
                    if (total > 0 && received != total)
                    {
                        throw new IOException(IncompleteError);
                    }
                    if (lastPercent != 100)
                    {
                        progress?.Invoke(100);
                    }
                }
                // File.Move fails when its target exists, so an earlier package is deleted first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                File.Move(tempPath, zipPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any cleanup failure is swallowed, so the caller receives the original error
                // message.
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                }
                error = ex.Message;
                return false;
            }
        }
    }
}
