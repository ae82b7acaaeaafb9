/*
 * Sends servo-drive commands and parameter reads and writes for up to two axes through a
 * DeviceManager, using register reads and writes at a chosen priority. Each command first checks
 * the device connection. The enable commands also read the servo status word through ReadError and
 * refuse to go on when it is 2 or 3. The command words are then written at High priority, and
 * failures come back as false plus an out message. Per-axis addresses come from
 * GetRegisterAddressWithOffset or from hard-coded pairs such as 1210/6210. Parameter access works
 * differently: it turns "P<group>.<index>" strings into register numbers, sorts them and merges
 * adjacent registers into batches. A batch holds at most 125 registers for reads and 123 for
 * writes, and ToValue and WriteValue convert between register words and typed values.
 * ServoStatusAddress and ReSetAddress are settable and need values before the methods that use
 * them are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVia
{
    public class DriverModule
    {
        /// <summary>
        /// Every read and write in this class goes through this DeviceManager, passing the caller's
        /// DeviceContext and a RequestPriority. The class itself holds no connection state.
        /// </summary>
        private readonly DeviceManager _deviceManager;

        /// <summary>
        /// Axis-1 register that RestoreFactorySettings writes 1 to. The axis offset is added at
        /// call time, so one value serves both axes.
        /// </summary>
        public int ReSetAddress { get; set; }
        /// <summary>
        /// Axis-1 status register read by ReadServoStatus and by the enable and restore methods
        /// through ReadError. The enable methods refuse status 2 and 3, and EnableLocate runs its
        /// setup only on status 1.
        /// </summary>
        public int ServoStatusAddress { get; set; }
        public DriverModule(DeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        /// <summary>
        /// Maps an axis-1 address to the given axis: axisNum 1 keeps it, and any other axisNum,
        /// including 0 or 3, adds 5000. Example: 1209 on axis 2 becomes 6209, so callers always
        /// pass axis-1 addresses.
        /// </summary>
        private int GetRegisterAddressWithOffset(int axisNum, int address)
        {
            return axisNum == 1 ? address : address + 5000; // Axis2（地址5000偏移）
        }

        /// <summary>
		/// 通用单个参数写入（读写）
		/// </summary>
		public CommStatus Write(DeviceContext device, RequestPriority priority, int axisNum, int address, int value, out string err)
        {
            // Only the axis offset is applied here; the status and err come straight from
            // WriteSingleDeposit.
            address = GetRegisterAddressWithOffset(axisNum, address);
            return _deviceManager.WriteSingleDeposit(device, priority, address, value, out err);
        }

        /// <summary>
        /// 多个参数写入（读写）
        /// </summary>
        public CommStatus WriteMultipleRegisters(DeviceContext device, RequestPriority priority, int axisNum, int address, ushort[] values, out string err)
        {
            // The DeviceManager call used here gives no message, so err gets a fixed text on
            // failure and is set to empty on success. The values are written from the offset
            // address onward.
            address = GetRegisterAddressWithOffset(axisNum, address);
            var status = _deviceManager.WriteMultipleRegisters(device, priority, address, values);
            if (status != CommStatus.Success)
            {
                err = "多寄存器写入失败";
                return status;
            }
            err = "";
            return CommStatus.Success;
        }

        /// <summary>
		/// 通用参数读取（只读）
		/// </summary>
		public ushort[] Read(DeviceContext device, RequestPriority priority, int address, int axisNum, int count, out string err)
        {
            // The argument order here is address then axisNum, the reverse of Write. count words
            // are read from the offset address, and a null from ReadSingleDeposit becomes null
            // with err set.
            address = GetRegisterAddressWithOffset(axisNum, address);
            var result = _deviceManager.ReadSingleDeposit(device, priority, address, count);
            if (result == null)
            {
                err = "读取数据失败";
                return null;
            }
            err = "";
            return result;
        }

        /// <summary>
		/// 读取当前报警状态（只读）
		/// </summary>
		public int ReadServoStatus(DeviceContext device, int axisNum)
        {
            // Returns -1 when the device is null or disconnected and when the read fails. -1 is
            // outside the ushort range, so callers can tell it from any real status.
            if (device == null || !device.IsConnected) return -1;
            // Reads at Low priority, unlike ReadError, which the enable commands use at High
            // priority.
            ushort[] status = Read(device, RequestPriority.Low, ServoStatusAddress, axisNum, 1, out string err);
            return status != null ? status[0] : -1;
        }

        /// <summary>
        /// 使能伺服
        /// </summary>
        public bool EnableMotor(DeviceContext device, int axisNum, out string err)
        {
            // 1210 and 6210 are the same command register for axis 1 and axis 2, matching the 5000
            // offset. Any axisNum other than 1 selects 6210.
            int baseAddr = axisNum == 1 ? 1210 : 6210;

            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }

            // ReadError offsets ServoStatusAddress for the axis and reads one word; null means the
            // read failed.
            ushort[] status = ReadError(device, ServoStatusAddress, axisNum, out err);
            // Status 3 blocks enabling with a message to clear the alarm first, and status 2
            // blocks a repeated enable. Any other value goes on to the command writes.
            if (status == null || status[0] == 3)
            {
                err = status == null ? "读取状态失败" : "请处理报警后在上使能";
                return false;
            }

            if (status[0] == 2)
            {
                err = "伺服已使能，禁止重复使能，请先解除伺服使能后重新执行该操作";
                return false;
            }

            // Both command words go to the same register in this order. Both are sent before
            // either result is checked, and err reports the first write that failed.
            CommStatus res1 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, baseAddr, 0x55, out string err1);
            CommStatus res2 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, baseAddr, 0x11, out string err2);

            if (res1 != CommStatus.Success) { err = err1; return false; }
            if (res2 != CommStatus.Success) { err = err2; return false; }
            err = "";
            return true;
        }

        /// <summary>
        /// 伺服解除使能
        /// </summary>
        public bool DisableMotor(DeviceContext device, int axisNum, out string err)
        {
            int baseAddr = axisNum == 1 ? 1210 : 6210;

            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }

            // Same two-write pattern as EnableMotor, using 0x44 then 0x66. No status read is made,
            // so the disable is attempted whatever the servo reports.
            CommStatus res1 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, baseAddr, 0x44, out string err1);
            CommStatus res2 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, baseAddr, 0x66, out string err2);

            if (res1 != CommStatus.Success) { err = err1; return false; }
            if (res2 != CommStatus.Success) { err = err2; return false; }

            err = "";
            return true;
        }


        /// <summary>
        /// 读取故障码
        /// </summary>
        public ushort[] ReadError(DeviceContext device, int address, int axisNum, out string err)
        {
            // Reads one word at High priority from the offset address and sets err to a fixed
            // message when nothing comes back. Callers use only status[0].
            address = GetRegisterAddressWithOffset(axisNum, address);

            ushort[] status = _deviceManager.ReadSingleDeposit(device, RequestPriority.High,address,1);
            if (status == null)
            {
                err = "读取错误信息失败";
                return null;
            }
            err = "";
            return status;
        }

        /// <summary>
        /// 启动JOG
        /// </summary>
        public bool StartJog(DeviceContext device, int axisNum, int speedadd, int value, int speed, int acc, int dcc, out string err)
        {
            // speedadd is passed to the device as given, with no axis offset, so the caller
            // supplies the final address of the speed, acc and dcc words. Only the command
            // register is chosen by axis here.
            int baseAddr = axisNum == 1 ? 1210 : 6210;

            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }

            //init JOG速度 寄存器自增
            CommStatus r0 = _deviceManager.WriteMultipleRegisters(device, RequestPriority.High, speedadd, new ushort[] { (ushort)speed, (ushort)acc, (ushort)dcc });

            // The jog command is written only after the speed write succeeded.
            if (r0 != CommStatus.Success) { err = "速度参数写入失败"; return false; }
            // value is the jog command word written to 1210 or 6210, as the caller supplies it.
            CommStatus r1 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, baseAddr, value, out string err1);
            if (r1 != CommStatus.Success) { err = err1; return false; }

            err = "";
            return true;
        }
        /// <summary>
        /// 停止JOG
        /// </summary>
        public bool StopJog(DeviceContext device, int value, int axisNum, out string err)
        {
            int baseAddr = axisNum == 1 ? 1210 : 6210;

            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }

            // Writes the caller's value to the same command register StartJog uses. The speed
            // registers are left untouched.
            CommStatus r2 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, baseAddr, value, out string err2);
            if (r2 != CommStatus.Success) { err = err2; return false; }

            err = "";
            return true;
        }
        /// <summary>
        /// 急停
        /// </summary>
        public bool EmgStop(DeviceContext device, int axisNum, out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            // Emergency stop writes 1 to 1209 (6209 on axis 2), and CancelEmgStop writes 0 to the
            // same register. err comes from the write itself.
            int address = GetRegisterAddressWithOffset(axisNum, 1209);
            return _deviceManager.WriteSingleDeposit(device, RequestPriority.High, address, 1, out err) == CommStatus.Success;
        }
        /// <summary>
        /// 解除急停
        /// </summary>
        public bool CancelEmgStop(DeviceContext device, int axisNum, out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            int address = GetRegisterAddressWithOffset(axisNum, 1209);
            return _deviceManager.WriteSingleDeposit(device, RequestPriority.High, address,0, out err) == CommStatus.Success;
        }
        /// <summary>
        /// 驱动器复位
        /// </summary>
        public bool DriveReset(DeviceContext device, int axisNum, out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            int address = GetRegisterAddressWithOffset(axisNum, 1207);
            // On failure the transport's message is replaced with a fixed retry text, so the
            // underlying reason is not passed on.
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, address, 1, out err) != CommStatus.Success)
            {
                err = "软件复位失败，请重试";
                return false;
            }
            err = "";
            return true;
        }
        /// <summary>
        /// 定位使能
        /// </summary>
        public bool EnableLocate(DeviceContext device, int axisNum, int speed, int acctime, out string err)
        {
            if (!device.IsConnected) { err = "设备未连接"; return false; }

            // Unlike EnableMotor, the setup writes run only when the status is exactly 1. Status 2
            // and 3 are refused, and any other value returns true with nothing written.
            ushort[] status = ReadError(device, ServoStatusAddress, axisNum, out err);
            if (status == null) { err = "读取状态失败"; return false; }
            if (status[0] == 1){
                // The first failed write stops the setup; the method returns false with its message.
                if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High,GetRegisterAddressWithOffset(axisNum, 0x1008),0x00, out err) != CommStatus.Success) return false;     //位置模式
                if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 0x1007),0x11, out err) != CommStatus.Success) return false;     //使能 
                if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 0x1011), 0x1, out err) != CommStatus.Success) return false;     //soft reset

                // Addresses change from hex to decimal here, but 0x1007, 0x1008 and 0x1011 are
                // 4103, 4104 and 4113, so all of these sit in one range. Each goes through the
                // axis offset.
                if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4102), 0x1, out err) != CommStatus.Success) return false;      //reset pos
                if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4105), 0x00, out err) != CommStatus.Success) return false;     //limit value en
                if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4109), 0x00, out err) != CommStatus.Success) return false;     //rad value en
                // speed and acctime fill 4106 and 4107 in one request. The ushort cast keeps only
                // the low 16 bits, so a speed of 70000 is sent as 4464.
                if (_deviceManager.WriteMultipleRegisters(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4106), new ushort[] { (ushort)speed, (ushort)acctime, }) != CommStatus.Success) { err = "速度参数写入失败"; return false; }  //ru sudu/jiasu
                return true;
            }
            else if (status[0] == 3){ err = "请查看伺服状态!";return false;}
            else if (status[0] == 2){ err = "伺服已使能，禁止重复使能，请先解除伺服使能后重新执行该操作";return false;}
            // Reached only when the status is not 1, 2 or 3.
            err = "";
            return true;
        }

        /// <summary>
        /// 位置模式解除使能
        /// </summary>
        public bool DisableLocate(DeviceContext device, int axisNum,out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            // Both writes are sent before either result is checked. If both fail, err reports the
            // 4102 failure.
            CommStatus r4 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4102), 0x00, out string err4);     //使能关闭
            CommStatus r3 = _deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 0x1007),0x44,out string err3);      //解除使能

            if (r4 != CommStatus.Success) { err = err4; return false; }
            if (r3 != CommStatus.Success) { err = err3; return false; }

            err = "";
            return true;
        }
        /// <summary>
        /// 启动定位
        /// </summary>
        public bool StartLocate(DeviceContext device, int axisNum,int value, int speed, int acc, out string err)
        {
            // StartLocate writes speed and acc to 4106/4107 first and only then the caller's value
            // to 4108. StopLocate clears 4108 to 0, and a failed speed write stops before 4108 is
            // touched.
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            //set speed and acc
            if (_deviceManager.WriteMultipleRegisters(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4106), new ushort[] { (ushort)speed,(ushort)acc}) != CommStatus.Success) { err = "速度参数写入失败"; return false; }
            //set mude
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4108), value, out string err1) != CommStatus.Success)
            {
                err = err1;
                return false;
            }

            err = "";
            return true;
        }

        /// <summary>
        /// 终止位置控制命令
        /// </summary>
        public bool StopLocate(DeviceContext device, int axisNum,out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4108), 0x00, out string err3) != CommStatus.Success)
            {
                err = err3;
                return false;
            }
            err = "";
            return true;
        }

        /// <summary>
        /// 位置调整
        /// 读P15.008和P15.009的32位累计脉冲数、P15.010的32位给定脉冲数，一次性读取6个寄存器
        /// </summary>
        public int[] ReadPositionData(DeviceContext device, int axisNum)
        {
            // Reads six words from 4118 (9118 on axis 2) at Low priority and folds each low/high
            // pair into a signed 32-bit int. Example: raw[0]=0x0010 and raw[1]=0x0001 give 65552,
            // and a high word of 0xFFFF gives a negative count.
            ushort[] raw = _deviceManager.ReadSingleDeposit(device, RequestPriority.Low, GetRegisterAddressWithOffset(axisNum, 4118), 6);
            if (raw == null) return null;

            // raw[0]=低16位, raw[1]=高16位, raw[2]=低16位, raw[3]=高16位, raw[4]=低16位, raw[5]=高16位
            int accumulated = (raw[1] << 16) | raw[0];  // P15.008 累计脉冲（32位）
            int given = (raw[3] << 16) | raw[2];         // P15.010 给定脉冲（32位）
            int sampling = (raw[5] << 16) | raw[4];      // P15.012 采样点位置脉冲（32位）
            // The order is accumulated, given, sampling; null means the read failed.
            return new[] { accumulated, given, sampling };
        }

        /// <summary>
        /// 位置运行（实际位置-拖动 或 采样点-拖动）
        /// </summary>
        public bool RunPosition(DeviceContext device, int axisNum, int distance, int curPos, int negLimit, int posLimit, int waitTime, int runSpeed, int acc, int runMode, int direction, out string err)
        {
            // 4109 and 4105 are set to 1 before the direction check. A target refused by that
            // check therefore leaves both already written.
            if (!device.IsConnected) { err = "设备未连接"; return false; }

            // 前置检查
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4109), 0x01, out string err0) != CommStatus.Success) { err = err0; return false; }  // P15.007=1
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4105), 0x01, out string err01) != CommStatus.Success) { err = err01; return false; } // 软复位

            // 方向检查
            if (direction == 0) // 正转拖动
            {
                // The forward target curPos+distance must be below posLimit+200. With curPos 9000
                // and posLimit 10000, distance 1199 gives 10199 and passes, while 1200 gives 10200
                // and is refused.
                if ((posLimit + 200) <= (curPos + distance)) { err = "正向目标位置设置不合理"; return false; }
            }
            else if (direction == 1) // 反转拖动
            {
                // The reverse target curPos-distance must be above negLimit+200. With negLimit
                // -10000 and curPos 0, distance 9799 gives -9799 and passes, while 9800 gives
                // -9800 and is refused. A direction other than 0 or 1 skips both checks and later
                // starts with 0x33.
                if ((negLimit + 200) >= (curPos - distance)) { err = "反向目标位置设置不合理"; return false; }
            }

            // 初始化
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4111), 0x0000, out string err1) != CommStatus.Success) { err = err1; return false; }   // P15.017=0
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4112), waitTime, out string err2) != CommStatus.Success) { err = err2; return false; }  // P15.018=等待时间
            // distance goes low word first: 70000 (0x11170) becomes 0x1170 then 0x0001, and a
            // negative distance gets a high word of 0xFFFF from the arithmetic shift. This call
            // uses the class's own WriteMultipleRegisters, which adds the axis offset and sets
            // err.
            if (WriteMultipleRegisters(device, RequestPriority.High, axisNum, 4114,
                new ushort[] { (ushort)(distance & 0xFFFF), (ushort)(distance >> 16), (ushort)runSpeed, (ushort)acc }, out err) != CommStatus.Success) return false; // P15.020/P15.021/P15.022/P15.023
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4110), runMode, out string err3) != CommStatus.Success) { err = err3; return false; }   // P15.106=运行模式

            // 启动（正转拖动 0x22，反转拖动 0x33）
            int startBit = direction == 0 ? 0x22 : 0x33;
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4111), startBit, out string err4) != CommStatus.Success) { err = err4; return false; }    // P15.017=启动

            err = "";
            return true;
        }

        /// <summary>
        /// 惯量辨识使能（切换 至 位置模式）
        /// </summary>
        public bool EnableInertia(DeviceContext device, int axisNum, int speed, int acc, int waitTime, out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }

            // Same status gate as EnableMotor: a null read or status 3 is refused, status 2 is
            // refused, and anything else continues.
            ushort[] status = ReadError(device, ServoStatusAddress, axisNum, out err);
            if (status == null || status[0] == 3) { err = status == null ? "读取状态失败" : "请处理报警后在上使能"; return false; }
            if (status[0] == 2) { err = "伺服已使能，禁止重复使能，请先解除伺服使能后重新执行该操作"; return false; }
            ushort[] registervalue = new ushort[]
                {
                    (ushort)speed,
                    (ushort)acc,
                    (ushort)waitTime
                };
            // speed, acc and waitTime go to three consecutive registers from 0x2C2; if that write
            // fails, 1211 is not written and the enable is refused.
            if (_deviceManager.WriteMultipleRegisters(device,RequestPriority.High,GetRegisterAddressWithOffset(axisNum, 0x2C2),registervalue) != CommStatus.Success) { err = "速度参数写入失败"; return false; }
            // The result is that of writing 0x11 to 1211 (6211 on axis 2), with err holding the
            // transport message.
            return _deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 1211), 0x11, out err) == CommStatus.Success;
        }
        /// <summary>
        /// 惯量辨识解除使能（切换 至 速度模式）
        /// </summary>
        public bool DisableInertia(DeviceContext device, int axisNum,out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            // DisableInertia, StartInertia and StopInertia all write only register 1211. They
            // write 0x44 here, the caller's value in StartInertia, and 0x11 in StopInertia, which
            // is the same word EnableInertia writes last.
            return _deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 1211), 0x44, out err) == CommStatus.Success;
        }
        /// <summary>
        /// 惯量辨识启动停止
        /// </summary>
        public bool StartInertia(DeviceContext device, int axisNum, int value,out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            // value is sent as given, with no range check.
            return _deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 1211), value, out err) == CommStatus.Success;
        }
        /// <summary>
        /// 惯量辨识停止
        /// </summary>
        public bool StopInertia(DeviceContext device, int axisNum, out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }
            return _deviceManager.WriteSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 1211), 0x11, out err) == CommStatus.Success;
        }
        /// <summary>
        /// 读惯量辨识
        /// </summary>
        public ushort[] ReadInertia(DeviceContext device, int axisNum)
        {
            // Returns the raw one-word array, or null on failure. No message is produced, so
            // callers check for null.
            return _deviceManager.ReadSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 4141), 1);
        }
        /// <summary>
        ///读启动后运转的速度
        /// </summary>
        public ushort[] ReadInertiaSpeed(DeviceContext device, int axisNum)
        {
            // 0x2C5 is the word right after the three that EnableInertia writes at 0x2C2..0x2C4.
            return _deviceManager.ReadSingleDeposit(device, RequestPriority.High, GetRegisterAddressWithOffset(axisNum, 0x2C5), 1);
        }

        /// <summary>
        /// 读取参数
        /// </summary>
        public Dictionary<string, double> ReadParameters(DeviceContext device, List<ParameterGroup> parameterGroups, IProgress<int> progress = null)
        {
            // Groups whose Items is null are skipped, and the rest are flattened. Their order does
            // not matter because ReadParametersCore sorts by address.
            var paramList = parameterGroups.Where(g => g.Items != null).SelectMany(g => g.Items).ToList();
            return ReadParametersCore(device, paramList, progress);
        }

        /// <summary>
        /// 读取选中参数（批量优化版本）
        /// </summary>
        public Dictionary<string, double> ReadSelectedParameters(DeviceContext device, List<ParameterDef> selectedParams, IProgress<int> progress = null)
        {
            // Uses the same batching as ReadParameters, applied to the caller's list as it is.
            return ReadParametersCore(device, selectedParams, progress);
        }

        /// <summary>
        /// 参数批量读取核心逻辑（合并连续地址）
        /// </summary>
        private Dictionary<string, double> ReadParametersCore(DeviceContext device, List<ParameterDef> paramList, IProgress<int> progress = null)
        {
            // Keys are each parameter's RegisterAddress string, so parameters sharing an address
            // share one entry. Parameters in a failed batch are left out rather than set to zero.
            var result = new Dictionary<string, double>();

            // 解析所有参数的地址并按地址排序
            var parsed = paramList
                .Select(p => new { Param = p, Addr = ParseAddr(p.RegisterAddress), Len = GetRegLen(p.DataType) })
                .OrderBy(x => x.Addr)
                .ToList();

            // An empty list returns an empty dictionary and makes no device request.
            if (parsed.Count == 0)
                return result;

            // 按连续性分组（最多读125个寄存器）
            var groups = new List<(int StartAddr, int Count, List<dynamic> Items)>();
            // Grouping walks the sorted list keeping the span groupStart..groupEnd. An item joins
            // when it starts at or before groupEnd+1 (adjacent or overlapping) and the widened
            // span stays within 125 registers.
            var currentGroup = new List<dynamic> { parsed[0] };
            int groupStart = parsed[0].Addr;
            int groupEnd = parsed[0].Addr + parsed[0].Len - 1;

            for (int i = 1; i < parsed.Count; i++)
            {
                var item = parsed[i];
                int itemEnd = item.Addr + item.Len - 1;
                // Math.Max keeps the end when an item lies wholly inside the span. Example: 100
                // (len 1), 101 (len 2), 103 (len 1) and 110 (len 1) give a group at 100 with count
                // 4 and one at 110 with count 1.
                int potentialGroupEnd = Math.Max(groupEnd, itemEnd);

                // 是否连续或能合并（最多125个寄存器）
                if (item.Addr <= groupEnd + 1 && (potentialGroupEnd - groupStart + 1) <= 125)
                {
                    currentGroup.Add(item);
                    groupEnd = potentialGroupEnd;
                }
                else
                {
                    // 结束当前组，开始新组
                    groups.Add((groupStart, groupEnd - groupStart + 1, currentGroup));
                    currentGroup = new List<dynamic> { item };
                    groupStart = item.Addr;
                    groupEnd = itemEnd;
                }
            }

            // 添加最后一组
            groups.Add((groupStart, groupEnd - groupStart + 1, currentGroup));

            // 计算总进度
            int totalSteps = groups.Count;
            int currentStep = 0;

            // 对每一组执行一次批量读取
            foreach (var (startAddr, totalCount, items) in groups)
            {
                // One read per group covers every register from startAddr to the group end.
                // Addresses are used as parsed, with no axis offset.
                var raw = _deviceManager.ReadSingleDeposit(device, RequestPriority.High, startAddr, totalCount);

                currentStep++;
                if (progress != null)
                {
                    // Progress advances per group even when its read fails; with 3 groups it
                    // reports 33, 66 and 100.
                    progress.Report(currentStep * 100 / totalSteps);
                }

                if (raw == null)
                    continue;

                // 解析各参数
                foreach (var item in items)
                {
                    int offset = item.Addr - startAddr;
                    // The bounds check skips a parameter when the device returned fewer words than
                    // were requested.
                    if (offset >= 0 && offset + item.Len <= raw.Length)
                    {
                        result[item.Param.RegisterAddress] = ToValue(raw, offset, item.Param.DataType);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 解析地址
        /// </summary>
        public int ParseAddr(string registerAddress)
        {
            try
            {
                // Example: "P15.008" trims to "15.008" and splits into 15 and 8, giving 15*100+8 =
                // 1508. A null string, a missing '.' or a non-number makes the method return -1,
                // which sorts first.
                var parts = registerAddress.TrimStart('P').Split('.');

                return int.Parse(parts[0]) * 100 + int.Parse(parts[1]);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 获取长度
        /// </summary>
        public static int GetRegLen(string dataType)
        {
            // Gives the word count per type: 2 for the 32-bit types, 4 for the 64-bit types, and 1
            // for any other type or null. Case is ignored, but spaces are not trimmed here.
            switch (dataType?.ToUpper())
            {
                case "UDINT":
                case "DINT":
                case "FLOAT":
                case "INT32":
                case "UINT32":
                case "DWORD":
                case "REAL":
                    return 2;
                case "INT64":
                case "LINT":
                    return 4;
                default:
                    return 1;
            }
        }
        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="raw"></param>
        /// <param name="offset"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static double ToValue(ushort[] raw, int offset, string dataType)
        {
            // Words are read low word first. INT 0xFFFF gives -1, while the default case gives
            // 65535. DINT [0x0001, 0x0002] gives 131073. [0xFFFF, 0xFFFF] gives -1 as DINT but
            // 4294967295 as UDINT.
            string type = dataType?.Trim().ToUpperInvariant();
            switch (type)
            {
                case "SINT":
                case "INT":
                case "INT16":
                case "SHORT":
                    return (short)raw[offset];
                case "DINT":
                case "INT32":
                    return (raw[offset + 1] << 16) | raw[offset];
                case "UDINT":
                case "UINT32":
                case "DWORD":
                    return ((uint)(raw[offset + 1] << 16) | raw[offset]);
                case "FLOAT":
                case "REAL":
                    byte[] floatBytes = new byte[]
                    {
                (byte)raw[offset],
                (byte)(raw[offset] >> 8),
                (byte)raw[offset + 1],
                (byte)(raw[offset + 1] >> 8)
                    };
                    // The bytes are laid out low word first and low byte first, and BitConverter
                    // reads them in the host's byte order, which matches this layout on
                    // little-endian machines.
                    return BitConverter.ToSingle(floatBytes, 0);
                case "INT64":
                case "LINT":
                    // INT64 spreads four words, lowest first, over eight bytes. The result is
                    // returned as a double, so magnitudes above 2^53 lose precision.
                    byte[] longBytes = new byte[8];
                    for (int i = 0; i < 4; i++)
                    {
                        longBytes[i * 2] = (byte)raw[offset + i];
                        longBytes[i * 2 + 1] = (byte)(raw[offset + i] >> 8);
                    }
                    return BitConverter.ToInt64(longBytes, 0);
                default:
                    return raw[offset];
            }
        }

        /// <summary>
        /// 写入单个参数值到寄存器
        /// </summary>
        /// <param name="values">寄存器值数组</param>
        /// <param name="offset">起始偏移</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="value">要写入的值</param>
        public static void WriteValue(ushort[] values, int offset, string dataType, double value)
        {
            // Works as the inverse of ToValue with the same word layout. values must have room for
            // GetRegLen(dataType) words at offset. Casts truncate, so INT 3.9 is stored as 3 and
            // -1 as 0xFFFF.
            string type = dataType?.Trim().ToUpperInvariant();
            switch (type)
            {
                case "SINT":
                case "INT":
                case "INT16":
                case "SHORT":
                    values[offset] = (ushort)(short)value;
                    break;
                case "DINT":
                case "INT32":
                    int intVal = (int)value;
                    values[offset] = (ushort)(intVal & 0xFFFF);
                    // Example: -2 gives a low word of 0xFFFE and a high word of 0xFFFF.
                    values[offset + 1] = (ushort)((intVal >> 16) & 0xFFFF);
                    break;
                case "UDINT":
                case "UINT32":
                case "DWORD":
                    uint uintVal = (uint)value;
                    values[offset] = (ushort)(uintVal & 0xFFFF);
                    values[offset + 1] = (ushort)((uintVal >> 16) & 0xFFFF);
                    break;
                case "FLOAT":
                case "REAL":
                    // The float bytes are split the same way ToValue joins them, so writing and
                    // then reading returns the same float.
                    byte[] floatBytes = BitConverter.GetBytes((float)value);
                    values[offset] = (ushort)(floatBytes[0] | (floatBytes[1] << 8));
                    values[offset + 1] = (ushort)(floatBytes[2] | (floatBytes[3] << 8));
                    break;
                case "INT64":
                case "LINT":
                    long longVal = (long)value;
                    for (int i = 0; i < 4; i++)
                    {
                        // Shifts of 0, 16, 32 and 48 bits fill the four words from lowest to
                        // highest.
                        values[offset + i] = (ushort)((longVal >> (i * 16)) & 0xFFFF);
                    }
                    break;
                default:
                    // Unknown or null types are written as a single unsigned word.
                    values[offset] = (ushort)value;
                    break;
            }
        }

        /// <summary>
        /// 写入单个参数到设备（修改后的参数可以写入伺服）
        /// </summary>
        public bool WriteParameter(DeviceContext device, ParameterValue parameter, IProgress<int> progress = null)
        {
            // A single parameter goes through the same batching, as a one-item list.
            return WriteParameterCore(device, new List<ParameterValue> { parameter }, progress);
        }

        /// <summary>
        /// 批量写入参数到设备（合并连续地址，最多N次网络请求）
        /// </summary>
        public bool WriteParameters(DeviceContext device, List<ParameterValue> parameters, IProgress<int> progress = null)
        {
            return WriteParameterCore(device, parameters, progress);
        }

        /// <summary>
        /// 参数批量写入核心逻辑（合并连续地址，最多N次网络请求）
        /// </summary>
        private bool WriteParameterCore(DeviceContext device, List<ParameterValue> parameters, IProgress<int> progress = null)
        {
            // 解析所有参数的地址并按地址排序
            var parsed = parameters
                .Select(p => new
                {
                    Param = p,
                    CurrentValue = p.CurrentValue,  // 预先获取值
                    RegisterAddress = ParseAddr(p.Def.RegisterAddress),
                    Len = GetRegLen(p.Def.DataType)
                })
                .OrderBy(x => x.RegisterAddress)
                .ToList();

            // An empty list returns false and makes no request.
            if (parsed.Count == 0)
                return false;

            // 按连续性分组（最多写123个寄存器）
            var groups = new List<(int StartAddr, int Count, List<dynamic> Items)>();
            // Grouping is the same as in ReadParametersCore but capped at 123 registers per
            // request.
            var currentGroup = new List<dynamic> { parsed[0] };
            int groupStart = parsed[0].RegisterAddress;
            int groupEnd = parsed[0].RegisterAddress + parsed[0].Len - 1;

            for (int i = 1; i < parsed.Count; i++)
            {
                var item = parsed[i];
                int itemEnd = item.RegisterAddress + item.Len - 1;
                int potentialGroupEnd = Math.Max(groupEnd, itemEnd);

                // 是否连续或能合并（最多123个寄存器）
                if (item.RegisterAddress <= groupEnd + 1 && (potentialGroupEnd - groupStart + 1) <= 123)
                {
                    currentGroup.Add(item);
                    groupEnd = potentialGroupEnd;
                }
                else
                {
                    // 结束当前组，开始新组
                    groups.Add((groupStart, groupEnd - groupStart + 1, currentGroup));
                    currentGroup = new List<dynamic> { item };
                    groupStart = item.RegisterAddress;
                    groupEnd = itemEnd;
                }
            }

            // 添加最后一组
            groups.Add((groupStart, groupEnd - groupStart + 1, currentGroup));

            int totalSteps = groups.Count;
            int currentStep = 0;
            bool allWritten = true;

            // 对每一组执行一次批量写入
            foreach (var (startAddr, totalCount, items) in groups)
            {
                // 构造完整的一组数据
                ushort[] allValues = new ushort[totalCount];

                // 填充每个参数的值
                foreach (var item in items)
                {
                    // Each value is packed at its offset inside the group buffer. Groups merge
                    // only adjacent or overlapping items, so every word is covered, and where
                    // items overlap the higher-addressed one is packed last.
                    WriteValue(allValues, item.RegisterAddress - startAddr, item.Param.Def.DataType, item.CurrentValue);
                }

                // 一次写入整组数据；失败的组不中断其余组，但结果返回 false
                if (_deviceManager.WriteMultipleRegisters(device, RequestPriority.High, startAddr, allValues) != CommStatus.Success)
                    allWritten = false;

                // Progress is reported per group whether or not its write succeeded.
                currentStep++;
                if (progress != null)
                {
                    progress.Report(currentStep * 100 / totalSteps);
                }
            }

            // true only if every group was written. A partial failure still leaves the other
            // groups written.
            return allWritten;
        }

        /// <summary>
        /// 恢复出厂设置
        /// </summary>
        public bool RestoreFactorySettings(DeviceContext device, int axisNum, out string err)
        {
            if (!device.IsConnected)
            {
                err = "设备未连接";
                return false;
            }

            // Only status 2 blocks the restore. A failed status read returns null and does not
            // stop it, and err01 is not used.
            ushort[] serstatus = ReadError(device, ServoStatusAddress, axisNum, out string err01);
            if (serstatus != null && serstatus[0] == 2)
            {
                err = "请先关闭伺服使能！";
                return false;
            }
            // ReSetAddress is offset per axis like the other registers. A failed write of 1
            // replaces the transport message with a fixed retry text.
            int address = GetRegisterAddressWithOffset(axisNum, ReSetAddress);
            if (_deviceManager.WriteSingleDeposit(device, RequestPriority.High, address, 1, out err) != CommStatus.Success) { err = "恢复出厂设置失败，请重试！"; return false; }
            err = "";
            return true;
        }

    }

}
