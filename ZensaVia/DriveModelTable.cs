/*
 * Loads drive model definitions once, from a JSON file under the application directory, into a
 * flat array and a map keyed by model code, then answers name, category, axis and candidate
 * lookups from them. Several entries may share one hexadecimal model code. Resolve tells them
 * apart by reading device registers through a caller-supplied delegate and checking each
 * candidate's conditions. Text fields in the file are parsed leniently: entries whose code or name
 * cannot be used are dropped, and a missing or unreadable file yields an empty table, so every
 * lookup then falls back to its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ZensaVia
{
    public static class DriveModelTable
    {
        private static DriveModelInfo[] LoadDriveModel()
        {
            // The path is built from AppContext.BaseDirectory, so it does not depend on the
            // process working directory.
            string filePath = Path.Combine(AppContext.BaseDirectory, "ServoMode", "ServoData.json");
            if (!File.Exists(filePath))
                return Array.Empty<DriveModelInfo>();

            // Any exception from reading or deserializing is swallowed and produces an empty
            // table. This keeps the static initializer from throwing a TypeInitializationException
            // on every later call.
            try
            {
                string json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                var js = new JavaScriptSerializer();
                // The null filters run twice: once on raw JSON items and once on converted
                // entries, because ToDriveModelInfo returns null for entries it rejects.
                return ReadDriveModelJsonItems(js, json)
                    .Where(item => item != null)
                    .Select(ToDriveModelInfo)
                    .Where(info => info != null)
                    .ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<DriveModelInfo>();
            }
        }

        private static DriveModelJsonItem[] ReadDriveModelJsonItems(JavaScriptSerializer js, string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return Array.Empty<DriveModelJsonItem>();

            // Accepts either a JSON array of entries or a single bare object. Anything not
            // starting with '[' is treated as one object.
            if (json.TrimStart().StartsWith("["))
                return js.Deserialize<DriveModelJsonItem[]>(json) ?? Array.Empty<DriveModelJsonItem>();

            DriveModelJsonItem item = js.Deserialize<DriveModelJsonItem>(json);
            return item == null ? Array.Empty<DriveModelJsonItem>() : new DriveModelJsonItem[] { item };
        }

        /// <summary>
        /// Rejects entries with a blank code or name, or a code that is not valid hex. A missing,
        /// unparseable or non-positive axis number becomes 1.
        /// </summary>
        private static DriveModelInfo ToDriveModelInfo(DriveModelJsonItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Name))
                return null;

            if (!TryParseModelCode(item.Code, out ushort code))
                return null;

            int.TryParse(item.AxisNumber, out int axisNumber);
            if (axisNumber <= 0)
                axisNumber = 1;

            return new DriveModelInfo(
                code,
                item.Name.Trim(),
                (item.Category ?? string.Empty).Trim(),
                axisNumber)
            {
                Conditions = ToConditions(item.Conditions)
            };
        }

        /// <summary>
        /// A null or empty list yields null, not an empty list. Callers treat both as "no
        /// conditions". The same null is returned as soon as any single condition fails to parse,
        /// so one bad condition discards the whole list.
        /// </summary>
        private static List<DriveModelCondition> ToConditions(List<DriveModelConditionJsonItem> items)
        {
            if (items == null || items.Count == 0)
                return null;

            var conditions = new List<DriveModelCondition>(items.Count);
            foreach (DriveModelConditionJsonItem item in items)
            {
                if (item == null)
                    return null;
                if (!TryParseRegister(item.Register, out ushort register))
                    return null;
                if (!TryParseDataType(item.DataType, out ConditionDateType dataType))
                    return null;
                if (!TryParseCompareType(item.CompareType, out ConditionCompare compareType))
                    return null;
                // The compare value is a signed 64-bit integer in invariant culture, so it can
                // hold the full range of any supported register type.
                if (!long.TryParse((item.CompareValue ?? string.Empty).Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out long compareValue))
                    return null;

                conditions.Add(new DriveModelCondition()
                {
                    Register = register,
                    DateType = dataType,
                    CompareType = compareType,
                    CompareValue = compareValue
                });
            }

            return conditions;
        }

        /// <summary>
        /// Accepts "P2.05"-style parameter numbers or plain integers. Leading P/p characters are
        /// stripped. A dotted form becomes major*100+minor, so "P2.05" gives 205 and "P1.10" gives
        /// 110. A plain "300" gives 300.
        /// </summary>
        private static bool TryParseRegister(string text, out ushort register)
        {
            register = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string value = text.Trim().TrimStart('P', 'p');
            string[] parts = value.Split('.');
            int parsed;
            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int major) ||
                    !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minor))
                    return false;
                parsed = major * 100 + minor;
            }
            else if (parts.Length == 1)
            {
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    return false;
            }
            else
            {
                // More than one dot, as in "1.2.3", is rejected.
                return false;
            }

            // Results outside 0..65535 are rejected before the cast, so a too-large register
            // cannot wrap.
            if (parsed < 0 || parsed > ushort.MaxValue)
                return false;
            register = (ushort)parsed;
            return true;
        }

        /// <summary>
        /// Names are matched case-insensitively after trimming. Both the sized form (INT32) and the
        /// short alias (INT) are accepted.
        /// </summary>
        private static bool TryParseDataType(string text, out ConditionDateType dateType)
        {
            dateType = ConditionDateType.Int16;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            switch (text.Trim().ToUpperInvariant())
            {
                case "UINT16":
                case "USHORT":
                    dateType = ConditionDateType.Uint16;
                    return true;
                case "INT16":
                case "SHORT":
                    dateType = ConditionDateType.Int16;
                    return true;
                case "UINT32":
                case "UINT":
                    dateType = ConditionDateType.Uint32;
                    return true;
                case "INT32":
                case "INT":
                    dateType = ConditionDateType.Int32;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts both mnemonic (GE) and symbolic (&gt;=) spellings, case-insensitively.
        /// </summary>
        private static bool TryParseCompareType(string text, out ConditionCompare compareType)
        {
            compareType = ConditionCompare.Equal;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            switch (text.Trim().ToUpperInvariant())
            {
                case "EQ":
                case "=":
                case "==":
                    compareType = ConditionCompare.Equal;
                    return true;
                case "NE":
                case "!=":
                    compareType = ConditionCompare.NotEqual;
                    return true;
                case "GT":
                case ">":
                    compareType = ConditionCompare.GreaterThan;
                    return true;
                case "LT":
                case "<":
                    compareType = ConditionCompare.LessThan;
                    return true;
                case "GE":
                case ">=":
                    compareType = ConditionCompare.GreaterThanOrEqual;
                    return true;
                case "LE":
                case "<=":
                    compareType = ConditionCompare.LessThanOrEqual;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The code is always read as hex, with or without a 0x prefix. So "10" means 16, and
        /// "0x1A2" means 418.
        /// </summary>
        private static bool TryParseModelCode(string text, out ushort code)
        {
            code = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string value = text.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(2);
            return ushort.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);
        }

        // 读到的驱动器型号值
        public static string Lookup(ushort code)
        {
            if (!_byCode.TryGetValue(code, out var list) || list.Count == 0)
                return null;
            if (list.Count == 1)
                return list[0].Name;
            // With several entries under one code, the first entry without conditions wins.
            // Otherwise the first entry in file order is returned, because GroupBy keeps source
            // order within a group.
            return list.FirstOrDefault(x => x.Conditions == null || x.Conditions.Count == 0)?.Name
                   ?? list[0].Name;
        }

        //分组展示型号
        public static Dictionary<string, List<string>> GetModelsByCategory()
            => _all.GroupBy(m => m.Category)
                   .ToDictionary(g => g.Key, g => g.Select(m => m.Name).ToList());

        /// <summary>
        /// Returns 0 when no entry has exactly this name. The comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        public static ushort GetCodeByName(string name)
            => _all.FirstOrDefault(m => m.Name == name)?.Code ?? 0;

        /// <summary>
        /// Returns the axis number of the first entry with this code, or 1 when the code is
        /// unknown.
        /// </summary>
        public static int GetAxisNumber(ushort model)
            => _all.FirstOrDefault(m => m.Code == model)?.AxisNumber ?? 1;

        /// <summary>
        /// 返回指定型号码对应的全部候选型号（同一码下可能含多款）。
        /// </summary>
        public static IReadOnlyList<DriveModelInfo> GetCandidates(ushort code)
            => _byCode.TryGetValue(code, out var list) ? list : new List<DriveModelInfo>();

        /// <returns>判定成功返回匹配的型号元数据；无法判定（未知型号码 / 多候选但没有条件）返回 null，
        /// 并在 err 给出原因，超时等读取失败也映射为 null。</returns>
        public static DriveModelInfo Resolve(ushort model, Func<ushort, ushort, ushort[]> readRegisters, out string err)
        {
            err = null;
            if (!_byCode.TryGetValue(model, out var candidates) || candidates.Count == 0)
            {
                err = $"未知驱动器型号 0x{model:X}";
                return null;
            }

            // A single candidate is returned without reading any registers, even if it carries
            // conditions.
            if (candidates.Count == 1)
                return candidates[0];

            // 多候选：逐个按其条件顺序读取寄存器判定
            if (readRegisters == null)
            {
                err = $"型号 0x{model:X} 有多个候选型号，但未提供条件读取方式";
                return null;
            }

            // Only candidates with conditions are tested. Ordering by condition count affects only
            // the read order and the order of the details, because every candidate is evaluated
            // and only the number of matches decides the result.
            var withConditions = candidates
                .Where(c => c.Conditions != null && c.Conditions.Count > 0)
                .OrderByDescending(c => c.Conditions.Count)
                .ToList();

            var matches = new List<DriveModelInfo>();
            var undecided = new List<string>();    // 因条件寄存器读取失败而无法判定的候选
            var details = new List<string>();      // 逐条件判定详情，供无法判定时排查
            foreach (var candidate in withConditions)
            {
                // The nullable result is three-way: true means all conditions held, false means
                // one failed, and null means a register read failed. The false case needs no
                // action.
                switch (MatchConditions(candidate, readRegisters, details))
                {
                    case true: matches.Add(candidate); break;
                    case null: undecided.Add(candidate.Name); break;
                }
            }

            // Exactly one match wins. Two or more matches are reported as a configuration conflict
            // rather than picking one.
            if (matches.Count == 1)
                return matches[0];
            if (matches.Count > 1)
            {
                err = $"型号 0x{model:X} 条件判定命中多个型号（{string.Join("/", matches.Select(m => m.Name))}），请检查 ServoData.json 条件配置";
                return null;
            }

            // When nothing matched, whether by failed comparisons or failed reads, the first
            // candidate without conditions is used as a default.
            var fallback = candidates.FirstOrDefault(c => c.Conditions == null || c.Conditions.Count == 0);
            if (fallback != null)
                return fallback;

            string info = details.Count > 0 ? "（" + string.Join("；", details) + "）" : string.Empty;
            // The error distinguishes read failures from plain mismatches. Either way the
            // per-condition details are appended for diagnosis.
            err = undecided.Count > 0
                ? $"型号 0x{model:X} 无法判定：候选 {string.Join("/", undecided)} 的条件寄存器读取失败{info}"
                : $"型号 0x{model:X} 无法判定：没有任何候选型号满足条件{info}";
            return null;
        }

        /// <summary>
        /// Evaluates conditions in order and stops at the first failed read (null) or failed
        /// comparison (false). Returns true only when every condition holds. Each read asks the
        /// delegate for one or two registers, starting at the condition's address.
        /// </summary>
        private static bool? MatchConditions(DriveModelInfo candidate, Func<ushort, ushort, ushort[]> readRegisters,
                                             List<string> details)
        {
            foreach (DriveModelCondition condition in candidate.Conditions)
            {
                ushort count = GetRegisterCount(condition.DateType);
                ushort[] data = readRegisters(condition.Register, count);
                // A null or short result counts as a read failure, so ToValue never indexes past
                // the returned data.
                if (data == null || data.Length < count)
                {
                    details?.Add($"{candidate.Name} 地址{condition.Register} 读取失败");
                    return null;
                }

                long actual = ToValue(data, condition.DateType);
                bool matched = Compare(actual, condition.CompareType, condition.CompareValue);
                details?.Add($"{candidate.Name} 地址{condition.Register} 实际值={actual}，" +
                             $"{(matched ? "满足" : "不满足")}");
                if (!matched)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 32-bit types span two consecutive 16-bit registers. Every other type uses one.
        /// </summary>
        private static ushort GetRegisterCount(ConditionDateType dateType)
        {
            return dateType == ConditionDateType.Uint32 || dateType == ConditionDateType.Int32
                ? (ushort)2
                : (ushort)1;
        }

        private static long ToValue(ushort[] data, ConditionDateType dateType)
        {
            switch (dateType)
            {
                case ConditionDateType.Int16:
                    return (short)data[0];
                case ConditionDateType.Uint32:
                    // The low word comes first. For example, [0x0001, 0x0002] gives 0x00020001 =
                    // 131073.
                    return ((long)data[1] << 16) | data[0];
                case ConditionDateType.Int32:
                    // Same word order, but the cast to int makes the value signed. For example,
                    // [0xFFFF, 0xFFFF] gives -1.
                    return (int)((uint)data[1] << 16 | data[0]);
                default:
                    // Uint16 falls through here, so 0xFFFF stays 65535, whereas the Int16 case
                    // above turns it into -1.
                    return data[0];
            }
        }

        private static bool Compare(long actual, ConditionCompare compareType, long expected)
        {
            switch (compareType)
            {
                case ConditionCompare.Equal: return actual == expected;
                case ConditionCompare.NotEqual: return actual != expected;
                case ConditionCompare.GreaterThan: return actual > expected;
                case ConditionCompare.GreaterThanOrEqual: return actual >= expected;
                case ConditionCompare.LessThan: return actual < expected;
                case ConditionCompare.LessThanOrEqual: return actual <= expected;
                // An unrecognized comparison kind never matches.
                default: return false;
            }
        }

        /// <summary>
        /// Static field initializers run in textual order, so _all must stay declared before
        /// _byCode, which is built from it.
        /// </summary>
        private static readonly DriveModelInfo[] _all = LoadDriveModel();

        /// <summary>
        /// Groups all entries sharing a code into one list, keeping file order, for Lookup,
        /// GetCandidates and Resolve.
        /// </summary>
        private static readonly Dictionary<ushort, List<DriveModelInfo>> _byCode = _all
            .GroupBy(m => m.Code)
            .ToDictionary(g => g.Key, g => g.ToList());

        /// <summary>
        /// Every field is a string, so parsing and validation happen in the converters above rather
        /// than in the serializer.
        /// </summary>
        private sealed class DriveModelJsonItem
        {
            public string Code { get; set; }

            public string Name { get; set; }

            public string Category { get; set; }

            public string AxisNumber { get; set; }

            public List<DriveModelConditionJsonItem> Conditions { get; set; }
        }

        private sealed class DriveModelConditionJsonItem
        {
            public string Register { get; set; }

            public string DataType { get; set; }

            public string CompareType { get; set; }

            public string CompareValue { get; set; }
        }
    }
}
