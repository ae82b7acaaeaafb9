namespace ZensaVia
{
    /// <summary>
    /// 来自出厂文件 SpecialFunRegister 节的监控寄存器定义。
    /// </summary>
    public class SpecialFunRegister
    {
        /// <summary>复位寄存器名称。</summary>
        public string ReSetRegister { get; set; }

        /// <summary>
        /// 控制状态寄存器名称。
        /// </summary>
        public string ServoStatusRegister { get; set; }
    }
}
