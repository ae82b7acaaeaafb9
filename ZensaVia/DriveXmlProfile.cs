/*
 * Gathers what a drive's factory file defines into one object. It holds the product code and name,
 * the special-function status registers, the tuning register lists, digital input and output
 * counts, the inertia flag, parameter groups, the alarm table and the channel sampling map.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    /// <summary>
    /// This class sets no property, so every list and dictionary starts null. The profile holds
    /// only what its loader assigned.
    /// </summary>
    public class DriveXmlProfile
    {
        /// <summary>出厂文件中记录的产品号。</summary>
        public int ProductCode { get; set; }

        /// <summary>出厂文件中记录的产品名。</summary>
        public string ProductName { get; set; }

        /// <summary>出厂文件中定义的特殊功能监控寄存器（控制状态/运行状态）。</summary>
        public SpecialFunRegister SpecialFunRegister { get; set; }

        /// <summary>速度环/转矩环 PI 寄存器。</summary>
        public List<string> TorquePiTune { get; set; }

        /// <summary>增益调谐寄存器。</summary>
        public List<string> GainTune { get; set; }

        /// <summary>数字输入点数（来自出厂文件的 DigtalInputNum 属性）。</summary>
        public int DigtalInputNum { get; set; }

        /// <summary>数字输出点数（来自出厂文件的 DigtalOutputNum 属性）。</summary>
        public int DigtalOutputNum { get; set; }

        /// <summary>该产品是否有惯量辨识功能。</summary>
        public bool HasInertia { get; set; }

        /// <summary>参数分组及每条参数的寄存器/范围/默认值元数据。</summary>
        public List<ParameterGroup> ParameterGroups { get; set; }

        /// <summary>报警码及中英文名称/解决方案对照表。</summary>
        public List<AlarmCode> AlarmCodes { get; set; }

        /// <summary>多通道数据采样寄存器映射表。</summary>
        public Dictionary<int, ChannelData> ChannelData { get; set; }
    }
}
