namespace ZensaVia
{
    /// <summary>连接状态。</summary>
    public enum ConnState
    {
        /// <summary>
        /// Fault is separate from Offline, set when the link fails unexpectedly.
        /// </summary>
        Offline,    // 离线
        Online,     // 已连接
        Connecting, // 连接中
        Fault       // 连接故障
    }
}
