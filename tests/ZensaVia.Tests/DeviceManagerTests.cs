using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZensaVia.Tests
{
    public class DeviceManagerTests
    {
        [Fact]
        public void ConnectFindsTheDriveBaudAndResolvesItsModel()
        {
            // The drive answers only at 19200 while the config asks for 9600, so Connect is
            // expected to try other bauds and report the one that answered in BaudRate.
            using (var drive = new DriveStandIn(19200, "0x0202"))
            {
                var manager = new DeviceManager();
                DeviceContext device = manager.Connect(drive.Config(9600), 1, out string error);
                Assert.Null(error);
                Assert.True(device.IsConnected);
                Assert.Equal("ZV-D2", device.ModelName);
                Assert.Equal(2, device.AxisNumber);
                Assert.Equal(19200, device.BaudRate);
                Assert.Same(device, manager.ConnectedDevices.Single());
                manager.Dispose();
            }
        }

        [Fact]
        public void ConnectResolvesSharedCodeThroughTheConditionRegister()
        {
            // The preset 10=5 fills the condition register, and with it the shared code 0x0303 is
            // expected to resolve to ZV-S3H.
            using (var drive = new DriveStandIn(115200, "0x0303", null, "10=5"))
            {
                var manager = new DeviceManager();
                Assert.Equal("ZV-S3H", manager.Connect(drive.Config(115200), 1, out string error).ModelName);
                manager.Dispose();
            }
        }

        [Fact]
        public void SecondStationReusesTheOpenPortAndOtherSettingsAreRefused()
        {
            using (var drive = new DriveStandIn(19200, "0x0101", new[] { 1, 2 }))
            {
                var manager = new DeviceManager();
                Assert.True(manager.Connect(drive.Config(19200), 1, out string error).IsConnected);
                // A second station with identical line settings is expected to share the port
                // already opened for station 1.
                DeviceContext second = manager.Connect(drive.Config(19200), 2, out error);
                Assert.True(second.IsConnected);
                Assert.Equal(2, manager.ConnectedDevices.Count);

                // Station 3 asks for a different baud on the port in use and is refused with the
                // port-in-use message.
                DeviceContext refused = manager.Connect(drive.Config(9600), 3, out error);
                Assert.False(refused.IsConnected);
                Assert.Equal("该COM口已在使用中且串口参数不同，请先断开该口上的设备，或改用与其相同的波特率/数据格式。", error);

                DeviceContext silent = manager.Connect(drive.Config(19200), 4, out error);
                Assert.False(silent.IsConnected);
                Assert.NotNull(error);
                Assert.Equal(2, manager.ConnectedDevices.Count);
                manager.Dispose();
            }
        }

        [Fact]
        public void StationThatDoesNotAnswerGivesAnErrorAndNoDevice()
        {
            using (var drive = new DriveStandIn(19200))
            {
                var manager = new DeviceManager();
                DeviceContext device = manager.Connect(drive.Config(19200), 7, out string error);
                Assert.False(device.IsConnected);
                Assert.NotNull(error);
                Assert.Empty(manager.AllDevices);
                // The port was closed again, so another baud may open it.
                Assert.True(manager.Connect(drive.Config(9600), 1, out error).IsConnected);
                manager.Dispose();
            }
        }

        [Fact]
        public void ScanReportsEveryAnsweringStationWithItsModel()
        {
            using (var drive = new DriveStandIn(57600, "0x0202", new[] { 2, 4 }))
            {
                var manager = new DeviceManager();
                var found = new List<string>();
                var progress = new List<int>();
                var actions = new List<string>();
                // The callback receives station, model code, baud and name. Progress gets one
                // report per station from 2 through 6, whether that station answered or not.
                manager.ScanDevices(drive.Config(57600), 2, 6, (s, code, baud, name) => found.Add($"{s}:{code:X4}:{baud}:{name}"),
                    progress.Add, actions.Add, CancellationToken.None);
                Assert.Equal(new[] { "2:0202:57600:ZV-D2", "4:0202:57600:ZV-D2" }, found);
                Assert.Equal(new[] { 2, 3, 4, 5, 6 }, progress);
                Assert.Contains(actions, a => a.EndsWith("波特率 57600 有应答，开始逐站扫描…"));
                Assert.Contains(actions, a => a.EndsWith("站号 3/6 无应答…"));
                Assert.EndsWith("本口扫描完成", actions.Last());

                // A later Connect starts at the scanned baud.
                Assert.Equal(57600, manager.Connect(drive.Config(9600), 4, out string error).BaudRate);
                manager.Dispose();
            }
        }

        [Fact]
        public void ScanStopsWhenCancelledOrWhenNoBaudAnswers()
        {
            using (var drive = new DriveStandIn(19200))
            {
                var manager = new DeviceManager();
                var actions = new List<string>();
                var progress = new List<int>();
                using (var cts = new CancellationTokenSource())
                {
                    // Cancelling from inside the first found callback ends the scan after station
                    // 1, so only one progress report appears.
                    manager.ScanDevices(drive.Config(19200), 1, 5, (s, c, b, n) => cts.Cancel(), progress.Add, actions.Add, cts.Token);
                }
                Assert.Equal(new[] { 1 }, progress);

                actions.Clear();
                manager.ScanDevices(drive.Config(19200), 3, 3, (s, c, b, n) => { }, null, actions.Add, CancellationToken.None);
                Assert.EndsWith("所有波特率都无应答，跳过本口", actions.Last());
                manager.Dispose();
            }
        }

        [Fact]
        public void ScanOnAPortInUseReopensItForTheConnectedDrives()
        {
            using (var drive = new DriveStandIn(19200, "0x0101", new[] { 1, 2 }))
            {
                var manager = new DeviceManager();
                DeviceContext device = manager.Connect(drive.Config(19200), 1, out string error);
                // The line drops and comes back, so the open port reports a port error.
                drive.Restart();
                var found = new List<int>();
                var actions = new List<string>();
                // With the port held by connected station 1, the scan is expected to go on through
                // that port and find both stations. Afterwards the existing device still reads,
                // and a new Connect for station 2 succeeds.
                manager.ScanDevices(drive.Config(19200), 1, 2, (s, c, b, n) => found.Add(s), null, actions.Add, CancellationToken.None);
                Assert.Equal(new[] { 1, 2 }, found);
                Assert.Contains(actions, a => a.EndsWith("端口已被设备占用，沿用它正在逐站探测…"));
                Assert.Equal(CommStatus.Success, manager.ReadStatus(device, 1));
                Assert.True(manager.Connect(drive.Config(19200), 2, out error).IsConnected);
                manager.Dispose();
            }
        }

        [Fact]
        public void DisconnectRemoveAndClearKeepTheListsRight()
        {
            using (var drive = new DriveStandIn(19200, "0x0101", new[] { 1, 2 }))
            {
                var manager = new DeviceManager();
                var gone = new List<DeviceContext>();
                manager.DeviceDisconnected += gone.Add;
                // The two stations ask for different bauds, 9600 and 19200, yet are expected to
                // share one port, because the first Connect ends up at the drive's 19200.
                DeviceContext first = manager.Connect(drive.Config(9600), 1, out string error);
                DeviceContext second = manager.Connect(drive.Config(19200), 2, out error);

                // Disconnect keeps the device in AllDevices for a later reconnect and passes it to
                // DeviceDisconnected.
                manager.Disconnect(first);
                Assert.Same(second, manager.ConnectedDevices.Single());
                Assert.Equal(2, manager.AllDevices.Count);
                Assert.Equal(new[] { first }, gone);
                // The other drive still uses the port.
                Assert.Equal(CommStatus.Success, manager.ReadStatus(second, 1));

                // RemoveDevice on a connected device drops it from both lists.
                manager.RemoveDevice(second);
                Assert.Empty(manager.ConnectedDevices);
                Assert.Same(first, manager.AllDevices.Single());

                // Reconnecting with a wrong panel baud goes straight to the drive's last baud.
                DeviceContext again = manager.Connect(drive.Config(4800), 1, out error);
                // Reconnecting station 1 is expected to return the same context object, not a new
                // one.
                Assert.Same(first, again);
                Assert.True(again.IsConnected);
                Assert.Equal(19200, again.BaudRate);

                manager.Disconnect(again);
                // ClearDisconnectedDevices removes the disconnected first device, the last entry
                // left in AllDevices.
                manager.ClearDisconnectedDevices();
                Assert.Empty(manager.AllDevices);

                Assert.True(manager.Connect(drive.Config(19200), 2, out error).IsConnected);
                gone.Clear();
                // DisconnectAll is expected to raise DeviceDisconnected once for the one connected
                // drive and also to empty AllDevices.
                manager.DisconnectAll();
                Assert.Single(gone);
                Assert.Empty(manager.AllDevices);
                manager.Dispose();
            }
        }

        [Fact]
        public void RegisterAccessGoesThroughToTheDrive()
        {
            using (var drive = new DriveStandIn(19200, "0x0101", null, "32768=0x1234", "32831=0xABCD", "32832=7"))
            {
                var manager = new DeviceManager();
                DeviceContext device = manager.Connect(drive.Config(19200), 1, out string error);

                Assert.Equal(CommStatus.Success, manager.WriteSingleDeposit(device, RequestPriority.High, 300, -1, out error));
                Assert.Equal(CommStatus.Success, manager.WriteMultipleRegisters(device, RequestPriority.Medium, 301, new ushort[] { 7, 8 }));
                Assert.Equal(new ushort[] { 0xFFFF, 7, 8 }, manager.ReadSingleDeposit(device, RequestPriority.Low, 300, 3));
                Assert.Equal(new[] { "300=65535", "301=7", "302=8" }, drive.Writes());
                Assert.Equal(CommStatus.Success, manager.ReadStatus(device, 1));

                // Block 0 is expected to cover the 64 registers from 32768 to 32831 as 128
                // big-endian bytes. So 0x1234 lands in bytes 0–1 and 0xABCD in bytes 126–127.
                // Block 1 starts at 32832, whose value 7 appears as byte 1.
                byte[] scope = manager.ReadScopeData(device, RequestPriority.Medium, 0);
                Assert.Equal(128, scope.Length);
                Assert.Equal(new byte[] { 0x12, 0x34 }, scope.Take(2));
                Assert.Equal(new byte[] { 0xAB, 0xCD }, scope.Skip(126));
                Assert.Equal(7, manager.ReadScopeData(device, RequestPriority.Medium, 1)[1]);

                manager.Disconnect(device);
                // After Disconnect, every access is expected to fail without throwing: status
                // calls give PortError, and reads give null.
                Assert.Equal(CommStatus.PortError, manager.ReadStatus(device, 1));
                Assert.Equal(CommStatus.PortError, manager.WriteSingleDeposit(device, RequestPriority.High, 300, 1, out error));
                Assert.Null(manager.ReadSingleDeposit(device, RequestPriority.High, 300, 1));
                Assert.Null(manager.ReadScopeData(device, RequestPriority.High, 0));
                manager.Dispose();
            }
        }
    }
}
