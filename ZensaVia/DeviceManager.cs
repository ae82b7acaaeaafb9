/*
 * Manages Modbus RTU drive connections over serial ports, with each drive keyed by port name and
 * station number. Connect either reuses a channel already open on the port, provided its line
 * settings match, or opens one and tries baud rates in turn. Each attempt reads the probe register
 * and resolves the drive model before the device is registered. ScanDevices finds a baud rate that
 * the start station answers on, remembers it for later Connect calls, then probes each station and
 * reports through callbacks. Channels belong to the SerialPortManager, and all reads and writes go
 * through its Run with a request priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MotorMonitor.Model;

namespace ZensaVia
{
    /// <summary>
    /// Holds three key-aligned maps: live clients, connected contexts and disconnected contexts. A
    /// key is in _devices or in _disconnected, and a client exists only for a connected key.
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Holding register read by every connect and scan probe; its first word is treated as the
        /// drive model code.
        /// </summary>
        private const ushort ProbeRegister = 1;
        /// <summary>
        /// Short probe timeout, so each silent baud rate or station costs only this long instead of
        /// the configured read timeout.
        /// </summary>
        private const int ConnectProbeTimeoutMs = 150;
        private const int ScanProbeTimeoutMs = 150;

        private readonly SerialPortManager _serialPortManager = new SerialPortManager();
        /// <summary>
        /// Keys come from MakeKey, e.g. "COM3#1", and compare case-insensitively, so "com3#1" is
        /// the same key. Each client is bound to one channel instance, so reopening a channel means
        /// replacing its clients.
        /// </summary>
        private readonly Dictionary<string, ModbusRtuClient> _clients = new Dictionary<string, ModbusRtuClient>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DeviceContext> _devices = new Dictionary<string, DeviceContext>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps disconnected contexts so a later Connect to the same port and station reuses the
        /// same object and its last baud rate.
        /// </summary>
        private readonly Dictionary<string, DeviceContext> _disconnected = new Dictionary<string, DeviceContext>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only by ScanDevices with the baud rate that answered on a port; Connect tries it
        /// first.
        /// </summary>
        private readonly Dictionary<string, int> _detectedBauds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 设备断开连接时触发（用于通知界面更新）
        /// </summary>
        public event Action<DeviceContext> DeviceDisconnected;

        /// <summary>
        /// 离线模拟设备
        /// </summary>
        public DeviceContext OfflineDevice { get; private set; } = null;

        public IReadOnlyList<DeviceContext> ConnectedDevices
        {
            // Returns a fresh list on each call, so callers cannot change the internal map.
            get { return _devices.Values.ToList(); }
        }

        /// <summary>
        /// (已连接 + 已断开) 的设备
        /// </summary>
        public IReadOnlyList<DeviceContext> AllDevices
        {
            get
            {
                // Order is connected devices, then disconnected ones, with the offline simulated
                // device last.
                var list = _devices.Values.Concat(_disconnected.Values).ToList();
                if (OfflineDevice != null) list.Add(OfflineDevice);
                return list;
            }
        }

        public DeviceContext Connect(SerialConfig serialConfig, int station, out string error)
        {
            // 连接设备
            error = null;
            string key = MakeKey(serialConfig.PortName, station);
            // Reusing the disconnected context keeps existing references valid. Its old BaudRate
            // is read before it is overwritten on the next lines.
            DeviceContext device = _disconnected.TryGetValue(key, out DeviceContext found) ? found : new DeviceContext();
            int lastBaud = device.BaudRate;
            device.PortName = serialConfig.PortName;
            device.StationNo = station;
            device.BaudRate = serialConfig.BaudRate;
            // Stays false until TryConnectOnChannel succeeds; the finally block below uses this
            // flag to decide whether to close the channel it opened.
            device.IsConnected = false;

            try
            {
                // 复用该 COM 口原有联机
                if (_serialPortManager.TryGetChannel(serialConfig.PortName, out SerialPortChannel existing))
                {
                    // A port carries a single line setting, so a mismatch is refused without
                    // touching the channel or the devices already using it.
                    if (!existing.Settings.HasSameLineSetting(serialConfig))
                    {
                        error = "该COM口已在使用中且串口参数不同，请先断开该口上的设备，或改用与其相同的波特率/数据格式。";
                        return device;
                    }
                    // The shared channel's baud rate is not changed or retried here, because other
                    // connected stations depend on it.
                    var existingResult = TryConnectOnChannel(serialConfig, existing, station, device, key, false, out error, out _);
                    return existingResult ?? device;
                }

                // 优先用扫描自动识别的波特率，否则沿用上次成功连接的波特率，再不行用面板上的波特率
                int preferred = serialConfig.BaudRate;
                // Precedence example: scan found 19200, last connect used 9600, panel says 115200,
                // so 19200 is tried first.
                if (_detectedBauds.TryGetValue(serialConfig.PortName, out int detectedBaud))
                {
                    preferred = detectedBaud;
                }
                else if (lastBaud > 0)
                {
                    preferred = lastBaud;
                }

                SerialPortChannel channel = null;
                try
                {
                    // The preferred rate comes first, then the remaining known rates in table
                    // order.
                    foreach (int baud in BuildBaudCandidates(preferred))
                    {
                        SerialConfig cfg = CloneWithBaud(serialConfig, baud);
                        // The channel is opened once through the manager. On later candidates only
                        // its baud rate is changed, so the port is not reopened per attempt.
                        if (channel == null)
                        {
                            channel = _serialPortManager.GetChannel(cfg);
                        }
                        else if (channel.Settings.BaudRate != baud)
                        {
                            channel.SetBaudRate(baud);
                        }

                        var result = TryConnectOnChannel(cfg, channel, station, device, key, false, out error, out bool baudConfirmed);
                        if (result != null)
                        {
                            // Stores the baud rate that worked; after a Disconnect it becomes
                            // lastBaud for the next Connect when no scanned rate exists.
                            device.BaudRate = baud;
                            return result;
                        }
                        // The station replied at this baud rate but its model could not be
                        // obtained, so other baud rates are not tried.
                        if (baudConfirmed)
                        {
                            // 该波特率下端口本身有问题（如只读失败、型号读不出来），换波特率无益
                            return device;
                        }
                        // baudConfirmed == false：该波特率无应答，尝试下一个波特率
                    }
                    return device;
                }
                finally
                {
                    // Runs only on the path that opened its own channel. If no candidate
                    // connected, the port is closed so it is not left open and unused.
                    if (channel != null && !device.IsConnected)
                    {
                        _serialPortManager.CloseChannel(serialConfig.PortName);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception text becomes the error, and the unconnected context is still
                // returned instead of null.
                error = e.Message;
                return device;
            }
        }

        /// <summary>
        /// Returns the registered device on success, or null with error set. baudConfirmed becomes
        /// true once the station has replied at all, even if model resolution then fails.
        /// </summary>
        private DeviceContext TryConnectOnChannel(SerialConfig config, SerialPortChannel channel, int station, DeviceContext device, string key, bool closeOnFailure, out string error, out bool baudConfirmed)
        {
            // 在同一条链路上做一站的连接流程（复用联机时多次调用，多波特率试探时换波特率重试）
            error = null;
            baudConfirmed = false;
            // Restored in finally on both success and failure, so the probe timeout and the
            // configured timeout apply only inside this call.
            int savedReadTimeout = channel.ReadTimeout;
            try
            {
                // 连接探测用较短超时，避免无应答时长时间阻塞界面
                channel.ReadTimeout = ConnectProbeTimeoutMs;
                var client = new ModbusRtuClient(channel, (byte)station);
                ModbusResponse probe = client.ReadHoldingRegisters(ProbeRegister, 1);

                // A Modbus exception reply still proves a station is listening at this baud rate,
                // so only other statuses count as no answer.
                if (probe.Status != CommStatus.Success
                    && probe.Status != CommStatus.ModbusException
                    && closeOnFailure)
                {
                    // With closeOnFailure set, the port is closed and reopened through the
                    // manager, then probed once more.
                    _serialPortManager.CloseChannel(config.PortName);
                    channel = _serialPortManager.GetChannel(config);
                    channel.ReadTimeout = ConnectProbeTimeoutMs;
                    client = new ModbusRtuClient(channel, (byte)station);
                    probe = client.ReadHoldingRegisters(ProbeRegister, 1);
                }

                if (probe.Status != CommStatus.Success && probe.Status != CommStatus.ModbusException)
                {
                    error = probe.ErrorMessage;
                    return null;
                }
                baudConfirmed = true;

                // A reply with no data words, such as an exception reply that carries none, gives
                // no model code. Because baudConfirmed is already true, Connect stops trying baud
                // rates.
                if (probe.Data == null || probe.Data.Length == 0)
                {
                    error = "未知驱动器型号";
                    return null;
                }
                ushort code = probe.Data[0];
                // 连接成功后切回用户配置的读超时，供后续型号解析与建立链路后的读写使用
                channel.ReadTimeout = config.ReadTimeout;
                DriveModelInfo model = DriveModelTable.Resolve(code, (sa, c) =>
                {
                    ModbusResponse r = client.ReadHoldingRegisters(sa, c);
                    // Any failed read is passed to Resolve as null rather than as a partial
                    // response.
                    return r.Status == CommStatus.Success ? r.Data : null;
                }, out string modelError);
                if (model == null)
                {
                    error = modelError;
                    return null;
                }

                // The client and device are registered only after the model resolves. A real
                // connection also clears the simulated offline device.
                _clients[key] = client;
                device.Model = code;
                device.ModelName = model.Name;
                device.AxisNumber = model.AxisNumber;
                device.IsConnected = true;
                device.ManualDisconnect = false;
                _devices[key] = device;
                _disconnected.Remove(key);
                OfflineDevice = null;
                return device;
            }
            finally
            {
                channel.ReadTimeout = savedReadTimeout;
            }
        }

        /// <summary>
        /// Modbus RTU 端进行检测的波特率
        /// </summary>
        private static readonly int[] KnownBaudRates = new[] { 4800, 9600, 19200, 38400, 57600, 115200, 128000, 256000, 500000, 1000000, 921600 };

        /// <summary>
        /// Example: preferred 19200 gives 19200, 4800, 9600, 38400 and so on. An unlisted 14400
        /// gives 14400 followed by all eleven known rates.
        /// </summary>
        private static List<int> BuildBaudCandidates(int preferred)
        {
            var list = new List<int> { preferred };
            foreach (int baud in KnownBaudRates)
            {
                if (!list.Contains(baud)) list.Add(baud);
            }
            return list;
        }

        /// <summary>
        /// Builds a fresh config per candidate, so changing the baud rate never alters the caller's
        /// SerialConfig.
        /// </summary>
        private static SerialConfig CloneWithBaud(SerialConfig src, int baud)
        {
            return new SerialConfig
            {
                PortName = src.PortName,
                BaudRate = baud,
                DataBits = src.DataBits,
                Parity = src.Parity,
                StopBits = src.StopBits,
                ReadTimeout = src.ReadTimeout,
                WriteTimeout = src.WriteTimeout
            };
        }

        /// <summary>
        /// 将设备设置为离线状态来运行。
        /// 这一部分代码方便进行模拟操作
        /// </summary>
        public DeviceContext AddOfflineDevice(ushort modelCode, string modelName, int stationNo = 1)
        {
            // The offline device is kept only in OfflineDevice, not in the maps. It has no client,
            // so Execute on it returns PortError. A later call replaces it and a successful
            // Connect clears it.
            var device = new DeviceContext
            {
                PortName = "OFFLINE",
                StationNo = stationNo,
                BaudRate = 115200,
                Model = modelCode,
                ModelName = modelName,
                AxisNumber = DriveModelTable.GetAxisNumber(modelCode),
                IsConnected = false
            };

            OfflineDevice = device;

            return device;
        }

        /// <summary>
        /// onFound receives station, model code or null, baud rate and model name. onProgress
        /// receives each probed station, and onAction receives status text.
        /// </summary>
        public void ScanDevices(SerialConfig serialConfig, int startStation, int endStation,
                              Action<int, ushort?, int, string> onFound, Action<int> onProgress,
                              Action<string> onAction, CancellationToken token)
        {
            
            // 扫描设备
            if (_serialPortManager.TryGetChannel(serialConfig.PortName, out SerialPortChannel existing))
            {
                // Unlike Connect, a line-setting mismatch here throws instead of returning an
                // error.
                if (!existing.Settings.HasSameLineSetting(serialConfig))
                {
                    throw new InvalidOperationException("该COM口已在使用中且串口参数不同，无法用当前参数扫描。请先断开该口上的设备，或改用与其相同的波特率/数据格式。");
                }
                onAction?.Invoke($"{serialConfig.PortName}：端口已被设备占用，沿用它正在逐站探测…");
                // temporary is false, so ScanStations only restores the shared channel's read
                // timeout and does not dispose it.
                ScanStations(serialConfig, existing, false, startStation, endStation, onFound, onProgress, onAction, token);
                onAction?.Invoke($"{serialConfig.PortName}：本口扫描完成");
                return;
            }

            List<int> bauds = BuildBaudCandidates(serialConfig.BaudRate);
            for (int i = 0; i < bauds.Count; i++)
            {
                if (token.IsCancellationRequested) return;
                int baud = bauds[i];
                onAction?.Invoke($"{serialConfig.PortName}：试探波特率 {baud}（候选 {i + 1}/{bauds.Count}），等待应答…");

                SerialConfig cfg = CloneWithBaud(serialConfig, baud);
                // Opened directly rather than through the manager, so it is not registered for the
                // port. ScanStations disposes it because temporary is true.
                var channel = new SerialPortChannel(cfg);
                channel.ReadTimeout = ScanProbeTimeoutMs;
                try
                {
                    // A baud rate is judged by the start station alone; other stations are probed
                    // only after a rate is accepted.
                    var probeClient = new ModbusRtuClient(channel, (byte)startStation);
                    ModbusResponse r = probeClient.ReadHoldingRegisters(ProbeRegister, 1);
                    if (r.Status != CommStatus.Success && r.Status != CommStatus.ModbusException)
                    {
                        // 此波特率下无应答
                        channel.Dispose();
                        onAction?.Invoke($"{serialConfig.PortName}：波特率 {baud} 无应答");
                        continue;
                    }

                    // Remembered so a later Connect on this port tries this baud rate first.
                    _detectedBauds[serialConfig.PortName] = baud;
                    onAction?.Invoke($"{serialConfig.PortName}：波特率 {baud} 有应答，开始逐站扫描…");
                    ScanStations(cfg, channel, true, startStation, endStation, onFound, onProgress, onAction, token);
                    onAction?.Invoke($"{serialConfig.PortName}：本口扫描完成");
                }
                catch
                {
                    // Any exception disposes this temporary channel and is rethrown to the caller.
                    channel.Dispose();
                    throw;
                }
                // The scan ends after the first baud rate that answered; the remaining candidates
                // are not tried.
                return;
            }
            // Reached only when every candidate failed the probe, because cancellation returns
            // earlier without this message.
            onAction?.Invoke($"{serialConfig.PortName}：所有波特率都无应答，跳过本口");
        }

        private void ScanStations(SerialConfig serialConfig, SerialPortChannel channel,
                                bool temporary, int startStation, int endStation,
                                Action<int, ushort?, int, string> onFound, Action<int> onProgress,
                                Action<string> onAction, CancellationToken token)
        {
            int savedReadTimeout = channel.ReadTimeout;
            try
            {
                channel.ReadTimeout = ScanProbeTimeoutMs;
                // Allows at most one reopen per scan, so a port that keeps failing does not loop
                // forever.
                bool reopened = false;
                for (int station = startStation; station <= endStation; station++)
                {
                    if (token.IsCancellationRequested) break;
                    var probe = new ModbusRtuClient(channel, (byte)station);
                    ModbusResponse r = probe.ReadHoldingRegisters(ProbeRegister, 1);

                    // 共用端口（即 temporary == false）若报"端口错误"，关闭后重新打开一次，
                    // 并让该口上已连接的驱动器改用新端口；重开后仍报错，则转入扫描流程；
                    if (!temporary && !reopened && r.Status == CommStatus.PortError)
                    {
                        // The settings are captured before closing, so the port is reopened with
                        // the same line settings.
                        SerialConfig shared = channel.Settings;
                        _serialPortManager.CloseChannel(serialConfig.PortName);
                        channel = _serialPortManager.GetChannel(shared);
                        foreach (var device in _devices.Values.Where(d => string.Equals(d.PortName, serialConfig.PortName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Clients of connected devices on this port still point at the closed
                            // channel, so each one is rebuilt on the new channel.
                            _clients[MakeKey(device.PortName, device.StationNo)] = new ModbusRtuClient(channel, (byte)device.StationNo);
                        }
                        reopened = true;
                        channel.ReadTimeout = ScanProbeTimeoutMs;
                        // The loop increment cancels this decrement. Example: a port error at
                        // station 5 reopens the port and probes station 5 again.
                        station--; // 重新探一次当前站，端口重新打开后再试
                        continue;
                    }

                    // Reported after the reopen check, so a retried station is reported only once.
                    onProgress?.Invoke(station);

                    // 将状态输出到面板上
                    string stateText;
                    switch (r.Status)
                    {
                        case CommStatus.Success: stateText = "有应答（读到设备数据）"; break;
                        case CommStatus.ModbusException: stateText = "设备在线（返回异常码）"; break;
                        case CommStatus.Timeout: stateText = "无应答"; break;
                        case CommStatus.CrcError: stateText = "应答校验失败"; break;
                        case CommStatus.PortError: stateText = "端口错误"; break;
                        default: stateText = "通信异常"; break;
                    }
                    onAction?.Invoke($"{serialConfig.PortName}：站号 {station}/{endStation} {stateText}…");

                    if (r.Status == CommStatus.Success || r.Status == CommStatus.ModbusException)
                    {
                        ushort? code = null;
                        string name = null;
                        // A ModbusException reply is still reported as found, with null code and
                        // name.
                        if (r.Status == CommStatus.Success && r.Data != null && r.Data.Length > 0)
                        {
                            code = r.Data[0];
                            // 解析型号时切回配置的读超时，解析完再恢复扫描用的短超时。
                            channel.ReadTimeout = serialConfig.ReadTimeout;
                            try
                            {
                                // The name is null when Resolve returns null; the model error text
                                // is dropped.
                                name = DriveModelTable.Resolve(code.Value, (sa, c) =>
                                {
                                    ModbusResponse x = probe.ReadHoldingRegisters(sa, c);
                                    return x.Status == CommStatus.Success ? x.Data : null;
                                }, out string modelError)?.Name;
                            }
                            finally { channel.ReadTimeout = ScanProbeTimeoutMs; }
                        }
                        // On the shared-port path this is the caller's baud rate, which already
                        // matched the open channel's settings.
                        onFound?.Invoke(station, code, serialConfig.BaudRate, name);
                    }
                }
            }
            catch (Exception e)
            {
                // Wraps any exception, including one thrown by a callback, keeping only its
                // message.
                throw new InvalidOperationException($"扫描过程中发生错误：{e.Message}");
            }
            finally
            {
                // 扫描用的临时端口用完就清理，共用端口只恢复读超时
                if (temporary)
                {
                    channel.Dispose();
                }
                else
                {
                    channel.ReadTimeout = savedReadTimeout;
                }
            }
        }

        /// <summary>
        /// Reads one register at low priority and returns only the status.
        /// </summary>
        public CommStatus ReadStatus(DeviceContext device,int address)
        {
            return Execute(device, RequestPriority.Low, client => client.ReadHoldingRegisters((ushort)address, 1)).Status;
        }


        /// <summary>
        /// Returns null when the device has no registered client, as with disconnected or offline
        /// devices.
        /// </summary>
        private ModbusRtuClient GetClient(DeviceContext device)
        {
            string key = MakeKey(device.PortName, device.StationNo);
            _clients.TryGetValue(key, out var client);
            return client;
        }

        private ModbusResponse Execute(DeviceContext device, RequestPriority priority, Func<ModbusRtuClient, ModbusResponse> operation)
        {
            var client = GetClient(device);
            if (client == null)
            {
                // Turns a missing client into a PortError response, so callers handle it like a
                // port failure without a null check.
                return new ModbusResponse { Status = CommStatus.PortError, ErrorMessage = "设备未连接。" };
            }

            return _serialPortManager.Run(device.PortName, priority, () => operation(client));
        }

        /// <summary>
        /// Moves the device into the disconnected map, closes the port if no other connected device
        /// uses it, then raises DeviceDisconnected.
        /// </summary>
        public void Disconnect(DeviceContext device)
        {
            string key = MakeKey(device.PortName, device.StationNo);
            _clients.Remove(key);
            _devices.Remove(key);
            device.IsConnected = false;
            _disconnected[key] = device;

            bool otherDevicesOnPort = false;
            lock (this)
            {
                foreach (var existing in _devices.Values)
                {
                    if (string.Equals(existing.PortName, device.PortName, StringComparison.OrdinalIgnoreCase))
                    {
                        otherDevicesOnPort = true;
                        break;
                    }
                }
            }

            if (!otherDevicesOnPort)
            {
                // Other stations on the same port keep the channel open; only the last connected
                // device closes it.
                _serialPortManager.CloseChannel(device.PortName);
            }

            DeviceDisconnected?.Invoke(device);
        }

        /// <summary>
        /// Forgets the device completely, including its disconnected entry, so a later Connect
        /// starts from a new context.
        /// </summary>
        public void RemoveDevice(DeviceContext device)
        {
            if (device == null) return;

            string key = MakeKey(device.PortName, device.StationNo);
            _clients.Remove(key);
            _devices.Remove(key);
            _disconnected.Remove(key);
            device.IsConnected = false;

            if (OfflineDevice == device) OfflineDevice = null;

            // The offline device has no real port, so no close is attempted for it.
            if (!string.Equals(device.PortName, "OFFLINE", StringComparison.OrdinalIgnoreCase) && !IsPortStillInUse(device.PortName))
            {
                _serialPortManager.CloseChannel(device.PortName);
            }

            DeviceDisconnected?.Invoke(device);
        }

        /// <summary>
        /// Checks only connected devices; disconnected entries do not keep a port open.
        /// </summary>
        private bool IsPortStillInUse(string portName)
        {
            lock (this)
            {
                foreach (var existing in _devices.Values)
                {
                    if (string.Equals(existing.PortName, portName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Drops only the remembered contexts; connected devices and scanned baud rates are kept.
        /// </summary>
        public void ClearDisconnectedDevices()
        {
            _disconnected.Clear();
        }

        /// <summary>
        /// Raises DeviceDisconnected for each connected device, then clears all three maps.
        /// Channels stay with the serial port manager, which Dispose disposes afterwards.
        /// </summary>
        public void DisconnectAll()
        {
            // Iterates over a copy of the keys rather than the live map.
            foreach (string key in _devices.Keys.ToList())
            {
                if (_devices.TryGetValue(key, out DeviceContext device))
                {
                    device.IsConnected = false;
                    DeviceDisconnected?.Invoke(device);
                }
            }
            _clients.Clear();
            _devices.Clear();
            _disconnected.Clear();
        }

        public void Dispose()
        {
            DisconnectAll();
            _serialPortManager.Dispose();
        }

        /// <summary>
        /// Example: " COM3 " and station 2 give "COM3#2"; the port name is trimmed but its case is
        /// kept.
        /// </summary>
        private static string MakeKey(string portName, int station)
        {
            return portName.Trim() + "#" + station;
        }

        // 专给驱动器系统界面使用的函数

        public CommStatus WriteSingleDeposit(DeviceContext device, RequestPriority priority, int address, int value, out string err)
        {
            // Values are cast to ushort under the default unchecked context, so -1 becomes 65535.
            ModbusResponse r = Execute(device, priority, client => client.WriteSingleRegister((ushort)address, (ushort)value));
            if (r.IsSuccess) { err = null; return CommStatus.Success; }
            err = r.ErrorMessage;
            return r.Status;
        }

        /// <summary>
        /// Returns Success or the failure status; the error message is not passed back.
        /// </summary>
        public CommStatus WriteMultipleRegisters(DeviceContext device, RequestPriority priority, int address, ushort[] value)
        {
            ModbusResponse r = Execute(device, priority, client => client.WriteMultipleRegisters((ushort)address, value));

            return r.IsSuccess ? CommStatus.Success : r.Status;
        }

        public ushort[] ReadSingleDeposit(DeviceContext device, RequestPriority priority, int address, int count)
        {
            // Returns null on any failure, so callers cannot tell a missing client from a comms
            // error.
            ModbusResponse r = Execute(device, priority, client => client.ReadHoldingRegisters((ushort)address, (ushort)count));
            return r.IsSuccess ? r.Data : null;
        }

        /// <summary>
        /// Does not use Execute: with no client it returns null rather than a PortError response.
        /// </summary>
        public byte[] ReadScopeData(DeviceContext device, RequestPriority priority, int segmentIndex)
        {
            var client = GetClient(device);
            if (client == null) return null;
            return _serialPortManager.Run(device.PortName, priority, () => client.ReadScopeData(segmentIndex));
        }
    }
}
