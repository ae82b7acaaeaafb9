/*
 * Talks Modbus RTU to one station over a shared serial channel. Each call builds a frame of
 * station, function, big-endian payload and CRC, sends it while holding the channel's SyncRoot,
 * and reads the reply in pieces so its length can be learned from the header. It then checks
 * station, function and CRC. The register, coil and write methods run inside Guard, which turns
 * timeouts, exception replies, CRC and protocol faults and port errors into a ModbusResponse
 * status, while argument errors still throw. ReadScopeData sends function 0x7F, expects a fixed
 * 137-byte reply checked by a byte sum, and returns null on any failure.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MotorMonitor.Model;



namespace ZensaVia
{
    #region ModbusRtu 类
    public sealed class ModbusRtuClient
    {
        private readonly SerialPortChannel _channel;
        private readonly byte _station;
        /// <summary>
        /// Scope frame sizes: an 8-byte request, and a reply of 7 header bytes, 128 data bytes and
        /// a 2-byte sum (7 + 128 + 2 = 137).
        /// </summary>
        private const int ScopeRequestLength = 8;
        private const int ScopeResponseLength = 137;
        private const int ScopeDataOffset = 7;
        private const int ScopeDataLength = 128;
        /// <summary>
        /// Per-byte bit count used by CalculateScopeTimeout to turn frame bytes into time on the
        /// wire.
        /// </summary>
        private const int SerialBitsPerByte = 10;
        /// <summary>
        /// Floor for the scope read timeout, whatever the baud rate.
        /// </summary>
        private const int ScopeMinReadTimeoutMs = 1000;

        /// <summary>
        /// The station byte is kept as given; the first byte of every reply must equal it.
        /// </summary>
        public ModbusRtuClient(SerialPortChannel channel, byte station)
        {
            if (channel == null)
            {
                throw new ArgumentNullException("channel");
            }
            _channel = channel;
            _station = station;
        }

        /// <summary>
        /// On success Data holds count registers in address order. Failures come back as a status,
        /// except an out-of-range count, which Guard rethrows.
        /// </summary>
        public ModbusResponse ReadHoldingRegisters(ushort startAddress, ushort count)
        {
            return Guard(delegate
            {
                return ReadRegistersCore((byte)FunctionCode.ReadHoldingRegisters, startAddress, count);
            });
        }

        public ModbusResponse ReadInputRegisters(ushort startAddress, ushort count)
        {
            return Guard(delegate
            {
                return ReadRegistersCore((byte)FunctionCode.ReadInputRegisters, startAddress, count);
            });
        }

        /// <summary>
        /// On success Bits holds count flags, starting from the lowest bit of the first data byte.
        /// </summary>
        public ModbusResponse ReadCoils(ushort startAddress, ushort count)
        {
            return Guard(delegate
            {
                return ReadBitsCore((byte)FunctionCode.ReadCoils, startAddress, count);
            });
        }

        public ModbusResponse ReadDiscreteInputs(ushort startAddress, ushort count)
        {
            return Guard(delegate
            {
                return ReadBitsCore((byte)FunctionCode.ReadDiscreteInputs, startAddress, count);
            });
        }

        /// <summary>
        /// The reply to a single-register write is the 8-byte request echoed back, so the two are
        /// compared byte for byte.
        /// </summary>
        public ModbusResponse WriteSingleRegister(ushort address, ushort value)
        {
            return Guard(delegate
            {
                byte[] payload = new byte[4];
                WriteUInt16(payload, 0, address);
                WriteUInt16(payload, 2, value);
                byte[] request = BuildFrame((byte)FunctionCode.WriteSingleRegister, payload);
                byte[] response = ExecuteFixedLength(request, 8);
                ValidateWriteEcho(request, response);
                return Success();
            });
        }

        /// <summary>
        /// The count check runs before Guard, so it throws straight to the caller. At 123 registers
        /// the payload is 5 + 246 bytes and the whole frame is 255 bytes.
        /// </summary>
        public ModbusResponse WriteMultipleRegisters(ushort startAddress, ushort[] values)
        {
            if (values == null)
                throw new ArgumentNullException("values");

            if (values.Length == 0 || values.Length > 0x7B)
                throw new ArgumentOutOfRangeException("values",
                    "Modbus连续写寄存器数量必须在1到123之间。");

            return Guard(delegate
            {
                // The payload holds start address, register count, byte count, then each value
                // big-endian. For example, two values give 5 + 4 = 9 bytes.
                byte[] payload = new byte[5 + values.Length * 2];

                WriteUInt16(payload, 0, startAddress);
                WriteUInt16(payload, 2, (ushort)values.Length);
                // The byte count fits in one byte because at most 123 values give 246.
                payload[4] = (byte)(values.Length * 2);

                for (int i = 0; i < values.Length; i++)
                {
                    WriteUInt16(payload, 5 + i * 2,
                        values[i]);
                }

                byte[] request =
                    BuildFrame((byte)FunctionCode.WriteMultipleRegisters, payload);

                // The reply is always 8 bytes: station, function, address, count and CRC, not an
                // echo of the whole request.
                byte[] response =
                    ExecuteFixedLength(request, 8);

                ValidateWriteMultipleRegistersResponse(
                    response,
                    startAddress,
                    (ushort)values.Length);

                return Success();
            });
        }

        public ModbusResponse WriteSingleCoil(ushort address, bool value)
        {
            return Guard(delegate
            {
                byte[] payload = new byte[4];
                WriteUInt16(payload, 0, address);
                // On is sent as 0xFF00 and off as 0x0000, the two values this function accepts.
                WriteUInt16(payload, 2, value ? (ushort)0xFF00 : (ushort)0);
                byte[] request = BuildFrame((byte)FunctionCode.WriteSingleCoil, payload);
                byte[] response = ExecuteFixedLength(request, 8);
                ValidateWriteEcho(request, response);
                return Success();
            });
        }

        /// <summary>
        /// Returns the 128 data bytes of one segment, or null on timeout, bad reply, checksum
        /// failure or any other error. Only the low 8 bits of segmentIndex are sent, so segment 256
        /// asks for segment 0.
        /// </summary>
        public byte[] ReadScopeData(int segmentIndex)
        {
            try
            {
                // The first word carries the segment index in its low byte; the second word
                // carries the requested data length of 128.
                byte[] payload = new byte[4];
                payload[0] = 0;
                payload[1] = (byte)(segmentIndex & 0xFF);
                payload[2] = 0;
                payload[3] = ScopeDataLength;
                // Function 0x7F is not in FunctionCode; its reply is read as one fixed-length
                // frame.
                byte[] request = BuildFrame(0x7F, payload);
                int timeout = CalculateScopeTimeout();
                byte[] response = ExecuteScopeRead(request, timeout);
                // The scope reply ends in a 16-bit byte sum rather than a CRC, so ValidateCrc is
                // never applied to it.
                ValidateScopeChecksum(response);
                byte[] data = new byte[ScopeDataLength];
                Buffer.BlockCopy(response, ScopeDataOffset, data, 0, ScopeDataLength);
                return data;
            }
            catch (TimeoutException)
            {
                // Every failure kind returns the same null, so callers cannot tell them apart.
                return null;
            }
            catch (ModbusProtocolException)
            {
                return null;
            }
            catch (ModbusExceptionResponse)
            {
                return null;
            }
            catch (ModbusCrcException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps each failure type to a status. CRC mismatches and protocol faults, such as a wrong
        /// station, function or byte count, both become CrcError.
        /// </summary>
        private ModbusResponse Guard(Func<ModbusResponse> action)
        {
            try
            {
                return action();
            }
            catch (TimeoutException ex)
            {
                return Fail(CommStatus.Timeout, ex.Message);
            }
            catch (ModbusExceptionResponse ex)
            {
                // The code from the reply is kept in ExceptionCode and shown in hex; code 2, for
                // example, reads "0x02".
                ModbusResponse result = Fail(CommStatus.ModbusException, "Modbus异常响应: 0x" + ex.Code.ToString("X2") + "。");
                result.ExceptionCode = ex.Code;
                return result;
            }
            catch (ModbusCrcException ex)
            {
                return Fail(CommStatus.CrcError, ex.Message);
            }
            catch (ModbusProtocolException ex)
            {
                return Fail(CommStatus.CrcError, ex.Message);
            }
            catch (ArgumentException)
            {
                // Argument errors, such as an out-of-range count thrown inside the delegate, reach
                // the caller instead of becoming a status.
                throw;
            }
            catch (Exception ex)
            {
                // Anything else, such as an I/O failure on the port, becomes PortError.
                return Fail(CommStatus.PortError, ex.Message);
            }
        }

        private ModbusResponse ReadRegistersCore(byte functionCode, ushort startAddress, ushort count)
        {
            // 125 registers make 250 data bytes, which still fits the single byte-count byte of
            // the reply.
            if (count == 0 || count > 125)
            {
                throw new ArgumentOutOfRangeException("count", "Modbus寄存器数量必须在1到125之间。");
            }
            byte[] payload = new byte[4];
            WriteUInt16(payload, 0, startAddress);
            WriteUInt16(payload, 2, count);
            byte[] request = BuildFrame(functionCode, payload);
            byte[] response = ExecuteVariableRead(request, functionCode);
            // response[2] is the byte count, and each register takes two bytes; a count of 3
            // expects 6.
            int byteCount = response[2];
            if (byteCount != count * 2)
            {
                throw new ModbusProtocolException("Modbus返回字节数不符合预期。");
            }
            ushort[] data = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                // Registers start at offset 3, after station, function and byte count.
                data[i] = ReadUInt16(response, 3 + i * 2);
            }
            return new ModbusResponse
            {
                Status = CommStatus.Success,
                Data = data
            };
        }

        private ModbusResponse ReadBitsCore(byte functionCode, ushort startAddress, ushort count)
        {
            if (count == 0 || count > 2000)
            {
                throw new ArgumentOutOfRangeException("count", "Modbus位数量必须在1到2000之间。");
            }
            byte[] payload = new byte[4];
            WriteUInt16(payload, 0, startAddress);
            WriteUInt16(payload, 2, count);
            byte[] request = BuildFrame(functionCode, payload);
            byte[] response = ExecuteVariableRead(request, functionCode);
            // The byte count rounds up: 10 coils need (10 + 7) / 8 = 2 bytes.
            int byteCount = (count + 7) / 8;
            if (response[2] != byteCount)
            {
                throw new ModbusProtocolException("Modbus返回字节数不符合预期。");
            }
            bool[] bits = new bool[count];
            for (int i = 0; i < count; i++)
            {
                int byteIndex = 3 + i / 8;
                int bitIndex = i % 8;
                // Bits are packed lowest first. Point 9, for example, is bit 1 of the second data
                // byte, at offset 4.
                bits[i] = (response[byteIndex] & (1 << bitIndex)) != 0;
            }
            return new ModbusResponse
            {
                Status = CommStatus.Success,
                Bits = bits
            };
        }



        /// <summary>
        /// Estimates the time on the wire for the 8-byte request and the 137-byte reply, plus 50
        /// ms, then returns the largest of five times that, the configured timeout and 1000 ms. At
        /// 9600 baud: 145 * 10 / 9600 * 1000 + 50 = 201.04, ceiling 202, times 5 = 1010 ms. So 1010
        /// is used unless ReadTimeout is larger.
        /// </summary>
        private int CalculateScopeTimeout()
        {
            int baudRate = _channel.Settings.BaudRate;
            // Without a usable baud rate, the channel's current timeout is used unchanged.
            if (baudRate <= 0)
            {
                return _channel.ReadTimeout;
            }
            int transferMs = (int)Math.Ceiling((double)((ScopeRequestLength + ScopeResponseLength) * SerialBitsPerByte) / baudRate * 1000 + 50);
            // A negative ReadTimeout, such as the infinite value -1, counts as 0 here.
            int configuredTimeout = _channel.ReadTimeout > 0 ? _channel.ReadTimeout : 0;
            return Math.Max(Math.Max(ScopeMinReadTimeoutMs, configuredTimeout), transferMs * 5);
        }

        /// <summary>
        /// Reads a reply whose length is only known from its third byte. It reads the two header
        /// bytes first, so an exception frame is caught, then the byte count, then that many data
        /// bytes plus the 2-byte CRC. For 3 registers the count is 6 and 8 more bytes follow,
        /// making an 11-byte frame.
        /// </summary>
        private byte[] ExecuteVariableRead(byte[] request, byte functionCode)
        {
            // The lock keeps this write and read from interleaving with other users of the same
            // SyncRoot. Input is discarded first so that stale bytes are not taken as the reply.
            lock (_channel.SyncRoot)
            {
                _channel.DiscardBuffers();
                _channel.Write(request);
                byte[] headerAndByteCount = new byte[3];
                ReadExactInto(headerAndByteCount, 0, 2);
                // Exception replies are only 5 bytes, so they must be recognised before the byte
                // count is trusted.
                ThrowIfExceptionFrame(headerAndByteCount[0], headerAndByteCount[1]);
                ReadExactInto(headerAndByteCount, 2, 1);
                ValidateAddressAndFunction(headerAndByteCount, functionCode);
                int remaining = headerAndByteCount[2] + 2;
                byte[] response = new byte[headerAndByteCount.Length + remaining];
                Buffer.BlockCopy(headerAndByteCount, 0, response, 0, headerAndByteCount.Length);
                ReadExactInto(response, headerAndByteCount.Length, remaining);
                ValidateCrc(response);
                return response;
            }
        }

        /// <summary>
        /// Used where the reply length is known in advance. The first two bytes are still checked
        /// for an exception reply, because that shorter frame would otherwise leave the read
        /// waiting until it times out.
        /// </summary>
        private byte[] ExecuteFixedLength(byte[] request, int length)
        {
            lock (_channel.SyncRoot)
            {
                _channel.DiscardBuffers();
                _channel.Write(request);
                byte[] response = new byte[length];
                ReadExactInto(response, 0, 2);
                ThrowIfExceptionFrame(response[0], response[1]);
                ReadExactInto(response, 2, length - 2);
                // The expected function is taken from the request frame itself.
                ValidateAddressAndFunction(response, request[1]);
                ValidateCrc(response);
                return response;
            }
        }

        /// <summary>
        /// Raises the port's read timeout for the long scope reply and restores it in finally,
        /// still inside the lock. Exchanges that take the same lock therefore never see the changed
        /// value.
        /// </summary>
        private byte[] ExecuteScopeRead(byte[] request, int timeout)
        {
            lock (_channel.SyncRoot)
            {
                int oldTimeout = _channel.ReadTimeout;
                bool overrideTimeout = timeout > 0 && oldTimeout != timeout;
                try
                {
                    if (overrideTimeout)
                    {
                        _channel.ReadTimeout = timeout;
                    }
                    _channel.DiscardBuffers();
                    _channel.Write(request);
                    byte[] response = new byte[ScopeResponseLength];
                    ReadExactInto(response, 0, 2);
                    ThrowIfExceptionFrame(response[0], response[1]);
                    ReadExactInto(response, 2, ScopeResponseLength - 2);
                    ValidateAddressAndFunction(response, request[1]);
                    return response;
                }
                finally
                {
                    if (overrideTimeout)
                    {
                        _channel.ReadTimeout = oldTimeout;
                    }
                }
            }
        }

        /// <summary>
        /// Function bit 0x80 marks an exception reply; the remaining code and CRC are read here so
        /// the whole 5-byte frame is checked.
        /// </summary>
        private void ThrowIfExceptionFrame(byte station, byte function)
        {
            if ((function & 0x80) == 0)
            {
                return;
            }
            byte[] frame = new byte[5] { station, function, 0, 0, 0 };
            ReadExactInto(frame, 2, 3);
            ValidateCrc(frame);
            // The station is checked only after the CRC, so a corrupted frame is reported as a CRC
            // error first.
            if (frame[0] != _station)
            {
                throw new ModbusProtocolException("Modbus返回站号不符合预期。");
            }
            throw new ModbusExceptionResponse(frame[2]);
        }

        /// <summary>
        /// Loops because one serial read may return fewer bytes than asked. A zero or negative
        /// count is treated as a timeout, the same as the TimeoutException SerialPort throws when
        /// ReadTimeout runs out.
        /// </summary>
        private void ReadExactInto(byte[] buffer, int offset, int count)
        {
            int target = offset + count;
            while (offset < target)
            {
                int read = _channel.Read(buffer, offset, target - offset);
                if (read <= 0)
                {
                    throw new TimeoutException("串口读取超时。");
                }
                offset += read;
            }
        }

        /// <summary>
        /// Checks run in order: station, then the exception bit, then an exact function match. A
        /// reply from another station is therefore a protocol fault even if it carries an exception
        /// code.
        /// </summary>
        private void ValidateAddressAndFunction(byte[] response, byte expectedFunction)
        {
            if (response.Length < 2)
            {
                throw new ModbusProtocolException("Modbus返回帧无效。");
            }
            if (response[0] != _station)
            {
                throw new ModbusProtocolException("Modbus返回站号不符合预期。");
            }
            if ((response[1] & 0x80) != 0)
            {
                throw new ModbusExceptionResponse(response.Length > 2 ? response[2] : (byte)0);
            }
            if (response[1] != expectedFunction)
            {
                throw new ModbusProtocolException("Modbus功能码不符合预期。");
            }
        }

        /// <summary>
        /// Compares request.Length bytes, including the CRC; both callers pass an 8-byte request
        /// and an 8-byte response.
        /// </summary>
        private void ValidateWriteEcho(byte[] request, byte[] response)
        {
            for (int i = 0; i < request.Length; i++)
            {
                if (request[i] != response[i])
                {
                    throw new ModbusProtocolException("Modbus写入回显不符合预期。");
                }
            }
        }


        /// <summary>
        /// 验证 Modbus 0x10 写多个保持寄存器响应。
        /// 标准响应格式：
        /// ┌──────────────┬──────────────┬──────────────┬──────────────┬──────────────┐
        /// │ Station      │ Function     │ Address Hi   │ Address Lo   │ Count Hi/Lo  │
        /// │ 1 byte       │ 1 byte       │ 1 byte       │ 1 byte       │ 2 bytes      │
        /// └──────────────┴──────────────┴──────────────┴──────────────┴──────────────┘
        ///
        /// 要求响应中的起始地址和数量必须与请求一致。
        /// </summary>
        private void ValidateWriteMultipleRegistersResponse(
            byte[] response,
            ushort startAddress,
            ushort count)
        {
            // Station, function and CRC were already checked by ExecuteFixedLength, so only
            // address and count are compared here.
            ushort returnedAddress =
                ReadUInt16(response, 2);

            ushort returnedCount =
                ReadUInt16(response, 4);

            if (returnedAddress != startAddress ||
                returnedCount != count)
            {
                throw new ModbusProtocolException(
                    "Modbus连续写寄存器返回地址或数量不符合预期。");
            }
        }

        /// <summary>
        /// The CRC covers station, function and payload and is appended low byte first, the reverse
        /// of the big-endian data fields. For example, station 1, function 3, address 0, count 1
        /// gives 01 03 00 00 00 01 followed by the two CRC bytes.
        /// </summary>
        private byte[] BuildFrame(byte functionCode, byte[] payload)
        {
            byte[] body = new byte[2 + payload.Length];
            body[0] = _station;
            body[1] = functionCode;
            Array.Copy(payload, 0, body, 2, payload.Length);
            ushort crc = CalculateCrc(body, 0, body.Length);
            byte[] frame = new byte[body.Length + 2];
            Array.Copy(body, 0, frame, 0, body.Length);
            frame[frame.Length - 2] = (byte)(crc & 0xFF);
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Four bytes is the smallest frame that holds station, function and CRC. The CRC is
        /// recomputed over everything before the last two bytes and compared with those bytes read
        /// low byte first.
        /// </summary>
        private void ValidateCrc(byte[] frame)
        {
            if (frame.Length < 4)
            {
                throw new ModbusProtocolException("Modbus帧长度无效。");
            }
            ushort received = (ushort)(frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));
            ushort calculated = CalculateCrc(frame, 0, frame.Length - 2);
            if (received != calculated)
            {
                throw new ModbusCrcException("Modbus CRC校验失败。");
            }
        }

        /// <summary>
        /// Adds every byte before the last two into an int and compares the low 16 bits with the
        /// trailing little-endian word. A sum of 70000, for example, is checked as 70000 - 65536 =
        /// 4464.
        /// </summary>
        private static void ValidateScopeChecksum(byte[] response)
        {
            int sum = 0;
            for (int i = 0; i < response.Length - 2; i++)
            {
                sum += response[i];
            }
            ushort received = (ushort)(response[response.Length - 2] | (response[response.Length - 1] << 8));
            if ((ushort)(sum & 0xFFFF) != received)
            {
                throw new ModbusProtocolException("示波器数据累加和校验失败");
            }
        }

        /// <summary>
        /// Bitwise CRC-16 as Modbus RTU defines it: initial value 0xFFFF and reflected polynomial
        /// 0xA001. Each byte is XORed into the low bits and then shifted out one bit at a time,
        /// eight times.
        /// </summary>
        private static ushort CalculateCrc(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[offset + i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// Big-endian: 0x1234 is written as 0x12 then 0x34. ReadUInt16 reverses this.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)(value & 0xFF);
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private static ModbusResponse Success()
        {
            return new ModbusResponse { Status = CommStatus.Success };
        }

        private static ModbusResponse Fail(CommStatus status, string message)
        {
            return new ModbusResponse { Status = status, ErrorMessage = message };
        }

        /// <summary>
        /// These private exception types carry failures from the low-level steps up to Guard and
        /// ReadScopeData, which catch them by type.
        /// </summary>
        private sealed class ModbusCrcException : Exception
        {
            public ModbusCrcException(string message) : base(message)
            {
            }
        }

        private sealed class ModbusProtocolException : Exception
        {
            public ModbusProtocolException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Carries the code byte from a reply whose function has bit 0x80 set. It has no message,
        /// so Guard builds one from Code.
        /// </summary>
        private sealed class ModbusExceptionResponse : Exception
        {
            public ModbusExceptionResponse(byte code)
            {
                Code = code;
            }

            public byte Code { get; private set; }
        }
    }
    #endregion
}
