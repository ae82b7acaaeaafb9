/*
 * Tests update checking, package download, applying an extracted package and the update window's
 * language texts. Each test instance starts a python3 http.server on a free loopback port that
 * serves its own temporary served folder. Tests place files there with Serve and address them with
 * Url. xUnit builds a fresh instance per test, so server and folder are not shared, and Dispose
 * kills the server and deletes the folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace ZensaVia.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zv-update-" + Guid.NewGuid().ToString("N"));
        private readonly string _served;
        private readonly int _port = FreePort();
        private readonly Process _server;

        public UpdateTests()
        {
            _served = Directory.CreateDirectory(Path.Combine(_dir, "served")).FullName;
            // The server needs python3 on the path; its output is redirected so it does not write
            // to the test console.
            _server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {_port} --bind 127.0.0.1 --directory {_served}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            // Polls up to 100 times at 50 ms (about 5 s) until the server accepts a connection; if
            // it never does, the loop ends silently and later requests fail.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", _port)) break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free port, which is released at once and reused by
        /// the server, or left unused so connections to it are refused.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Url(string name) => $"http://127.0.0.1:{_port}/{name}";

        private void Serve(string name, string text) => File.WriteAllText(Path.Combine(_served, name), text);

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void CheckForUpdateReturnsOnlyANewerVersion()
        {
            Serve("update.json", "{\"Version\":\"1.2.5.0\",\"PackageUrl\":\"pkg/ZensaVia.zip\",\"Changelog\":[\"修复\",\"新增\"],\"ChangelogEn\":[\"Fixed\",\"Added\"]}");
            UpdateInfo info = UpdateManager.CheckForUpdate(Url("update.json"), new Version(1, 2, 3, 0), out string error);
            Assert.Null(error);
            Assert.Equal("1.2.5.0", info.Version);
            // The relative PackageUrl pkg/ZensaVia.zip is resolved against the address of the
            // description file.
            Assert.Equal(Url("pkg/ZensaVia.zip"), info.PackageUrl);
            Assert.Equal(new[] { "修复", "新增" }, info.GetChangelog(UpdateLanguageHelper.Chinese));
            Assert.Equal(new[] { "Fixed", "Added" }, info.GetChangelog(UpdateLanguageHelper.English));

            // An equal version is not an update: the result is null with no error, unlike the
            // failures in the next test.
            Assert.Null(UpdateManager.CheckForUpdate(Url("update.json"), new Version(1, 2, 5, 0), out error));
            Assert.Null(error);
        }

        [Fact]
        public void CheckForUpdateReportsFailedFetchAndBadDescription()
        {
            Serve("bad.json", "<html>not json</html>");
            Serve("noversion.json", "{\"PackageUrl\":\"a.zip\"}");
            // Non-JSON and JSON without a Version both give InvalidInfoError. An HTTP failure
            // keeps its status text, and a refused connection still yields some error.
            Assert.Null(UpdateManager.CheckForUpdate(Url("bad.json"), new Version(1, 0), out string error));
            Assert.Equal(UpdateManager.InvalidInfoError, error);
            Assert.Null(UpdateManager.CheckForUpdate(Url("noversion.json"), new Version(1, 0), out error));
            Assert.Equal(UpdateManager.InvalidInfoError, error);
            Assert.Null(UpdateManager.CheckForUpdate(Url("missing.json"), new Version(1, 0), out error));
            Assert.Contains("404", error);
            Assert.Null(UpdateManager.CheckForUpdate($"http://127.0.0.1:{FreePort()}/update.json", new Version(1, 0), out error));
            Assert.NotNull(error);
        }

        [Fact]
        public void DownloadWritesTheServedBytesAndReportsProgress()
        {
            var bytes = new byte[300000];
            // Seeded random bytes give a repeatable 300000-byte payload, large enough for several
            // progress reports.
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(_served, "ZensaVia.zip"), bytes);
            string zip = Path.Combine(_dir, "ZensaVia.zip");
            var reports = new List<int>();
            Assert.True(UpdateManager.Download(new UpdateInfo { PackageUrl = Url("ZensaVia.zip") }, zip, reports.Add, CancellationToken.None, out string error));
            Assert.Equal(bytes, File.ReadAllBytes(zip));
            // The download goes through a .tmp file that is gone once the download succeeds.
            Assert.False(File.Exists(zip + ".tmp"));
            Assert.True(reports.Count > 2);
            // Reports never go down and end at exactly 100.
            Assert.Equal(reports.OrderBy(p => p), reports);
            Assert.Equal(100, reports.Last());

            File.Delete(zip);
            Assert.False(UpdateManager.Download(new UpdateInfo { PackageUrl = Url("gone.zip") }, zip, null, CancellationToken.None, out error));
            Assert.Contains("404", error);
            // A failed download leaves no package or .tmp file in the top level of the temp
            // folder; the served subfolder is not searched.
            Assert.Empty(Directory.GetFiles(_dir));
        }

        [Fact]
        public void CancelledDownloadLeavesNoFile()
        {
            File.WriteAllBytes(Path.Combine(_served, "ZensaVia.zip"), new byte[300000]);
            string zip = Path.Combine(_dir, "ZensaVia.zip");
            using (var cts = new CancellationTokenSource())
            {
                // The first progress report cancels the token, so Download returns false before
                // finishing and removes its partial file.
                Assert.False(UpdateManager.Download(new UpdateInfo { PackageUrl = Url("ZensaVia.zip") }, zip, p => cts.Cancel(), cts.Token, out string error));
            }
            Assert.Empty(Directory.GetFiles(_dir));
        }

        [Fact]
        public void ApplyCopiesThePackageOverTheAppCleansUpAndStartsIt()
        {
            // The package root is extract/pkg and the app root is app, each with a sub folder so
            // nested files are copied too.
            string source = Directory.CreateDirectory(Path.Combine(_dir, "extract", "pkg", "sub")).Parent.FullName;
            string app = Directory.CreateDirectory(Path.Combine(_dir, "app", "sub")).FullName;
            app = Path.GetDirectoryName(app);
            string zip = Path.Combine(_dir, "ZensaVia.zip");
            File.WriteAllText(zip, "zip");
            File.WriteAllText(Path.Combine(source, "sub", "data.txt"), "new");
            File.WriteAllText(Path.Combine(app, "sub", "data.txt"), "old");
            File.WriteAllText(Path.Combine(app, "keep.txt"), "keep");
            // A tiny program is compiled into the package; it writes started.txt to its working
            // folder, which shows the app was started and where.
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(source, "ZensaVia.exe") };
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static void Main() { System.IO.File.WriteAllText(\"started.txt\", \"yes\"); } }");
            Assert.Empty(built.Errors);

            // Arguments are package folder, app folder, extract folder to delete, package zip to
            // delete and the program to start.
            FrmUpdate.ApplyUpdateFromArgs(source, app, Path.Combine(_dir, "extract"), zip, "ZensaVia.exe");

            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "sub", "data.txt")));
            // keep.txt is absent from the package and survives, so files are copied over the app
            // without clearing it.
            Assert.Equal("keep", File.ReadAllText(Path.Combine(app, "keep.txt")));
            Assert.True(File.Exists(Path.Combine(app, "ZensaVia.exe")));
            Assert.False(Directory.Exists(Path.Combine(_dir, "extract")));
            Assert.False(File.Exists(zip));
            string started = Path.Combine(app, "started.txt");
            // The program starts asynchronously, so its output is awaited for up to 100 × 100 ms.
            for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void TextsAreChineseByDefaultAndEnglishWhenAsked()
        {
            try
            {
                // The fifth argument en selects English; without it the language falls back to
                // Chinese.
                UpdateLanguageHelper.Apply(new[] { "url", "dir", "1", "1.0", "en" });
                Assert.Equal(UpdateLanguageHelper.English, UpdateLanguageHelper.CurrentLanguage);
                Assert.Equal("Update Now", UpdateLanguageHelper.T("立即升级"));
                Assert.Equal("Failed to check for updates: x", UpdateLanguageHelper.TFormat("检查更新失败：{0}", "x"));
                Assert.Equal("The update information is invalid", UpdateLanguageHelper.TError(UpdateManager.InvalidInfoError));
                // TError translates known error texts and returns unknown ones unchanged.
                Assert.Equal("Connection refused", UpdateLanguageHelper.TError("Connection refused"));

                UpdateLanguageHelper.Apply(new[] { "url", "dir", "1", "1.0" });
                Assert.Equal(UpdateLanguageHelper.Chinese, UpdateLanguageHelper.CurrentLanguage);
                Assert.Equal("立即升级", UpdateLanguageHelper.T("立即升级"));
                Assert.Equal("检查更新失败：x", UpdateLanguageHelper.TFormat("检查更新失败：{0}", "x"));
                Assert.Equal(UpdateManager.InvalidInfoError, UpdateLanguageHelper.TError(UpdateManager.InvalidInfoError));
            }
            finally
            {
                // The language is static, so it is reset to the default for the tests that run
                // after this one.
                UpdateLanguageHelper.Apply(new string[0]);
            }
        }
    }
}
