/*
 * Builds two I/O point catalogs from a drive XML profile, one from parameter group "P02" and one
 * from "P52". Each group's items are sorted by the numeric part after the dot in their register
 * address, such as "P02.05". Sub-indexes 0–31 become inputs and 32–53 become outputs. ResolveItem
 * pairs each state row with the logic row one sub-index above it, so sort order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaVia
{
    public static class IoPointCatalogBuilder
    {
        /// <summary>
        /// Always returns two catalogs in this fixed order. A group that is missing yields an empty
        /// catalog whose AxisIndex is left at its default.
        /// </summary>
        public static List<IoPointCatalog> LoadFrom(DriveXmlProfile profile) =>
            new List<IoPointCatalog>
            {
                ParseIoPointCatalog(profile, "P02"),   // 轴 1
                ParseIoPointCatalog(profile, "P52"),   // 轴 2
            };

        private static IoPointCatalog ParseIoPointCatalog(
            DriveXmlProfile profile, string groupName)
        {
            var catalog = new IoPointCatalog();
            var group = profile?.ParameterGroups?
                .FirstOrDefault(g => g.GroupName == groupName);
            // This returns before AxisIndex is assigned, so an empty catalog never carries an axis
            // number.
            if (group?.Items == null) return catalog;

            // Any group other than "P02" is given axis 2.
            catalog.AxisIndex = groupName == "P02" ? 1 : 2;

            // Sorting makes each state row (even sub) arrive before its logic row (sub + 1).
            // ResolveItem drops a logic row whose state point does not exist yet. Unparseable
            // addresses sort last through int.MaxValue.
            var items = group.Items.OrderBy(item => GetSubIndexSortKey(item)).ToArray();

            // 每条输入/输出由状态行与逻辑选择行组成，逻辑行的子索引为状态行 + 1。
            foreach (var item in items)
            {
                var parts = item.RegisterAddress?.Split('.');
                if (parts == null || parts.Length < 2) continue;
                if (!int.TryParse(parts[1], out int sub)) continue;

                string prefix = parts[0]?.Trim();
                // Negative subs and subs above 53 fall through both branches and are ignored. For
                // example, "P52.40" gives sub 40 and goes to Outputs.
                if (sub >= 0 && sub <= 31)
                    ResolveItem(catalog.Inputs, item, prefix, sub);
                else if (sub >= 32 && sub <= 53)
                    ResolveItem(catalog.Outputs, item, prefix, sub);
            }

            return catalog;
        }

        private static int GetSubIndexSortKey(ParameterDef item)
        {
            var parts = item?.RegisterAddress?.Split('.');
            if (parts == null || parts.Length < 2) return int.MaxValue;
            return int.TryParse(parts[1], out int sub) ? sub : int.MaxValue;
        }

        /// <summary>
        /// The D2 format pads the number to two digits, so group " P02" with sub 5 gives "P02.05".
        /// Stored addresses are normalized even if the profile wrote "P02.5".
        /// </summary>
        private static string FormatRegisterAddress(string group, int sub)
            => $"{(group ?? string.Empty).Trim()}.{sub:D2}";

        /// <summary>
        /// Compares the number after the dot numerically, so "P02.5" matches "P02.05". The prefix
        /// is compared case-insensitively after trimming.
        /// </summary>
        private static bool IsRegisterAddress(string address, string group, int sub)
        {
            var parts = address?.Split('.');
            if (parts == null || parts.Length < 2) return false;
            if (!string.Equals(parts[0]?.Trim(), group?.Trim(),
                StringComparison.OrdinalIgnoreCase)) return false;
            return int.TryParse(parts[1], out int s) && s == sub;
        }

        private static void ResolveItem(
            List<IoPoint> points, ParameterDef item, string group, int sub)
        {
            // An odd sub marks a logic row. So does a name containing the logic-select text or
            // "Logic", even when the sub is even.
            var isLogic = sub % 2 == 1
                || (item.Name != null && (item.Name.Contains("逻辑选择")
                    || item.Name.IndexOf("Logic", StringComparison.OrdinalIgnoreCase)
                        >= 0));

            if (isLogic)
            {
                // A logic row at sub 33 attaches to the state point at 32. Without that state
                // point, the row is silently discarded.
                var pt = points.FirstOrDefault(p =>
                    IsRegisterAddress(p.RegisterAddress, group, sub - 1));
                if (pt == null) return;
                pt.LogicRegisterAddress = FormatRegisterAddress(group, sub);
                pt.LogicName = item.Name;
                pt.LogicColumnOptions = item.ColumnOptions;
                return;
            }

            // A repeated state address overwrites the existing point's name and options instead of
            // adding a second point.
            var state = points.FirstOrDefault(p =>
                IsRegisterAddress(p.RegisterAddress, group, sub));
            if (state != null)
            {
                state.Name = item.Name;
                state.ColumnOptions = item.ColumnOptions;
                return;
            }

            points.Add(new IoPoint
            {
                RegisterAddress = FormatRegisterAddress(group, sub),
                Name = item.Name,
                ColumnOptions = item.ColumnOptions,
            });
        }
    }
}
