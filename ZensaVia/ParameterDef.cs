/*
 * Plain data holder for one parameter definition. The tests feed it to IoPointCatalogBuilder
 * through parameter groups and wrap it in ParameterValue for reads and writes.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    /// <summary>
    /// 出厂文件中的一条参数定义：寄存器地址、名称、数据类型、取值范围与出厂值。
    /// </summary>
    public class ParameterDef
    {
        /// <summary>寄存器地址文本，例如 "P02.05"。</summary>
        public string RegisterAddress { get; set; }
        public string Name { get; set; }
        /// <summary>数据类型文本，例如 "INT16"、"UDINT"、"FLOAT"。</summary>
        public string DataType { get; set; }
        /// <summary>下拉选项：取值与显示文本。</summary>
        public List<KeyValuePair<int, string>> ColumnOptions { get; set; }
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double FactoryValue { get; set; }
    }
}
