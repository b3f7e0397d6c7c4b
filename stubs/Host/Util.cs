// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Util
{
    public class HotUpdateAttribute : Attribute
    {
    }

    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(this object obj)
        {
            if (obj == null || obj is DBNull)
            {
                return true;
            }
            string text = obj as string;
            return text != null && text.Length == 0;
        }

        public static bool IsNullOrEmptyOrWhiteSpace(object obj)
        {
            if (obj == null || obj is DBNull)
            {
                return true;
            }
            return string.IsNullOrWhiteSpace(Convert.ToString(obj, CultureInfo.InvariantCulture));
        }

        // A key is empty when it is missing, blank or zero.
        public static bool IsEmptyPrimaryKey(object pkValue)
        {
            if (IsNullOrEmptyOrWhiteSpace(pkValue))
            {
                return true;
            }
            return Convert.ToString(pkValue, CultureInfo.InvariantCulture).Trim() == "0";
        }

        public static object CreateCopy(object obj)
        {
            if (obj == null)
            {
                return null;
            }
            DynamicObject dataEntity = obj as DynamicObject;
            if (dataEntity != null)
            {
                return dataEntity.Copy();
            }
            DynamicObjectCollection rows = obj as DynamicObjectCollection;
            if (rows != null)
            {
                return rows.Copy(null);
            }
            if (obj is string || obj.GetType().IsValueType)
            {
                return obj;
            }
            throw new NotSupportedException("Cannot copy an object of type " + obj.GetType().FullName + ".");
        }

        public static string Object2String(object obj)
        {
            if (obj == null || obj is DBNull)
            {
                return string.Empty;
            }
            return Convert.ToString(obj, CultureInfo.InvariantCulture);
        }

        public static int Object2Int(object obj, int defValue)
        {
            if (obj == null || obj is DBNull)
            {
                return defValue;
            }
            try
            {
                return Convert.ToInt32(obj, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defValue;
            }
        }

        // Converts a stored value to the type a caller asks for (a long id stored as int, a
        // one-letter status as char, an enum from its number or name).
        internal static T ConvertTo<T>(object value)
        {
            if (value is T)
            {
                return (T)value;
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                string text = value as string;
                return (T)(text != null ? Enum.Parse(type, text, true) : Enum.ToObject(type, value));
            }
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEmpty(string text)
        {
            return string.IsNullOrEmpty(text);
        }

        // The id-list subquery the project writes by hand elsewhere: FID rows from the
        // table-valued parameter; valueType is fn_StrSplit's third argument (1 numbers, 2 strings).
        public static string GetSqlWithCardinality(int count, string paramName, int valueType, bool withBrackets)
        {
            string sql = string.Format("SELECT /*+ cardinality(b {0})*/ FID FROM table(fn_StrSplit({1}, ',', {2})) b", count, paramName, valueType);
            return withBrackets ? "(" + sql + ")" : sql;
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty(IEnumerable list)
        {
            if (list == null)
            {
                return true;
            }
            IEnumerator enumerator = list.GetEnumerator();
            return !enumerator.MoveNext();
        }
    }
}
