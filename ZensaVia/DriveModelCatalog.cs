/*
 * Describes drive models by code, name, category and axis count, plus register conditions combined
 * under a mode string. Each condition names a register, whether to read it as 16- or 32-bit and
 * signed or unsigned, a comparison and a target value. The value is held as a long so that any of
 * those four types fits.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    public enum ConditionDateType
    {
        Uint16,
        Int16,
        Uint32,
        Int32
    }

    public enum ConditionCompare
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual
    }

    public sealed class DriveModelInfo
    {
        public ushort Code { get; }
        public string Name { get; }
        public string Category { get; }
        public int AxisNumber { get; set; }
        /// <summary>
        /// The constructor sets neither ConditionMode nor Conditions, so both stay null until
        /// assigned.
        /// </summary>
        public string ConditionMode { get; set; }
        public List<DriveModelCondition> Conditions { get; set; }

        public DriveModelInfo(ushort code, string name, string category, int axisNumber)
        {
            Code = code;
            Name = name;
            Category = category;
            AxisNumber = axisNumber;
        }
    }

    public sealed class DriveModelCondition
    {
        public ushort Register { get; set; }
        public ConditionDateType DateType { get; set; }
        public ConditionCompare CompareType { get; set; }
        public long CompareValue { get; set; }
    }

}
