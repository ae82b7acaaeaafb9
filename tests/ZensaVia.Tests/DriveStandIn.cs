using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MotorMonitor.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZensaVia.Tests
{
    /// <summary>
    /// Starts stubs/drive_standin.py on a pty for one test; the test process must run with
    /// LD_PRELOAD=stubs/ptyserial.so (the README's test command sets it).
    /// </summary>
    internal sealed class DriveStandIn : IDisposable
    {
        private readonly string _args;
        private Process _process;
        private readonly string _log = Path.GetTempFileName();

        public string Port { get; } = Path.Combine(Path.GetTempPath(), "zv-" + Guid.NewGuid().ToString("N"));

        /// <summary>A preset "ADDR=VALUE" goes to --set; one that starts with "--" is passed as it is.</summary>
        public DriveStandIn(int baud, string model = "0x0101", int[] stations = null, params string[] presets)
        {
            _args = $"\"{Path.Combine(Root, "stubs", "drive_standin.py")}\" --link {Port} --baud {baud} --model {model} --log {_log}"
                + string.Concat((stations ?? new[] { 1 }).Select(s => " --station " + s))
                + string.Concat(presets.Select(p => (p.StartsWith("--") ? " " : " --set ") + p));
            Start();
        }

        private void Start()
        {
            _process = Process.Start(new ProcessStartInfo("python3", _args) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("ready", _process.StandardOutput.ReadLine());
        }

        /// <summary>Kills the drive and starts it again on a new pty under the same Port, as a replugged line.</summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public static string Root
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "drive_standin.py")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        public SerialConfig Config(int baud, int readTimeout = 300)
        {
            return new SerialConfig { PortName = Port, BaudRate = baud, ReadTimeout = readTimeout };
        }

        /// <summary>Register writes the drive received, in order, as "address=value".</summary>
        public string[] Writes()
        {
            return File.ReadAllLines(_log);
        }

        public void ClearWrites()
        {
            File.WriteAllText(_log, "");
        }

        public void Stop()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
            File.Delete(_log);
            File.Delete(Port);
        }
    }
}
