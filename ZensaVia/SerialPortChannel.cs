/*
 * Wraps one serial port so that several devices on the same COM line can share it.
 * SerialPortChannel opens the port with retries and exposes raw read, write and buffer discard,
 * plus a SyncRoot that callers lock around each exchange. SerialPortManager keeps one channel and
 * one request scheduler per port name, matching names regardless of case and surrounding spaces.
 * It refuses to reuse a port with different line settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using MotorMonitor.Model;

namespace ZensaVia
{
    #region 串口通道

    public sealed class SerialPortChannel : IDisposable
    {
        private readonly SerialPort _port;
        private readonly SerialConfig _settings;
        private readonly object _syncRoot;
        private bool _disposed;

        /// <summary>
        /// The settings object is kept by reference, so SetBaudRate updates it as well. If opening
        /// still fails after the retries, the port is disposed before the exception propagates.
        /// </summary>
        public SerialPortChannel(SerialConfig settings)
        {
            _settings = settings;
            _syncRoot = new object();
            _port = new SerialPort(settings.PortName, settings.BaudRate,
                settings.Parity, settings.DataBits, settings.StopBits);
            _port.ReadTimeout = settings.ReadTimeout;
            _port.WriteTimeout = settings.WriteTimeout;
            try
            {
                OpenWithRetry();
            }
            catch
            {
                try { _port.Dispose(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Only UnauthorizedAccessException is retried, which SerialPort.Open throws when the port
        /// is held elsewhere. It allows up to five attempts 150 ms apart, about 600 ms of waiting,
        /// before the fifth failure is rethrown. Any other exception escapes at once.
        /// </summary>
        private void OpenWithRetry()
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    _port.Open();
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt >= 5)
                    {
                        throw;
                    }
                    Thread.Sleep(150);
                }
                attempt++;
            }
        }

        /// <summary>
        /// The lock ModbusRtuClient holds around each request and its reply.
        /// </summary>
        public object SyncRoot { get { return _syncRoot; } }
        public string PortName { get { return _settings.PortName; } }
        public SerialConfig Settings { get { return _settings; } }

        /// <summary>
        /// Changes the live port's timeout, not the stored settings.
        /// </summary>
        public int ReadTimeout
        {
            get { return _port.ReadTimeout; }
            set { _port.ReadTimeout = value; }
        }

        /// <summary>
        /// Updates both the port and the shared settings object, so CalculateScopeTimeout and later
        /// HasSameLineSetting checks see the new rate. Bytes pending at the old rate are dropped.
        /// </summary>
        public void SetBaudRate(int baudRate)
        {
            _port.BaudRate = baudRate;
            _settings.BaudRate = baudRate;
            DiscardBuffers();
        }

        public int BytesToRead { get { return _port.BytesToRead; } }

        public void DiscardInBuffer()
        {
            _port.DiscardInBuffer();
        }

        public void DiscardBuffers()
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        public void Write(byte[] buffer)
        {
            _port.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// May return fewer bytes than count. SerialPort throws TimeoutException when nothing
        /// arrives within ReadTimeout.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return _port.Read(buffer, offset, count);
        }

        /// <summary>
        /// Clears the buffers, then closes and disposes the port on a separate thread and waits at
        /// most 2000 ms for it. A Close that does not return therefore holds the caller no longer
        /// than that. Errors during cleanup are ignored, and a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            SerialPort port = _port;
            try
            {
                if (port.IsOpen)
                {
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                }
            }
            catch
            {
            }
            Thread closeThread = new Thread(delegate ()
            {
                try
                {
                    if (port.IsOpen)
                    {
                        port.Close();
                    }
                }
                catch
                {
                }
                try
                {
                    port.Dispose();
                }
                catch
                {
                }
            });
            // A background thread, so a close that never finishes does not keep the process alive.
            closeThread.IsBackground = true;
            closeThread.Name = "SerialPortClose-" + port.PortName;
            closeThread.Start();
            closeThread.Join(2000);
        }
    }

    #endregion

    #region 串口管理器

    public sealed class SerialPortManager : IDisposable
    {
        private readonly Dictionary<string, SerialPortChannel> _channels;
        private readonly Dictionary<string, SerialRequestScheduler> _schedulers;
        private bool _disposed;

        public SerialPortManager()
        {
            _channels = new Dictionary<string, SerialPortChannel>(StringComparer.OrdinalIgnoreCase);
            _schedulers = new Dictionary<string, SerialRequestScheduler>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the open channel for this port or opens a new one. A caller with different line
        /// settings gets an exception, because devices wired to one COM port must share baud rate
        /// and data format. The port is opened in the constructor, so a failed open leaves nothing
        /// registered.
        /// </summary>
        public SerialPortChannel GetChannel(SerialConfig settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            // The key is trimmed and compared ignoring case, so " com3" and "COM3" share one
            // channel.
            string key = settings.PortName.Trim();
            if (_channels.ContainsKey(key))
            {
                SerialPortChannel existing = _channels[key];
                if (!existing.Settings.HasSameLineSetting(settings))
                    throw new InvalidOperationException("同一个COM端口不能使用不同串口参数。共用COM接线时，驱动器和IO模块必须使用相同波特率和数据格式。");
                return existing;
            }
            SerialPortChannel channel = new SerialPortChannel(settings);
            _channels.Add(key, channel);
            return channel;
        }

        public bool TryGetChannel(string portName, out SerialPortChannel channel)
        {
            if (string.IsNullOrEmpty(portName))
            {
                channel = null;
                return false;
            }
            return _channels.TryGetValue(portName.Trim(), out channel);
        }

        /// <summary>
        /// Disposes both the channel and the scheduler for the port. Either may be missing, and the
        /// scheduler is created again on the next Run.
        /// </summary>
        public void CloseChannel(string portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                return;
            }
            string key = portName.Trim();
            SerialPortChannel channel;
            if (_channels.TryGetValue(key, out channel))
            {
                _channels.Remove(key);
                channel.Dispose();
            }
            SerialRequestScheduler scheduler;
            if (_schedulers.TryGetValue(key, out scheduler))
            {
                _schedulers.Remove(key);
                scheduler.Dispose();
            }
        }

        /// <summary>
        /// Routes the operation to the port's scheduler, creating the scheduler on first use even
        /// if no channel has been opened. The call blocks until the operation has run.
        /// </summary>
        public ModbusResponse Run(string portName, RequestPriority priority, Func<ModbusResponse> operation)
        {
            return GetScheduler(portName).Run(priority, operation);
        }

        public T Run<T>(string portName, RequestPriority priority, Func<T> operation) where T : class
        {
            return GetScheduler(portName).Run(priority, operation);
        }

        private SerialRequestScheduler GetScheduler(string portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                throw new ArgumentNullException("portName");
            }
            string key = portName.Trim();
            SerialRequestScheduler scheduler;
            if (!_schedulers.TryGetValue(key, out scheduler))
            {
                scheduler = new SerialRequestScheduler(key);
                _schedulers.Add(key, scheduler);
            }
            return scheduler;
        }

        /// <summary>
        /// Schedulers are stopped before channels are closed, so their worker threads stop taking
        /// new work before the ports are disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (SerialRequestScheduler scheduler in _schedulers.Values)
            {
                scheduler.Dispose();
            }
            _schedulers.Clear();
            foreach (SerialPortChannel channel in _channels.Values)
            {
                channel.Dispose();
            }
            _channels.Clear();
        }
    }

    #endregion
}
