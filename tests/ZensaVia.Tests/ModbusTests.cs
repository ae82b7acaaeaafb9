/*
 * Tests the Modbus RTU client, the serial port manager and the request scheduler. Client tests
 * open a DriveStandIn, get a channel for its port from a SerialPortManager, and build a
 * ModbusRtuClient on that channel with a unit address. Results come back as ModbusResponse status,
 * data or bits. The scheduler test needs no port and orders jobs submitted from several threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MotorMonitor.Model;
using Xunit;

namespace ZensaVia.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void ClientReadsAndWritesRegistersAndBits()
        {
            using (var drive = new DriveStandIn(38400, "0x0101", null, "40=0x0105", "41=0x8000", "500=9"))
            using (var ports = new SerialPortManager())
            {
                var client = new ModbusRtuClient(ports.GetChannel(drive.Config(38400)), 1);
                // Register 42 is never preset, so the third word reads as 0.
                Assert.Equal(new ushort[] { 0x0105, 0x8000, 0 }, client.ReadInputRegisters(40, 3).Data);
                // Bit n is bit n % 16 of register n / 16: register 40 holds bits 640..655.
                Assert.Equal(new[] { true, false, true, false, false, false, false, false, true, false },
                    client.ReadCoils(640, 10).Bits);
                // Input 671 is bit 15 of register 41 (671 = 41 × 16 + 15), the set top bit of
                // 0x8000.
                Assert.Equal(new[] { true }, client.ReadDiscreteInputs(671, 1).Bits);

                // Coils 8000..8015 are the bits of register 500 (9 = bits 0 and 3).
                Assert.True(client.WriteSingleCoil(8001, true).IsSuccess);
                Assert.True(client.WriteSingleCoil(8003, false).IsSuccess);
                // Coil 8001 set bit 1 (9 | 2 = 11), then coil 8003 cleared bit 3 (11 & ~8 = 3), so
                // coils and registers share storage.
                Assert.Equal(new ushort[] { 3 }, client.ReadHoldingRegisters(500, 1).Data);
                Assert.True(client.WriteSingleRegister(501, 0xBEEF).IsSuccess);
                // 0xBEEF is 48879, and the drive's write log holds only this register write, not
                // the two coil writes.
                Assert.Equal(new[] { "501=48879" }, drive.Writes());
            }
        }

        [Fact]
        public void ClientReportsExceptionsTimeoutsAndBadCounts()
        {
            using (var drive = new DriveStandIn(9600))
            using (var ports = new SerialPortManager())
            {
                SerialPortChannel channel = ports.GetChannel(drive.Config(9600, 200));
                // Two registers from 65535 run past the address range, and Modbus exception code 2
                // comes back as a status rather than an exception.
                ModbusResponse refused = new ModbusRtuClient(channel, 1).ReadHoldingRegisters(65535, 2);
                Assert.Equal(CommStatus.ModbusException, refused.Status);
                Assert.Equal(2, refused.ExceptionCode);

                // Unit 9 gets no reply, so the read times out, and ReadScopeData shows the same
                // failure by returning null.
                Assert.Equal(CommStatus.Timeout, new ModbusRtuClient(channel, 9).ReadHoldingRegisters(1, 1).Status);
                Assert.Null(new ModbusRtuClient(channel, 9).ReadScopeData(0));
                // 126 and 124 are one past the Modbus limits of 125 registers per read and 123 per
                // multiple write.
                Assert.Throws<ArgumentOutOfRangeException>(() => new ModbusRtuClient(channel, 1).ReadHoldingRegisters(1, 126));
                Assert.Throws<ArgumentOutOfRangeException>(() => new ModbusRtuClient(channel, 1).WriteMultipleRegisters(1, new ushort[124]));
            }
        }

        [Fact]
        public void PortManagerKeepsOneChannelPerPortWithOneLineSetting()
        {
            using (var drive = new DriveStandIn(9600))
            using (var ports = new SerialPortManager())
            {
                SerialPortChannel channel = ports.GetChannel(drive.Config(9600));
                // Channels are keyed by trimmed port name, and one open port accepts no other baud
                // rate or data bit count.
                Assert.Same(channel, ports.GetChannel(new SerialConfig { PortName = " " + drive.Port, BaudRate = 9600 }));
                var ex = Assert.Throws<InvalidOperationException>(() => ports.GetChannel(drive.Config(19200)));
                Assert.StartsWith("同一个COM端口不能使用不同串口参数。", ex.Message);
                Assert.Throws<InvalidOperationException>(() => ports.GetChannel(new SerialConfig { PortName = drive.Port, BaudRate = 9600, DataBits = 7 }));
                ports.CloseChannel(drive.Port);
                Assert.False(ports.TryGetChannel(drive.Port, out channel));
            }
        }

        [Fact]
        public void SchedulerServesHighBeforeLowAndFirstInFirstOut()
        {
            var order = new List<string>();
            using (var scheduler = new SerialRequestScheduler("test"))
            using (var running = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                var threads = new List<Thread>();
                // Each job blocks its own thread in Run, and the 50 ms sleep queues each request
                // before the next starts, fixing arrival order.
                void Queue(RequestPriority priority, string name)
                {
                    var thread = new Thread(() => scheduler.Run(priority, () =>
                    {
                        lock (order) order.Add(name);
                        if (name == "first") { running.Set(); release.Wait(); }
                        return new ModbusResponse();
                    }));
                    thread.Start();
                    threads.Add(thread);
                    Thread.Sleep(50);
                }
                // The first job holds the scheduler until release is set, so the later requests
                // are ordered only by priority, then arrival.
                Queue(RequestPriority.Low, "first");
                running.Wait();
                Queue(RequestPriority.Low, "low1");
                Queue(RequestPriority.Medium, "medium");
                Queue(RequestPriority.Low, "low2");
                Queue(RequestPriority.High, "high1");
                Queue(RequestPriority.High, "high2");
                release.Set();
                threads.ForEach(t => t.Join());
                Assert.Equal(new[] { "first", "high1", "high2", "medium", "low1", "low2" }, order);

                // After Dispose, Run returns a failed response with the closed message instead of
                // running the job.
                scheduler.Dispose();
                ModbusResponse after = scheduler.Run(RequestPriority.High, () => new ModbusResponse());
                Assert.False(after.IsSuccess);
                Assert.Equal("串口调度器已关闭。", after.ErrorMessage);
            }
        }
    }
}
