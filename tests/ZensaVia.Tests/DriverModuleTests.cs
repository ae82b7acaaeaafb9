using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZensaVia.Tests
{
    public class DriverModuleTests
    {
        private sealed class Rig : IDisposable
        {
            public readonly DriveStandIn Drive;
            public readonly DeviceManager Manager = new DeviceManager();
            public readonly DriverModule Driver;
            public readonly DeviceContext Device;

            public Rig(string model, params string[] presets)
            {
                Drive = new DriveStandIn(19200, model, null, presets);
                Driver = new DriverModule(Manager);
                // ParseAddr("P01.10") must give 110 for the presets on register 110 to act as the
                // axis 1 status word.
                Driver.ServoStatusAddress = Driver.ParseAddr("P01.10");
                Driver.ReSetAddress = Driver.ParseAddr("P00.20");
                Device = Manager.Connect(Drive.Config(19200, 200), 1, out string error);
                Assert.True(Device.IsConnected, error);
            }

            public ushort Reg(int address)
            {
                // Reads one register at its raw address, with no axis offset; indexing [0] throws
                // if the read fails.
                return Manager.ReadSingleDeposit(Device, RequestPriority.Low, address, 1)[0];
            }

            public void Dispose()
            {
                Manager.Dispose();
                Drive.Dispose();
            }
        }

        [Fact]
        public void EnableAndDisableWriteTheCommandWordsByServoState()
        {
            // Axis 1's status 1 allows enabling, and axis 2's status 2 means already enabled.
            // Enable writes 85 then 17 to 1210, and disable writes 68 then 102.
            using (var rig = new Rig("0x0202", "110=1", "5110=2", "5111=3"))
            {
                Assert.True(rig.Driver.EnableMotor(rig.Device, 1, out string err));
                Assert.True(rig.Driver.DisableMotor(rig.Device, 1, out err));
                Assert.Equal(new[] { "1210=85", "1210=17", "1210=68", "1210=102" }, rig.Drive.Writes());

                rig.Drive.ClearWrites();
                Assert.False(rig.Driver.EnableMotor(rig.Device, 2, out err));
                Assert.Equal("伺服已使能，禁止重复使能，请先解除伺服使能后重新执行该操作", err);
                // With the status address at 111, axis 2 reads 5111, whose preset 3 is the alarm
                // case.
                rig.Driver.ServoStatusAddress = 111;
                Assert.False(rig.Driver.EnableMotor(rig.Device, 2, out err));
                Assert.Equal("请处理报警后在上使能", err);
                Assert.Empty(rig.Drive.Writes());

                Assert.Equal(3, rig.Driver.ReadServoStatus(rig.Device, 2));
                Assert.Equal(new ushort[] { 3 }, rig.Driver.ReadError(rig.Device, 111, 2, out err));
                // Disabling axis 2 writes to 6210, 5000 above axis 1's 1210, which ends holding
                // 102.
                Assert.True(rig.Driver.DisableMotor(rig.Device, 2, out err));
                Assert.Equal(102, rig.Reg(6210));

                rig.Manager.Disconnect(rig.Device);
                // For a disconnected device, enable fails with the not-connected message and the
                // status read gives -1.
                Assert.False(rig.Driver.EnableMotor(rig.Device, 1, out err));
                Assert.Equal("设备未连接", err);
                Assert.Equal(-1, rig.Driver.ReadServoStatus(rig.Device, 1));
            }
        }

        [Fact]
        public void JogStopsResetAndFactoryRestoreWriteTheirRegisters()
        {
            using (var rig = new Rig("0x0101", "110=2"))
            {
                // Jog writes its three given values from base 700, then the start word 0x22, which
                // the log records as 34; StopJog sends 0x33, logged as 51.
                Assert.True(rig.Driver.StartJog(rig.Device, 1, 700, 0x22, 300, 50, 60, out string err));
                Assert.True(rig.Driver.StopJog(rig.Device, 0x33, 1, out err));
                // EmgStop on axis 2 writes 1 to 6209, while CancelEmgStop and DriveReset on axis 1
                // write 0 to 1209 and 1 to 1207.
                Assert.True(rig.Driver.EmgStop(rig.Device, 2, out err));
                Assert.True(rig.Driver.CancelEmgStop(rig.Device, 1, out err));
                Assert.True(rig.Driver.DriveReset(rig.Device, 1, out err));
                Assert.Equal(new[] { "700=300", "701=50", "702=60", "1210=34", "1210=51", "6209=1", "1209=0", "1207=1" }, rig.Drive.Writes());

                rig.Drive.ClearWrites();
                // Status 2 means enabled, so factory restore is refused with nothing written.
                // After Write sets status 1, the restore writes 1 to register 20, the P00.20 reset
                // address.
                Assert.False(rig.Driver.RestoreFactorySettings(rig.Device, 1, out err));
                Assert.Equal("请先关闭伺服使能！", err);
                Assert.Empty(rig.Drive.Writes());
                Assert.Equal(CommStatus.Success, rig.Driver.Write(rig.Device, RequestPriority.High, 1, 110, 1, out err));
                Assert.True(rig.Driver.RestoreFactorySettings(rig.Device, 1, out err));
                Assert.Equal(1, rig.Reg(20));

                // Axis 2 writes land 5000 higher, so base 800 becomes 5800 and the second value is
                // found at 5801.
                Assert.Equal(CommStatus.Success, rig.Driver.WriteMultipleRegisters(rig.Device, RequestPriority.High, 2, 800, new ushort[] { 4, 5 }, out err));
                Assert.Equal(new ushort[] { 4, 5 }, rig.Driver.Read(rig.Device, RequestPriority.High, 800, 2, 2, out err));
                Assert.Equal(5, rig.Reg(5801));
            }
        }

        [Fact]
        public void PositionControlWritesItsSetupAndChecksLimits()
        {
            // Preset 4118–4119 are both 0xFFFF, 4120–4121 are 0x86A0 and 1, and 4122 is 5.
            // ReadPositionData is expected to return -1, 100000 and 5, so the first two are signed
            // 32-bit values with the low word first.
            using (var rig = new Rig("0x0101", "110=1", "4118=0xFFFF", "4119=0xFFFF", "4120=0x86A0", "4121=1", "4122=5"))
            {
                // EnableLocate writes a fixed setup sequence, and its two given values 500 and 40
                // come last, at 4106 and 4107.
                Assert.True(rig.Driver.EnableLocate(rig.Device, 1, 500, 40, out string err));
                Assert.Equal(new[] { "4104=0", "4103=17", "4113=1", "4102=1", "4105=0", "4109=0", "4106=500", "4107=40" }, rig.Drive.Writes());
                Assert.Equal(new[] { -1, 100000, 5 }, rig.Driver.ReadPositionData(rig.Device, 1));

                rig.Drive.ClearWrites();
                // StartLocate writes its two values, then the start word 0x11 (17) to 4108.
                // StopLocate clears 4108, and DisableLocate clears 4102 and writes 68 to 4103.
                Assert.True(rig.Driver.StartLocate(rig.Device, 1, 0x11, 600, 30, out err));
                Assert.True(rig.Driver.StopLocate(rig.Device, 1, out err));
                Assert.True(rig.Driver.DisableLocate(rig.Device, 1, out err));
                Assert.Equal(new[] { "4106=600", "4107=30", "4108=17", "4108=0", "4102=0", "4103=68" }, rig.Drive.Writes());

                rig.Drive.ClearWrites();
                // The target 70000 is split across 4114 and 4115 as 4464 (low) and 1 (high), since
                // 70000 = 65536 + 4464; the run word 0x22 goes last to 4111 as 34.
                Assert.True(rig.Driver.RunPosition(rig.Device, 1, 70000, 0, -100000, 100000, 10, 300, 20, 1, 0, out err));
                Assert.Equal(new[] { "4109=1", "4105=1", "4111=0", "4112=10", "4114=4464", "4115=1", "4116=300", "4117=20", "4110=1", "4111=34" },
                    rig.Drive.Writes());
                // A target of 100200 is above the upper limit 100000 and gets the
                // forward-direction message. With the last argument 1, the 99900 target gets the
                // reverse-direction message instead.
                Assert.False(rig.Driver.RunPosition(rig.Device, 1, 100200, 0, -100000, 100000, 10, 300, 20, 1, 0, out err));
                Assert.Equal("正向目标位置设置不合理", err);
                Assert.False(rig.Driver.RunPosition(rig.Device, 1, 99900, 0, -100000, 100000, 10, 300, 20, 1, 1, out err));
                Assert.Equal("反向目标位置设置不合理", err);

                // Status 2 makes EnableLocate refuse, the same way motor enable does.
                rig.Driver.Write(rig.Device, RequestPriority.High, 1, 110, 2, out err);
                Assert.False(rig.Driver.EnableLocate(rig.Device, 1, 500, 40, out err));
                Assert.Equal("伺服已使能，禁止重复使能，请先解除伺服使能后重新执行该操作", err);
            }
        }

        [Fact]
        public void InertiaIdentificationWritesAndReadsItsRegisters()
        {
            // Axis 2's status 1 allows inertia identification. The presets on 9141 and 5709 hold
            // the values ReadInertia and ReadInertiaSpeed are expected to return.
            using (var rig = new Rig("0x0202", "5110=1", "9141=321", "5709=1500"))
            {
                Assert.True(rig.Driver.EnableInertia(rig.Device, 2, 800, 100, 20, out string err));
                Assert.True(rig.Driver.StartInertia(rig.Device, 2, 0x22, out err));
                Assert.True(rig.Driver.StopInertia(rig.Device, 2, out err));
                Assert.True(rig.Driver.DisableInertia(rig.Device, 2, out err));
                // The three given values go to 5706–5708, and each command word goes to 6211, all
                // of them axis-2 addresses.
                Assert.Equal(new[] { "5706=800", "5707=100", "5708=20", "6211=17", "6211=34", "6211=17", "6211=68" }, rig.Drive.Writes());
                Assert.Equal(new ushort[] { 321 }, rig.Driver.ReadInertia(rig.Device, 2));
                Assert.Equal(new ushort[] { 1500 }, rig.Driver.ReadInertiaSpeed(rig.Device, 2));

                // Status 3 is the alarm case, so EnableInertia refuses and nothing is written.
                rig.Driver.Write(rig.Device, RequestPriority.High, 2, 110, 3, out err);
                rig.Drive.ClearWrites();
                Assert.False(rig.Driver.EnableInertia(rig.Device, 2, 800, 100, 20, out err));
                Assert.Equal("请处理报警后在上使能", err);
                Assert.Empty(rig.Drive.Writes());
            }
        }

        [Fact]
        public void CommandsStopAtARefusedWriteAndReportFailure()
        {
            using (var rig = new Rig("0x0101", "110=1", "--readonly 4106", "--readonly 4109", "--readonly 700", "--readonly 706", "--readonly 1000"))
            {
                Assert.False(rig.Driver.EnableLocate(rig.Device, 1, 500, 40, out string err));
                Assert.NotEmpty(err);
                Assert.False(rig.Driver.StartLocate(rig.Device, 1, 0x11, 600, 30, out err));
                Assert.Equal("速度参数写入失败", err);
                Assert.False(rig.Driver.RunPosition(rig.Device, 1, 70000, 0, -100000, 100000, 10, 300, 20, 1, 0, out err));
                Assert.NotEmpty(err);
                Assert.False(rig.Driver.EnableInertia(rig.Device, 1, 800, 100, 20, out err));
                Assert.Equal("速度参数写入失败", err);
                Assert.False(rig.Driver.StartJog(rig.Device, 1, 700, 0x22, 300, 50, 60, out err));
                Assert.Equal("速度参数写入失败", err);
                Assert.False(rig.Driver.WriteParameter(rig.Device, new ParameterValue(Def("P10.00", "UINT16")) { CurrentValue = 1 }));
                // Nothing after the refused write goes out: no move, jog or enable is commanded.
                Assert.Equal(new[] { "4104=0", "4103=17", "4113=1", "4102=1", "4105=0" }, rig.Drive.Writes());
            }
        }

        /// <summary>
        /// Wide limits keep range checks from rejecting any test value.
        /// </summary>
        private static ParameterDef Def(string address, string type)
        {
            return new ParameterDef { RegisterAddress = address, DataType = type, MinValue = -1e9, MaxValue = 1e9 };
        }

        [Fact]
        public void ParametersAreReadAndWrittenInMergedBlocks()
        {
            // Register 200 reads as -2 for INT16. Registers 201–202 form 0x00020001, low word
            // first. Registers 205–206 form 0x3FC00000, the FLOAT 1.5, also low word first.
            // Register 900 is 7.
            using (var rig = new Rig("0x0101", "200=0xFFFE", "201=0x0001", "202=0x0002", "205=0x0000", "206=0x3FC0", "900=7"))
            {
                // The group with null Items is expected to be skipped, not to throw.
                var groups = new List<ParameterGroup>
                {
                    new ParameterGroup { Items = new List<ParameterDef> { Def("P02.05", "FLOAT"), Def("P02.00", "INT16"), Def("P02.01", "DINT") } },
                    new ParameterGroup { Items = null },
                    new ParameterGroup { Items = new List<ParameterDef> { Def("P09.00", "UINT16") } },
                };
                var reports = new List<int>();
                Dictionary<string, double> values = rig.Driver.ReadParameters(rig.Device, groups, new SyncProgress(reports));
                Assert.Equal(-2, values["P02.00"]);
                Assert.Equal(0x00020001, values["P02.01"]);
                Assert.Equal(1.5, values["P02.05"]);
                Assert.Equal(7, values["P09.00"]);
                // 200..202 and 205..206 are apart, so three reads: 33, 66, 100.
                Assert.Equal(new[] { 33, 66, 100 }, reports);

                // Edits follow the order P02.05, P02.00, P02.01, P09.00. The read-back shows each
                // type round-trips, including -70000 across two words and 65535 as UINT16.
                var edits = groups[0].Items.Concat(groups[2].Items).Select(d => new ParameterValue(d)).ToList();
                edits[0].CurrentValue = -0.25;
                edits[1].CurrentValue = -3;
                edits[2].CurrentValue = -70000;
                edits[3].CurrentValue = 65535;
                reports.Clear();
                Assert.True(rig.Driver.WriteParameters(rig.Device, edits, new SyncProgress(reports)));
                Assert.Equal(100, reports.Last());
                Dictionary<string, double> back = rig.Driver.ReadSelectedParameters(rig.Device, groups[0].Items.Concat(groups[2].Items).ToList());
                Assert.Equal(new[] { -0.25, -3, -70000, 65535 }, new[] { back["P02.05"], back["P02.00"], back["P02.01"], back["P09.00"] });

                // 125 contiguous registers (P10.00 … P11.24) go out as 123 + 2, the write limit.
                var run = Enumerable.Range(0, 125).Select(i => new ParameterValue(Def($"P{10 + i / 100}.{i % 100:00}", "UINT16")) { CurrentValue = i + 1 }).ToList();
                rig.Drive.ClearWrites();
                reports.Clear();
                Assert.True(rig.Driver.WriteParameters(rig.Device, run, new SyncProgress(reports)));
                // Progress counts blocks, not registers: block 1 of 2 reports 50, though it
                // carries 123 of the 125 registers.
                Assert.Equal(new[] { 50, 100 }, reports);
                Assert.Equal(Enumerable.Range(0, 125).Select(i => $"{1000 + i}={i + 1}"), rig.Drive.Writes());
            }
        }

        /// <summary>
        /// Records each report at once on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// its reports, so the list can be checked right after the call returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<int>
        {
            private readonly List<int> _reports;
            public SyncProgress(List<int> reports) { _reports = reports; }
            public void Report(int value) { _reports.Add(value); }
        }

        [Fact]
        public void EnableWatcherReportsBadWordsAndFailedReads()
        {
            using (var rig = new Rig("0x0101", "110=2"))
            {
                // Reading every tick, with two grace ticks and both thresholds at 2, status 2
                // (enabled) never counts as lost.
                var watcher = new ServoEnableWatcher { ReadEveryTicks = 1, GraceTicks = 2, BadThreshold = 2, FailThreshold = 2 };
                watcher.Restart();
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));

                rig.Driver.Write(rig.Device, RequestPriority.High, 1, 110, 1, out string err);
                watcher.Restart();
                // Grace ticks skip the bad word.
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                // After the two grace ticks, two bad words in a row reach BadThreshold, so the
                // fourth call reports the loss.
                Assert.True(watcher.IsEnableLost(rig.Driver, rig.Device, 1));

                rig.Driver.Write(rig.Device, RequestPriority.High, 1, 110, 2, out err);
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                rig.Drive.Stop();
                Assert.False(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
                Assert.True(watcher.IsEnableLost(rig.Driver, rig.Device, 1));
            }
        }
    }
}
