/*
 * Pairs a parameter definition with two values: the drive's value and the value shown for editing.
 * DeviceValue starts as NaN, so IsDirty stays false until a device read. The editable value starts
 * at the factory value.
 */
namespace ZensaVia
{
    /// <summary>
    /// 运行时的参数值对象，来自实时读取或用户编辑，不进入出厂文件。
    /// </summary>
    public class ParameterValue
    {
        public ParameterDef Def { get; }

        public ParameterValue(ParameterDef def)
        {
            Def = def;
            DeviceValue = double.NaN;
            _current = def.FactoryValue;
        }

        /// <summary>驱动器当前值（只读副本）。</summary>
        public double DeviceValue { get; private set; }

        private double _current;
        /// <summary>参数页面当前显示/可编辑的值。</summary>
        public double CurrentValue
        {
            get => _current;
            // The setter does no range check. With MinValue 0 and MaxValue 100, the value 150 is
            // stored and IsValid becomes false.
            set => _current = value;
        }

        /// <summary>当前值与驱动器值不同时为 true（尚未下载）。</summary>
        public bool IsDirty => !double.IsNaN(DeviceValue) && CurrentValue != DeviceValue;

        /// <summary>当前值是否在 Def 定义的合法范围内。</summary>
        public bool IsValid => CurrentValue >= Def.MinValue && CurrentValue <= Def.MaxValue;

        /// <summary>将驱动器实际值写入。</summary>
        public void AcceptFromDevice(double value)
        {
            DeviceValue = value;
            // Both values are overwritten, so any unsaved edit is lost.
            _current = value;
        }

        /// <summary>下载成功后调用，同步两者消除 IsDirty 状态。</summary>
        public void MarkDownloaded() => DeviceValue = _current;

        /// <summary>恢复工厂默认（CurrentValue 回到 Def.FactoryValue）。</summary>
        public void ResetToFactory() => _current = Def.FactoryValue;
    }
}
