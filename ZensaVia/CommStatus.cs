/*
 * Outcome kinds of a Modbus exchange; only Success is zero.
 */
using System.IO.Ports;
using System.Threading;

namespace ZensaVia
{
    public enum CommStatus
    {
        Success = 0,
        Timeout = 1,
        CrcError = 2,
        ModbusException = 3,
        PortError = 4,
    }
}
