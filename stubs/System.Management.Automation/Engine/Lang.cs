// Part of the stand-in for System.Management.Automation (Windows PowerShell 5.1): PowerShell's
// value rules as the stand-in needs them: truth, text, enumeration of output, member access
// (with member enumeration over collections), indexing, casts and comparison operators (case
// insensitive unless the operator starts with 'c').
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management.Automation.StandIn
{
    internal static class Lang
    {
        /// <summary>The wrapped .NET object of a PSObject; property bags stay as they are.</summary>
        public static object Unwrap(object value)
        {
            return value is PSObject wrapped && !wrapped.IsCustomObject ? wrapped.BaseObject : value;
        }

        public static string ToStr(object value)
        {
            return PSObject.LanguageText(value);
        }

        private static bool IsEnumerableValue(object value)
        {
            return value is IEnumerable && !(value is string) && !(value is IDictionary) && !(value is XmlNode);
        }

        /// <summary>What writing <paramref name="value"/> to the pipeline sends: a collection's items, or the value.</summary>
        public static IEnumerable<object> Enumerate(object value)
        {
            object unwrapped = Unwrap(value);
            if (IsEnumerableValue(unwrapped))
            {
                return ((IEnumerable)unwrapped).Cast<object>();
            }
            return new[] { value };
        }

        /// <summary>Output as a value: nothing gives null, one object that object, more an array.</summary>
        public static object Collapse(List<object> items)
        {
            if (items.Count == 0)
            {
                return null;
            }
            return items.Count == 1 ? items[0] : items.ToArray();
        }

        public static bool IsTrue(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case null: return false;
                case bool b: return b;
                case string s: return s.Length > 0;
                case char c: return c != '\0';
                case PSObject _: return true;
                case IList list:
                    if (list.Count == 0)
                    {
                        return false;
                    }
                    return list.Count > 1 || IsTrue(list[0]);
            }
            if (IsNumeric(value))
            {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }
            return true;
        }

        private static bool IsNumeric(object value)
        {
            return value is int || value is long || value is double || value is decimal || value is float ||
                   value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte;
        }

        private static bool TryToDouble(object value, out double result)
        {
            value = Unwrap(value);
            if (IsNumeric(value))
            {
                result = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            if (value is string s)
            {
                return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            }
            result = 0;
            return false;
        }

        // ---- members and indexes -----------------------------------------------------------

        public static object GetMember(object target, string name)
        {
            // A null target gives null here, and a value that is not an ICollection has no Count,
            // unlike PowerShell 5.1, where $null.Count is 0 and (5).Count is 1.
            if (target == null)
            {
                return null;
            }
            if (target is PSObject wrapped)
            {
                PSPropertyInfo property = wrapped.Properties[name];
                if (property != null)
                {
                    return property.Value;
                }
                if (wrapped.IsCustomObject)
                {
                    return null;
                }
                target = wrapped.BaseObject;
            }
            if (target is IDictionary dictionary)
            {
                if (dictionary.Contains(name))
                {
                    return dictionary[name];
                }
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (entry.Key is string key && string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return entry.Value;
                    }
                }
            }
            if (target is ICollection collection && string.Equals(name, "Count", StringComparison.OrdinalIgnoreCase))
            {
                return collection.Count;
            }
            PropertyInfo clrProperty = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (clrProperty != null)
            {
                return clrProperty.GetValue(target, null);
            }
            FieldInfo field = target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (field != null)
            {
                return field.GetValue(target);
            }
            if (IsEnumerableValue(target))
            {
                // Member enumeration: the member of each item.
                var values = new List<object>();
                foreach (object item in (IEnumerable)target)
                {
                    object value = GetMember(item, name);
                    if (value != null)
                    {
                        values.AddRange(Enumerate(value));
                    }
                }
                return Collapse(values);
            }
            return null;
        }

        public static object GetIndex(object target, object index)
        {
            object value = Unwrap(target);
            index = Unwrap(index);
            if (value == null)
            {
                throw new StatementTerminatingException(new ErrorRecord(
                    new RuntimeException("Cannot index into a null array."), "NullArray", ErrorCategory.InvalidOperation, null));
            }
            if (value is IDictionary dictionary)
            {
                if (index != null && dictionary.Contains(index))
                {
                    return dictionary[index];
                }
                if (index is string key)
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        if (entry.Key is string candidate && string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase))
                        {
                            return entry.Value;
                        }
                    }
                }
                return null;
            }
            if (value is PSObject bag)
            {
                return index is string propertyName ? bag.Properties[propertyName]?.Value : null;
            }
            if (value is string text)
            {
                int at = (int)Convert("int", index);
                if (at < 0)
                {
                    at += text.Length;
                }
                return at >= 0 && at < text.Length ? (object)text[at] : null;
            }
            if (IsEnumerableValue(value))
            {
                IList list = value as IList ?? ((IEnumerable)value).Cast<object>().ToList();
                // The index must convert to a single int, so slices such as $a[0,2] or $a[1..3],
                // which PowerShell supports, end in a cast error here.
                int at = (int)Convert("int", index);
                if (at < 0)
                {
                    at += list.Count;
                }
                return at >= 0 && at < list.Count ? list[at] : null;
            }
            int scalarIndex = (int)Convert("int", index);
            return scalarIndex == 0 || scalarIndex == -1 ? target : null;
        }

        // ---- casts --------------------------------------------------------------------------

        private static readonly HashSet<string> KnownTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "string", "system.string", "int", "int32", "system.int32", "long", "int64", "system.int64", "double",
            "system.double", "decimal", "bool", "boolean", "system.boolean", "switch", "object", "system.object",
            "psobject", "array", "object[]", "string[]", "int[]", "hashtable", "pscustomobject", "guid", "system.guid",
            "datetime", "system.datetime", "version", "system.version", "xml", "void", "char"
        };

        public static bool IsKnownType(string typeName)
        {
            return KnownTypes.Contains(typeName);
        }

        public static object Convert(string typeName, object value)
        {
            // Only the names in KnownTypes are accepted; other accelerators and .NET type names
            // that PowerShell resolves, such as [byte] or [regex], give a TypeNotFound error here.
            if (!IsKnownType(typeName))
            {
                throw new StatementTerminatingException(new ErrorRecord(
                    new RuntimeException("Unable to find type [" + typeName + "]."), "TypeNotFound", ErrorCategory.InvalidOperation, typeName));
            }
            object raw = Unwrap(value);
            try
            {
                switch (typeName.ToLowerInvariant())
                {
                    case "string":
                    case "system.string":
                        return ToStr(value);
                    case "object":
                    case "system.object":
                        return value;
                    case "psobject":
                        return value == null ? null : value as PSObject ?? new PSObject(value);
                    case "bool":
                    case "boolean":
                    case "system.boolean":
                    case "switch":
                        return IsTrue(value);
                    case "int":
                    case "int32":
                    case "system.int32":
                        // Strings are parsed only as plain decimal integers here, so [int]'1.5'
                        // and [int]'0x10' fail, where PowerShell gives 2 and 16.
                        return raw == null ? 0 : raw is string si ? int.Parse(si.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)
                            : System.Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                    case "long":
                    case "int64":
                    case "system.int64":
                        return raw == null ? 0L : raw is string sl ? long.Parse(sl.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)
                            : System.Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    case "double":
                    case "system.double":
                        return raw == null ? 0d : raw is string sd ? double.Parse(sd.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                            : System.Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                    case "decimal":
                        return raw == null ? 0m : raw is string sm ? decimal.Parse(sm.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                            : System.Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                    case "char":
                        return raw is string sc && sc.Length == 1 ? sc[0] : System.Convert.ToChar(raw, CultureInfo.InvariantCulture);
                    case "array":
                    case "object[]":
                        return raw == null ? null : IsEnumerableValue(raw) ? ((IEnumerable)raw).Cast<object>().ToArray() : new[] { value };
                    case "string[]":
                        return raw == null ? null : Enumerate(raw).Select(ToStr).ToArray();
                    case "int[]":
                        return raw == null ? null : Enumerate(raw).Select(item => (int)Convert("int", item)).ToArray();
                    case "hashtable":
                        // The result is a new case-insensitive copy even when the value already is
                        // a Hashtable, where PowerShell returns the same table, so changes made
                        // through the result do not reach the source.
                        if (raw is IDictionary source)
                        {
                            var table = new Hashtable(StringComparer.OrdinalIgnoreCase);
                            foreach (DictionaryEntry entry in source)
                            {
                                table[entry.Key] = entry.Value;
                            }
                            return table;
                        }
                        break;
                    case "pscustomobject":
                        if (raw is IDictionary properties)
                        {
                            // Properties follow the dictionary's enumeration order, which for a
                            // Hashtable need not be the written order, unlike PowerShell, which
                            // keeps the literal's order in [pscustomobject]@{...}.
                            var bag = new PSObject();
                            foreach (DictionaryEntry entry in properties)
                            {
                                bag.AddNoteProperty(ToStr(entry.Key), entry.Value);
                            }
                            return bag;
                        }
                        return value;
                    case "guid":
                    case "system.guid":
                        return raw is Guid g ? g : Guid.Parse(ToStr(raw));
                    case "datetime":
                    case "system.datetime":
                        return raw is DateTime d ? d : DateTime.Parse(ToStr(raw), CultureInfo.InvariantCulture);
                    case "version":
                    case "system.version":
                        return raw is Version v ? v : Version.Parse(ToStr(raw));
                    case "xml":
                    {
                        if (raw is XmlDocument existing)
                        {
                            return existing;
                        }
                        var document = new XmlDocument();
                        document.LoadXml(ToStr(raw));
                        return document;
                    }
                    case "void":
                        return null;
                }
            }
            catch (Exception e) when (!(e is StatementTerminatingException))
            {
                throw CastError(value, typeName, e.Message);
            }
            throw CastError(value, typeName, "The value is not of a convertible type.");
        }

        private static StatementTerminatingException CastError(object value, string typeName, string reason)
        {
            return new StatementTerminatingException(new ErrorRecord(
                new RuntimeException(string.Format(CultureInfo.InvariantCulture, "Cannot convert value \"{0}\" to type \"{1}\". Error: \"{2}\"",
                    ToStr(value), typeName, reason)),
                "InvalidCastConstructorException", ErrorCategory.InvalidArgument, value));
        }

        // ---- operators ----------------------------------------------------------------------

        public static object Compare(string op, object left, object right)
        {
            bool caseSensitive = false;
            if (op.Length > 2 && (op[0] == 'c' || op[0] == 'i') && !op.StartsWith("contains", StringComparison.Ordinal))
            {
                caseSensitive = op[0] == 'c';
                op = op.Substring(1);
            }
            StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            object l = Unwrap(left);
            object r = Unwrap(right);

            switch (op)
            {
                case "contains":
                case "notcontains":
                {
                    bool found = Enumerate(l).Any(item => AreEqual(item, r, comparison));
                    return op == "contains" ? found : !found;
                }
                case "in":
                case "notin":
                {
                    bool found = Enumerate(r).Any(item => AreEqual(item, l, comparison));
                    return op == "in" ? found : !found;
                }
            }

            if (IsEnumerableValue(l))
            {
                return ((IEnumerable)l).Cast<object>().Where(item => ScalarCompare(op, item, r, comparison)).ToArray();
            }
            return ScalarCompare(op, l, r, comparison);
        }

        private static bool ScalarCompare(string op, object left, object right, StringComparison comparison)
        {
            switch (op)
            {
                case "eq": return AreEqual(left, right, comparison);
                case "ne": return !AreEqual(left, right, comparison);
                case "gt": return Order(left, right, comparison) > 0;
                case "ge": return Order(left, right, comparison) >= 0;
                case "lt": return Order(left, right, comparison) < 0;
                case "le": return Order(left, right, comparison) <= 0;
                case "like": return WildcardMatch(ToStr(right), ToStr(left), comparison == StringComparison.Ordinal);
                case "notlike": return !WildcardMatch(ToStr(right), ToStr(left), comparison == StringComparison.Ordinal);
                // -match does not fill $Matches here, unlike PowerShell with a scalar left
                // operand.
                case "match":
                    return Regex.IsMatch(ToStr(left), ToStr(right), comparison == StringComparison.Ordinal ? RegexOptions.None : RegexOptions.IgnoreCase);
                case "notmatch":
                    return !Regex.IsMatch(ToStr(left), ToStr(right), comparison == StringComparison.Ordinal ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            // Every other operator ends here, so -replace, -split, -is, -isnot and arithmetic,
            // which PowerShell supports, throw InvalidOperationException instead.
            throw new InvalidOperationException("Unknown operator -" + op);
        }

        private static bool AreEqual(object left, object right, StringComparison comparison)
        {
            left = Unwrap(left);
            right = Unwrap(right);
            if (left == null)
            {
                return right == null;
            }
            if (right == null)
            {
                return false;
            }
            if (left is string text)
            {
                return string.Equals(text, ToStr(right), comparison);
            }
            if (IsNumeric(left))
            {
                return TryToDouble(right, out double number) && number == System.Convert.ToDouble(left, CultureInfo.InvariantCulture);
            }
            if (left is bool flag)
            {
                return flag == IsTrue(right);
            }
            return left.Equals(right) || string.Equals(ToStr(left), ToStr(right), comparison);
        }

        private static int Order(object left, object right, StringComparison comparison)
        {
            left = Unwrap(left);
            right = Unwrap(right);
            if (left != null && !(left is string) && TryToDouble(left, out double l) && TryToDouble(right, out double r))
            {
                return l.CompareTo(r);
            }
            if (left is IComparable comparable && right != null && left.GetType() == right.GetType())
            {
                return comparable.CompareTo(right);
            }
            return string.Compare(ToStr(left), ToStr(right), comparison);
        }

        public static bool HasWildcard(string pattern)
        {
            return pattern != null && pattern.IndexOfAny(new[] { '*', '?', '[' }) >= 0;
        }

        /// <summary>PowerShell wildcards: * any run, ? one character, [abc] one of a set.</summary>
        public static bool WildcardMatch(string pattern, string text, bool caseSensitive = false)
        {
            var regex = new System.Text.StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '*')
                {
                    regex.Append(".*");
                }
                else if (c == '?')
                {
                    regex.Append('.');
                }
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    int close = pattern.IndexOf(']', i + 1);
                    regex.Append('[').Append(pattern.Substring(i + 1, close - i - 1).Replace("\\", "\\\\")).Append(']');
                    i = close;
                }
                else if (c == '`' && i + 1 < pattern.Length)
                {
                    regex.Append(Regex.Escape(pattern[++i].ToString()));
                }
                else
                {
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            regex.Append('$');
            return Regex.IsMatch(text ?? string.Empty, regex.ToString(),
                (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Singleline);
        }
    }
}
