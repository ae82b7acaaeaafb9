/*
 * Command-line walk-through of the drive library: it connects, prints the identity, writes one
 * register and reads it back, reads the servo status, then disconnects. Exit code 2 means bad
 * usage and 1 means a failed connection. Register failures are only printed, and the run still
 * ends with 0.
 */
using System;
using MotorMonitor.Model;
using ZensaVia;

namespace DriveExample
{
    /// <summary>
    /// 驱动器库示例：DriveExample.exe 端口 波特率 [站号]
    /// 连接驱动器，显示型号与轴数，读写一个寄存器，读伺服状态，然后断开。
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法：DriveExample.exe <端口> <波特率> [站号]");
                return 2;
            }
            // The station defaults to 1. A non-numeric station or baud throws from int.Parse
            // instead of showing the usage text.
            int station = args.Length > 2 ? int.Parse(args[2]) : 1;
            var manager = new DeviceManager();
            var config = new SerialConfig { PortName = args[0], BaudRate = int.Parse(args[1]) };

            // Connect returns a context even when it fails, so the code checks IsConnected rather
            // than null.
            DeviceContext device = manager.Connect(config, station, out string error);
            if (!device.IsConnected)
            {
                Console.WriteLine("连接失败：" + error);
                return 1;
            }
            Console.WriteLine("型号：{0}（0x{1:X4}），轴数：{2}，波特率：{3}", device.ModelName, device.Model, device.AxisNumber, device.BaudRate);

            const int address = 1100;
            if (manager.WriteSingleDeposit(device, RequestPriority.Medium, address, 1234, out error) != CommStatus.Success)
            {
                Console.WriteLine("写寄存器失败：" + error);
            }
            ushort[] value = manager.ReadSingleDeposit(device, RequestPriority.Medium, address, 1);
            Console.WriteLine(value != null ? "寄存器 " + address + " = " + value[0] : "读寄存器失败");

            var driver = new DriverModule(manager);
            driver.ServoStatusAddress = driver.ParseAddr("P01.10");
            Console.WriteLine("伺服状态：" + driver.ReadServoStatus(device, 1));

            manager.Disconnect(device);
            manager.Dispose();
            Console.WriteLine("已断开");
            return 0;
        }
    }
}
