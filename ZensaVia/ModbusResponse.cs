namespace ZensaVia
{
    /// <summary>
    /// 通信层对外统一返回结构。
    /// 调用方必须先判断 Status == CommStatus.Success，再使用 Data 或 Bits。
    /// </summary>
    public class ModbusResponse
    {
        /// <summary>
        /// Data, Bits and ExceptionCode are meaningful only for the status each describes.
        /// </summary>
        public CommStatus Status { get; set; }
        /// <summary>
        /// Shortcut for the Success check callers must make before reading Data or Bits.
        /// </summary>
        public bool IsSuccess => Status == CommStatus.Success;
        /// <summary>读寄存器成功时填充；其他情况为 null。</summary>
        public ushort[] Data { get; set; }
        /// <summary>读线圈/离散输入成功时填充；其他情况为 null。</summary>
        public bool[] Bits { get; set; }
        /// <summary>ModbusException 时填充的异常码；其他情况为 0。</summary>
        public byte ExceptionCode { get; set; }
        /// <summary>一般性的错误描述，供日志使用。</summary>
        public string ErrorMessage { get; set; }
    }
}
