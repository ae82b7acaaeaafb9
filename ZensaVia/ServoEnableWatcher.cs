/*
 * Decides on each tick whether servo enable has been lost. Restart clears the counters and arms a
 * grace period. After the grace ticks run out, IsEnableLost reads the servo status only every
 * ReadEveryTicks ticks. It reports loss once the count of consecutive non-running reads, or of
 * consecutive failed reads, reaches its threshold.
 */
namespace ZensaVia
{
    public class ServoEnableWatcher
    {
        /// <summary>
        /// 每 N tick 读一次伺服状态，用低频是为了少占总线
        /// </summary>
        public int ReadEveryTicks   { get; set; } = 2;

        /// <summary>启用 / 清错后的宽限 tick 数</summary>
        public int GraceTicks       { get; set; } = 4;

        /// <summary>
        /// 状态字不是"运行中"的连续次数阈值。
        /// </summary>
        public int BadThreshold     { get; set; } = 3;

        /// <summary>连续读失败阈值（通信异常或设备断开）</summary>
        public int FailThreshold    { get; set; } = 5;

        /// <summary>
        /// This keeps counting through the grace period, which sets the read phase. With the
        /// defaults, ticks 1–4 are grace, tick 5 is skipped (5 % 2), and tick 6 is the first read.
        /// </summary>
        private int _tickCount;       // 总 tick 计数
        private int _graceTicks;      // 剩余宽限 tick
        private int _badCount;        // 状态字连续异常次数
        private int _failCount;       // 连续读失败次数

        /// <summary>重置（启用时或清错后调用）</summary>
        public void Restart()
        {
            _tickCount   = 0;
            _graceTicks  = GraceTicks;
            _badCount    = 0;
            _failCount   = 0;
        }

        /// <summary>
        /// 每个 tick 调用一次，返回 true 表示使能丢失需要上报。
        ///   - 读到运行中状态 → 正常,清计数器
        ///   - 读到异常值 / 读失败 → 累加,达到阈值则上报
        ///   - 宽限期内所有检测跳过（启用过渡期）
        /// </summary>
        public bool IsEnableLost(DriverModule driver, DeviceContext device, int axisNum)
        {
            // A disconnected device reports loss immediately, even during grace. The tick counter
            // does not advance.
            if (device == null || !device.IsConnected)
                return true;

            _tickCount++;

            // 宽限期内跳过检查
            if (_graceTicks > 0)
            {
                _graceTicks--;
                return false;
            }

            // 降频:不是读周期就跳过
            if (_tickCount % ReadEveryTicks != 0)
                return false;

            // The modulo check above requires ReadEveryTicks to be nonzero.
            int status = driver.ReadServoStatus(device, axisNum);

            // A status of 2 is the running state. It clears both streaks.
            if (status == 2)
            {
                _badCount = 0;
                _failCount = 0;
                return false;
            }

            if (status < 0)
            {
                _failCount++;
                // Once the threshold is reached, every further failed read keeps returning true
                // until a read succeeds.
                return _failCount >= FailThreshold;
            }

            // A readable non-running value ends the failure streak. A failed read does not reset
            // _badCount, so bad reads at ticks 6 and 8, a failure at 10, and a bad read at 12
            // reach the default threshold of 3.
            _failCount = 0;
            _badCount++;
            return _badCount >= BadThreshold;
        }
    }
}
