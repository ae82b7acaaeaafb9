/*
 * Declares request priorities, whose values index the scheduler's queues, and the Modbus function
 * codes the RTU client puts on the wire as bytes.
 */
namespace ZensaVia
{
    public enum RequestPriority
    {
        High = 0,
        Medium = 1,
        Low = 2
    }

    /// <summary>
    /// Standard Modbus function codes.
    /// </summary>
    internal enum FunctionCode : byte
    {
        ReadCoils = 0x01,
        ReadDiscreteInputs = 0x02,
        ReadHoldingRegisters = 0x03,
        ReadInputRegisters = 0x04,
        WriteSingleCoil = 0x05,
        WriteSingleRegister = 0x06,
        ReadExceptionStatus = 0x07,
        WriteMultipleRegisters = 0x10
    }
}
