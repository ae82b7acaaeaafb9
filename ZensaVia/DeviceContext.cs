/*
 * Holds one device's connection record: port, station number, baud rate, model code and name, axis
 * and channel counts, and jog-mode flags. Callers set every property.
 */
namespace ZensaVia
{
    public class DeviceContext
    {
        public string PortName { get; set; }
        public int    StationNo { get; set; }
        /// <summary>初始化成功打开端口时使用的波特率。</summary>
        public int    BaudRate { get; set; }
        public ushort Model { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// IsConnected and ManualDisconnect are separate flags, and this class keeps no rule
        /// linking them.
        /// </summary>
        public bool   IsConnected { get; set; }
        /// <summary>
        /// 标识当前是否由用户主动点「断开」。
        /// 用于区分「主动断开」与「异常断线」。
        /// </summary>
        public bool   ManualDisconnect { get; set; }
        public int    AxisNumber { get; set; }
        public bool   JogInertiaEnabled { get; set; }
        public bool   JogManualEnabled { get; set; }
        public bool   JogPositionEnabled { get; set; }
        public int    ChannelCount { get; set; }
    }
}
