/*
 * Runs the update flow in a WinForms dialog. On load it reads the update URL, app directory, main
 * process ID and current version from the command line, asks UpdateManager for a newer release and
 * shows its changelog. Clicking update starts a background thread that downloads and extracts the
 * package into the temp folder, closes the main process, copies the files over the app directory
 * and relaunches the app, then ends this process. UI changes from that thread go through
 * BeginInvoke, and two volatile flags tell the closing and button handlers whether an update is
 * running and whether it can still be cancelled. When the helper itself sits inside the app
 * directory, it runs a temp copy of itself with the --apply switch, so the static apply path can
 * overwrite the helper's original file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZensaVia
{
    /// <summary>
    /// 更新助手窗体 - 带进度条的自动更新界面
    /// </summary>
    public partial class FrmUpdate : Form
    {
        /// <summary>
        /// Used for both the graceful close wait and the wait after Kill, so closing the main
        /// program can take about 10 seconds in the worst case.
        /// </summary>
        private const int MainProcessCloseTimeoutMs = 5000;

        private readonly string[] _args;
        private UpdateInfo _updateInfo;
        private string _appPath;
        private int _mainProcessId;
        private Version _currentVersion;
        private Thread _updateThread;
        private CancellationTokenSource _updateCancellation;
        /// <summary>
        /// Written by the worker thread and read by UI handlers, hence volatile; _canCancelUpdate
        /// is true only from the click until extraction finishes.
        /// </summary>
        private volatile bool _isUpdating;
        private volatile bool _canCancelUpdate;
        /// <summary>
        /// Set only on the UI thread, to let FormClosing pass once a cancellation has finished.
        /// </summary>
        private bool _allowClose;

        public FrmUpdate(string[] args)
        {
            InitializeComponent();
            _args = args;
            ApplyLanguage();
            // Closing is intercepted so the window cannot simply be shut while an update is in
            // progress.
            this.FormClosing += FrmUpdate_FormClosing;
        }

        private void ApplyLanguage()
        {
            UpdateLanguageHelper.ApplyForm(this);
        }

        private void FrmUpdate_Load(object sender, EventArgs e)
        {
            // Expected order is URL, app directory, main process ID and version; fewer than four
            // entries closes the form right away.
            if (_args == null || _args.Length < 4)
            {
                MessageBox.Show(UpdateLanguageHelper.T("更新参数不完整"));
                Close();
                return;
            }
            string updateUrl = _args[0];
            _appPath = _args[1];
            _mainProcessId = int.Parse(_args[2]);
            _currentVersion = new Version(_args[3]);
            string error;
            _updateInfo = UpdateManager.CheckForUpdate(updateUrl, _currentVersion, out error);
            // An error takes precedence over the result; a null UpdateInfo without an error means
            // the current version is already the newest.
            if (!string.IsNullOrWhiteSpace(error))
            {
                MessageBox.Show(UpdateLanguageHelper.TFormat("检查更新失败：{0}", UpdateLanguageHelper.TError(error)));
                Close();
                return;
            }
            if (_updateInfo == null)
            {
                MessageBox.Show(UpdateLanguageHelper.T("已经是最新版本"));
                Close();
                return;
            }

            // Shown as V<current>→V<new>, replacing the designer's placeholder text.
            lblVersionRange.Text = string.Format("V{0}→V{1}", _currentVersion, _updateInfo.Version);
            // The changelog for the current UI language is shown one entry per line.
            txtChangelog.Text = string.Join(Environment.NewLine, _updateInfo.GetChangelog(UpdateLanguageHelper.CurrentLanguage));
        }
      

        /// <summary>
        /// Runs on the background thread started by btnUpdateNow_Click; every failure path removes
        /// the temp files and then either closes the form (cancellation) or re-enables the buttons
        /// for a retry.
        /// </summary>
        private void DoUpdate()
        {
            string extractDir = null;
            string zipPath = null;
            // Captured once because DisposeUpdateCancellation can null the field while this thread
            // runs; without a source the token can never be cancelled.
            var cancellationToken = _updateCancellation?.Token ?? CancellationToken.None;
            try
            {
                SetUpdateStatus("正在下载更新");

                extractDir = Path.Combine(Path.GetTempPath(), "ZensaViaTighten_Files");
                zipPath = Path.Combine(Path.GetTempPath(), "ZensaVia.zip");
                const string appExeName = "ZensaVia.exe";
                // The temp paths are fixed, so an earlier run may have left files there; they are
                // removed before downloading.
                CleanupTempFiles(extractDir, zipPath);

                string downloadError;
                if (!UpdateManager.Download(_updateInfo, zipPath, p =>
                {
                    // Progress reports that arrive after cancellation or after the window is gone
                    // are dropped, and the rest are posted to the UI thread.
                    if (cancellationToken.IsCancellationRequested) return;
                    if (this.IsDisposed || !this.IsHandleCreated) return;
                    this.BeginInvoke(new Action(() =>
                    {
                        progressDownload.Value = p;
                        lblDownloadProgressPercent.Text = p + "%";
                    }));
                }, cancellationToken, out downloadError))
                {
                    CleanupTempFiles(extractDir, zipPath);
                    // A download that failed because of cancellation closes the form instead of
                    // offering a retry.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        CompleteUpdateCancellation();
                        return;
                    }
                    ResetUpdateForRetry("下载失败");
                    this.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(UpdateLanguageHelper.TFormat("下载更新失败：{0}", UpdateLanguageHelper.TError(downloadError)));
                    }));
                    return;
                }

                // Cancellation checks between steps surface as OperationCanceledException, which
                // the catch below handles.
                cancellationToken.ThrowIfCancellationRequested();
                SetUpdateStatus("正在解压更新");
                Directory.CreateDirectory(extractDir);
                ZipFile.ExtractToDirectory(zipPath, extractDir);

                cancellationToken.ThrowIfCancellationRequested();
                string updateSourceDir = ResolvePackageRoot(extractDir, appExeName);
                // From here on the main program is being closed and files replaced, so the close
                // and skip handlers refuse to cancel.
                _canCancelUpdate = false;

                SetUpdateStatus("正在关闭主程序");
                string closeError;
                // If the main program cannot be closed, nothing has been replaced yet, so the temp
                // files are removed and the user may retry.
                if (!CloseMainProcess(out closeError))
                {
                    CleanupTempFiles(extractDir, zipPath);
                    ResetUpdateForRetry("等待升级");
                    this.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(UpdateLanguageHelper.TFormat("关闭主程序失败：{0}", UpdateLanguageHelper.TError(closeError)));
                    }));
                    return;
                }

                SetUpdateStatus("正在替换文件");
                // Either returns after copying the files in this process, or starts a temp copy of
                // the helper and exits inside the call.
                StartFileReplacement(updateSourceDir, extractDir, _appPath, appExeName, zipPath);

                // Reached after ApplyUpdate has relaunched the app; ApplyUpdate handles copy
                // errors itself, so a copy failure still ends here.
                Environment.Exit(0);
            }
            catch (OperationCanceledException)
            {
                CleanupTempFiles(extractDir, zipPath);
                CompleteUpdateCancellation();
            }
            catch (Exception ex)
            {
                CleanupTempFiles(extractDir, zipPath);
                ResetUpdateForRetry("更新失败");
                this.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(UpdateLanguageHelper.TFormat("更新失败：{0}", UpdateLanguageHelper.TError(ex.Message)));
                }));
            }
        }

        /// <summary>
        /// Finds the folder holding the app executable, allowing archives that wrap the files in a
        /// subfolder; for example extractDir\pkg\&lt;appExeName&gt; gives extractDir\pkg. Without
        /// any match the extraction root is used.
        /// </summary>
        private string ResolvePackageRoot(string extractDir, string appExeName)
        {
            string directExePath = Path.Combine(extractDir, appExeName);
            if (File.Exists(directExePath))
            {
                return extractDir;
            }

            // With several matches, the first path returned by the recursive search wins.
            string[] exeFiles = Directory.GetFiles(extractDir, appExeName, SearchOption.AllDirectories);
            if (exeFiles.Length > 0)
            {
                string packageRoot = Path.GetDirectoryName(exeFiles[0]);
                if (!string.IsNullOrWhiteSpace(packageRoot))
                {
                    return packageRoot;
                }
            }

            return extractDir;
        }

        private void StartFileReplacement(string sourceDir, string cleanupDir, string destDir, string appExeName, string downloadZipPath)
        {
            const string applySwitch = "--apply";

            string currentExePath = Process.GetCurrentProcess().MainModule.FileName;
            // A helper running from inside the destination would try to overwrite its own
            // executable, so it copies itself to a uniquely named temp file and hands the work to
            // that copy.
            bool runningFromDestination = currentExePath.StartsWith(destDir, StringComparison.OrdinalIgnoreCase);

            if (runningFromDestination)
            {
                string helperCopyPath = Path.Combine(Path.GetTempPath(), string.Format("UpdateHelper_{0:N}.exe", Guid.NewGuid()));
                File.Copy(currentExePath, helperCopyPath, true);

                // Argument order after --apply matches Program.Main's args[1] to args[5]: source,
                // destination, cleanup folder, zip path, executable name.
                string arguments = applySwitch + " " + QuoteArgument(sourceDir) + " " + QuoteArgument(destDir) + " " + QuoteArgument(cleanupDir) + " " + QuoteArgument(downloadZipPath) + " " + QuoteArgument(appExeName);
                Process.Start(new ProcessStartInfo
                {
                    FileName = helperCopyPath,
                    Arguments = arguments,
                    UseShellExecute = false
                });

                Environment.Exit(0);
                return;
            }

            ApplyUpdate(sourceDir, destDir, cleanupDir, downloadZipPath, appExeName);
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules, where backslashes are doubled
        /// only before a quote or the closing quote. Example: C:\dir\ becomes "C:\dir\\", and a\"b
        /// becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            var builder = new StringBuilder("\"");
            // Backslashes are held back until the next character decides whether they must be
            // doubled.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                }
                else
                {
                    builder.Append('\\', backslashes);
                    builder.Append(c);
                }
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Entry for the --apply mode; returns without doing anything when the destination or the
        /// executable name is blank.
        /// </summary>
        public static void ApplyUpdateFromArgs(string sourceDir, string destDir, string cleanupDir, string cleanupZip, string appExeName)
        {
            if (string.IsNullOrWhiteSpace(destDir) || string.IsNullOrWhiteSpace(appExeName))
            {
                return;
            }

            ApplyUpdate(sourceDir, destDir, cleanupDir, cleanupZip, appExeName);
        }

        /// <summary>
        /// Static so it can run without a form in the --apply copy. Progress and errors go to a
        /// fixed log file in the temp folder, and if copying fails the executable in the
        /// destination is still started when present.
        /// </summary>
        private static void ApplyUpdate(string sourceDir, string destDir, string cleanupDir, string cleanupZip, string appExeName)
        {
            string logPath = Path.Combine(Path.GetTempPath(), "ZensaViaTighten_update.log");

            try
            {
                WriteUpdateLog(logPath, "开始复制更新文件");

                if (!Directory.Exists(sourceDir))
                {
                    throw new IOException("更新文件目录不存在：" + sourceDir);
                }

                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                CopyDirectory(sourceDir, destDir);

                WriteUpdateLog(logPath, "清理临时文件");

                // Cleanup failures are ignored so they cannot stop the relaunch.
                try
                {
                    if (!string.IsNullOrWhiteSpace(cleanupDir) && Directory.Exists(cleanupDir))
                    {
                        Directory.Delete(cleanupDir, true);
                    }
                }
                catch
                {
                }

                try
                {
                    if (!string.IsNullOrWhiteSpace(cleanupZip) && File.Exists(cleanupZip))
                    {
                        File.Delete(cleanupZip);
                    }
                }
                catch
                {
                }

                WriteUpdateLog(logPath, "启动主程序");
                string appPath = Path.Combine(destDir, appExeName);
                Process.Start(new ProcessStartInfo
                {
                    FileName = appPath,
                    WorkingDirectory = destDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                WriteUpdateLog(logPath, "更新失败：" + ex.Message);

                // Starts whatever executable is in the destination, so the user is not left
                // without the app after a failed copy.
                string appPath = Path.Combine(destDir, appExeName);

                if (File.Exists(appPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = appPath,
                        WorkingDirectory = destDir,
                        UseShellExecute = true
                    });
                }
            }
        }

        /// <summary>
        /// Copies every file under sourceDir to the same relative path under destDir, overwriting
        /// existing files; folders that hold no files are not created.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);

            foreach (var srcFile in files)
            {
                // Relative path by cutting the source prefix and leading separators: sourceDir
                // C:\t\pkg and file C:\t\pkg\lib\a.dll give lib\a.dll.
                string relativePath = srcFile.Substring(sourceDir.Length).TrimStart('\\', '/');

                string destFile = Path.Combine(destDir, relativePath);

                string destFileDir = Path.GetDirectoryName(destFile);

                if (!string.IsNullOrWhiteSpace(destFileDir))
                {
                    Directory.CreateDirectory(destFileDir);
                }
                // Up to five attempts, 500 ms apart, for IO or access errors such as a file still
                // in use; the filters stop matching on the fifth attempt, so that error propagates
                // to ApplyUpdate.
                const int maxRetries = 5;

                for (int i = 0; i < maxRetries; i++)
                {
                    try
                    {
                        File.Copy(srcFile, destFile, true);
                        break;
                    }
                    catch (IOException) when (i < maxRetries - 1)
                    {
                        Thread.Sleep(500);
                    }
                    catch (UnauthorizedAccessException) when (i < maxRetries - 1)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Appends one timestamped UTF-8 line; logging failures are swallowed so they never
        /// interrupt the update.
        /// </summary>
        private static void WriteUpdateLog(string logPath, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n";

                File.AppendAllText(
                    logPath,
                    line,
                    Encoding.UTF8
                );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the extraction folder, the downloaded zip and a sibling .tmp file; one try
        /// covers all three, so an exception silently stops the remaining deletions.
        /// </summary>
        private void CleanupTempFiles(string tempDir, string downloadZipPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(tempDir) && Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }

                if (!string.IsNullOrWhiteSpace(downloadZipPath) && File.Exists(downloadZipPath))
                {
                    File.Delete(downloadZipPath);
                }

                if (!string.IsNullOrWhiteSpace(downloadZipPath) && File.Exists(downloadZipPath + ".tmp"))
                {
                    File.Delete(downloadZipPath + ".tmp");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag file name carries the main process ID, so each process gets its own flag in the
        /// temp folder.
        /// </summary>
        private static string GetUpdateCloseFlagPath(int processId)
        {
            return Path.Combine(
                Path.GetTempPath(),
                string.Format("ZensaViaTighten_UpdateClose_{0}.flag", processId));
        }

        /// <summary>
        /// Writes the current UTC time in round-trip format; a failed write is ignored and closing
        /// proceeds anyway.
        /// </summary>
        private static void CreateUpdateCloseFlag(int processId)
        {
            try
            {
                File.WriteAllText(
                    GetUpdateCloseFlagPath(processId),
                    DateTime.UtcNow.ToString("O"),
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static void DeleteUpdateCloseFlag(int processId)
        {
            try
            {
                string path = GetUpdateCloseFlagPath(processId);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mono 对非本进程启动的进程调用 WaitForExit 会立即返回 false，这里按 HasExited 轮询等待。
        /// </summary>
        private static bool WaitForProcessExit(Process process, int timeoutMs)
        {
            // Polls every 100 ms, so the 5000 ms timeout means roughly 50 checks before giving up.
            Stopwatch watch = Stopwatch.StartNew();
            while (!process.HasExited)
            {
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Returns true when the main process is gone, whether it had already exited, closed after
        /// the window close request, or was killed; error is set only when it returns false.
        /// </summary>
        private bool CloseMainProcess(out string error)
        {
            error = null;
            Process mainProcess = null;

            try
            {
                // GetProcessById throws ArgumentException for a process ID that is not running,
                // which the catch below counts as success.
                mainProcess = Process.GetProcessById(_mainProcessId);
                if (mainProcess.HasExited)
                {
                    return true;
                }

                // Guards against being handed this helper's own process ID.
                if (mainProcess.Id == Process.GetCurrentProcess().Id)
                {
                    error = "不能关闭更新程序自身";
                    return false;
                }

                // The flag is written before the close request and deleted again if the graceful
                // close does not finish in time.
                CreateUpdateCloseFlag(mainProcess.Id);

                bool requested = false;
                try
                {
                    requested = mainProcess.CloseMainWindow();
                }
                catch
                {
                    requested = false;
                }

                // CloseMainWindow returns false when there is no main window, which skips the wait
                // and goes straight to Kill.
                if (requested && WaitForProcessExit(mainProcess, MainProcessCloseTimeoutMs))
                {
                    return true;
                }

                DeleteUpdateCloseFlag(mainProcess.Id);

                try
                {
                    mainProcess.Kill();
                }
                catch (InvalidOperationException)
                {
                    // Kill throws InvalidOperationException when the process has already exited,
                    // which counts as closed.
                    return true;
                }

                if (!WaitForProcessExit(mainProcess, MainProcessCloseTimeoutMs))
                {
                    error = "主程序已请求强制关闭，但仍未退出";
                    return false;
                }

                return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (mainProcess != null)
                {
                    mainProcess.Dispose();
                }
            }
        }

        /// <summary>
        /// Callable from the worker thread; the status key is translated on the UI thread, and
        /// nothing is posted once the window handle is gone.
        /// </summary>
        private void SetUpdateStatus(string status)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            this.BeginInvoke(new Action(() => lblDownloadStatus.Text = UpdateLanguageHelper.T(status)));
        }

        /// <summary>
        /// Clears the update flags and the token source on the calling thread, then re-enables both
        /// buttons and restores the skip button's text.
        /// </summary>
        private void ResetUpdateForRetry(string status)
        {
            _isUpdating = false;
            _canCancelUpdate = false;
            DisposeUpdateCancellation();
            if (this.IsDisposed || !this.IsHandleCreated) return;
            this.BeginInvoke(new Action(() =>
            {
                btnUpdateNow.Enabled = true;
                btnSkipUpdate.Enabled = true;
                btnSkipUpdate.Text = UpdateLanguageHelper.T("暂不升级");
                lblDownloadStatus.Text = UpdateLanguageHelper.T(status);
            }));
        }

        /// <summary>
        /// Used when cancellation completes; it sets _allowClose before Close so
        /// FrmUpdate_FormClosing lets the window shut.
        /// </summary>
        private void CompleteUpdateCancellation()
        {
            _isUpdating = false;
            _canCancelUpdate = false;
            DisposeUpdateCancellation();

            if (this.IsDisposed || !this.IsHandleCreated) return;
            this.BeginInvoke(new Action(() =>
            {
                _allowClose = true;
                Close();
            }));
        }

        /// <summary>
        /// Runs on the UI thread and ignores repeated requests; both buttons stay disabled while
        /// the worker thread picks up the token at its next check.
        /// </summary>
        private void RequestUpdateCancellation()
        {
            if (_updateCancellation == null || _updateCancellation.IsCancellationRequested) return;

            btnUpdateNow.Enabled = false;
            btnSkipUpdate.Enabled = false;
            lblDownloadStatus.Text = UpdateLanguageHelper.T("正在取消下载");
            _updateCancellation.Cancel();
        }

        /// <summary>
        /// Lets the form close when closing is allowed or no update runs; otherwise blocks it,
        /// explains when cancelling is no longer possible, ignores repeat attempts while a cancel
        /// is pending, and asks before cancelling.
        /// </summary>
        private void FrmUpdate_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_allowClose || !_isUpdating)
            {
                return;
            }

            e.Cancel = true;

            if (!_canCancelUpdate)
            {
                MessageBox.Show(
                    UpdateLanguageHelper.T("正在关闭主程序或替换文件，请等待升级完成。"),
                    UpdateLanguageHelper.T("提示"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (_updateCancellation == null || _updateCancellation.IsCancellationRequested)
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                UpdateLanguageHelper.T("正在下载或解压更新，是否取消升级？"),
                UpdateLanguageHelper.T("提示"),
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);

            if (result == DialogResult.OK)
            {
                RequestUpdateCancellation();
            }
        }

        /// <summary>
        /// Clears the field before disposing, so later null checks never see a disposed source.
        /// </summary>
        private void DisposeUpdateCancellation()
        {
            CancellationTokenSource source = _updateCancellation;
            _updateCancellation = null;

            if (source != null)
            {
                source.Dispose();
            }
        }

        private void btnUpdateNow_Click(object sender, EventArgs e)
        {
            // Any token source left from a failed attempt is disposed and replaced, so each
            // attempt gets a fresh one.
            DisposeUpdateCancellation();
            _updateCancellation = new CancellationTokenSource();
            _isUpdating = true;
            _canCancelUpdate = true;
            _allowClose = false;
            btnUpdateNow.Enabled = false;
            // The skip button becomes the cancel button while the update runs.
            btnSkipUpdate.Enabled = true;
            btnSkipUpdate.Text = UpdateLanguageHelper.T("取消升级");
            lblDownloadStatus.Text = UpdateLanguageHelper.T("准备升级");
            lblDownloadProgressPercent.Text = "0%";
            progressDownload.Value = 0;

            _updateThread = new Thread(DoUpdate);
            // A background thread does not keep the process alive after the window closes.
            _updateThread.IsBackground = true;
            _updateThread.Start();
        }

        private void btnSkipUpdate_Click(object sender, EventArgs e)
        {
            // While updating, this button acts as cancel, allowed only before the main program is
            // being closed; otherwise it just closes the form.
            if (_isUpdating)
            {
                if (_canCancelUpdate)
                {
                    RequestUpdateCancellation();
                }
                else
                {
                    MessageBox.Show(
                        UpdateLanguageHelper.T("正在关闭主程序或替换文件，请等待升级完成。"),
                        UpdateLanguageHelper.T("提示"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            Close();
        }
    }
}
