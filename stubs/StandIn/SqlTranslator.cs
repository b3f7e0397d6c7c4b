// Stand-in for the host platform: turns the host's SQL into SQLite's, only where SQLite lacks something.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Kingdee.BOS;
using Microsoft.Data.Sqlite;

namespace StandIn
{
    internal static class SqlTranslator
    {
        private static readonly Regex Dialect = new Regex(@"^\s*/\*\s*dialect\s*\*/\s*", RegexOptions.IgnoreCase);

        // table(fn_StrSplit(@P, ',', n)): the rows of a table-valued id parameter, in a column FID.
        private static readonly Regex StrSplit = new Regex(@"\btable\s*\(\s*fn_StrSplit\s*\(\s*([@:$]\w+)\s*,\s*'[^']*'\s*,\s*\d+\s*\)\s*\)", RegexOptions.IgnoreCase);

        public static string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }
            // In the host, SQL after the dialect marker is run as written and unmarked SQL is
            // translated from the host's own syntax; this stub only drops the marker and sends
            // every other text to SQLite unchanged, marked or not, apart from the fn_StrSplit
            // rewrite.
            sql = Dialect.Replace(sql, string.Empty);
            return StrSplit.Replace(sql, m => "(SELECT value AS FID FROM json_each(" + m.Groups[1].Value + "))");
        }

        // Table-valued parameters are bound as a JSON array (read by json_each).
        public static void Bind(SqliteCommand command, IEnumerable<SqlParam> parameters)
        {
            if (parameters == null)
            {
                return;
            }
            foreach (SqlParam parameter in parameters)
            {
                if (parameter == null || string.IsNullOrEmpty(parameter.Name))
                {
                    continue;
                }
                string name = "@:$".IndexOf(parameter.Name[0]) >= 0 ? parameter.Name : "@" + parameter.Name;
                object value;
                if (parameter.DbType == KDDbType.udt_inttable || parameter.DbType == KDDbType.udt_varchartable)
                {
                    value = ToJsonList(parameter.Value, parameter.DbType == KDDbType.udt_inttable);
                }
                else
                {
                    value = ToDb(parameter.Value);
                }
                if (command.Parameters.Contains(name))
                {
                    command.Parameters[name].Value = value;
                }
                else
                {
                    command.Parameters.AddWithValue(name, value);
                }
            }
        }

        private static string ToJsonList(object value, bool numbers)
        {
            List<object> items = new List<object>();
            IEnumerable list = value is string ? ((string)value).Split(',') : value as IEnumerable;
            if (list != null)
            {
                foreach (object item in list)
                {
                    if (item == null || item is DBNull)
                    {
                        continue;
                    }
                    items.Add(numbers ? (object)Convert.ToInt64(item, CultureInfo.InvariantCulture) : Convert.ToString(item, CultureInfo.InvariantCulture));
                }
            }
            else if (value != null)
            {
                items.Add(numbers ? (object)Convert.ToInt64(value, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return JsonSerializer.Serialize(items);
        }

        // A value as SQLite stores it: dates as text, decimals as reals, flags and enums as numbers.
        public static object ToDb(object value)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is decimal)
            {
                decimal number = (decimal)value;
                return number == decimal.Truncate(number) && Math.Abs(number) < long.MaxValue ? (object)(long)number : (double)number;
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is char)
            {
                return value.ToString();
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            return value;
        }

        // Splits SQL text at a separator outside quotes and brackets.
        public static List<string> SplitTopLevel(string text, char separator)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (c == separator && depth == 0)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts;
        }
    }
}
