/*
 * One named group of parameter definitions with Chinese and English titles.
 */
using System.Collections.Generic;

namespace ZensaVia
{
    public class ParameterGroup
    {
        /// <summary>XML 节点名。</summary>
        public string GroupName { get; set; }

        /// <summary>中文分组标题。</summary>
        public string NameCn { get; set; }

        /// <summary>英文分组标题。</summary>
        public string NameEn { get; set; }

        /// <summary>
        /// Items starts null until assigned.
        /// </summary>
        public List<ParameterDef> Items { get; set; }
    }
}
