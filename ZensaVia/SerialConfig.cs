/*
 * Describes one serial connection, with 8 data bits, no parity, one stop bit and read and write
 * timeouts of 500 by default. HasSameLineSetting compares only line settings, so configs with
 * different ports or timeouts can still match.
 */
using System.IO.Ports;

namespace MotorMonitor.Model
{
    /// <summary>
    /// 串口参数：端口名、波特率、数据格式与读写超时。
    /// </summary>
    public class SerialConfig
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
        public int ReadTimeout { get; set; } = 500;
        public int WriteTimeout { get; set; } = 500;

        /// <summary>
        /// 波特率和数据格式（数据位、校验、停止位）都相同时为 true。
        /// </summary>
        public bool HasSameLineSetting(SerialConfig other)
        {
            // A null other never matches.
            return other != null
                && BaudRate == other.BaudRate
                && DataBits == other.DataBits
                && Parity == other.Parity
                && StopBits == other.StopBits;
        }
    }
}
