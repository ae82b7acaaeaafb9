using System.Collections.Generic;

namespace ZensaVia
{
    /// <summary>
    /// IO 寄存器点位元数据。
    /// 每条 IoPoint 描述 IO 列的绑定信息及逻辑 IO 列的绑定信息。
    /// </summary>
    public class IoPointCatalog
    {
        /// <summary>
        /// Both lists start empty, so callers can enumerate without a null check.
        /// </summary>
        public List<IoPoint> Inputs { get; set; } = new List<IoPoint>();
        public List<IoPoint> Outputs { get; set; } = new List<IoPoint>();
        public int AxisIndex { get; set; }
    }

    public class IoPoint
    {
        // ── IO 列 ──────
        public string RegisterAddress { get; set; }
        public string Name { get; set; }                 // 点位名称
        /// <summary>
        /// Value and display-text pairs offered for this point's IO column.
        /// </summary>
        public List<KeyValuePair<int, string>> ColumnOptions { get; set; }

        // ── 逻辑 IO 列 ──────
        public string LogicRegisterAddress { get; set; }
        public string LogicName { get; set; }            // 逻辑 IO 点位名称
        /// <summary>
        /// Choices for the logic IO column, kept separate from ColumnOptions.
        /// </summary>
        public List<KeyValuePair<int, string>> LogicColumnOptions { get; set; }
    }
}
