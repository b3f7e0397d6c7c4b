// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.App.Data
{
    // SQL runs on the context's SQLite database (StandIn.Database); see StandIn.SqlTranslator for
    // what is translated.
    public static class DBUtils
    {
        private static long _sessionTableNumber;

        public static int Execute(Context ctx, string sql)
        {
            return StandIn.Database.Execute(ctx, sql, null);
        }

        // The in-memory database has one connection per database, so this runs on it too.
        public static int ExecuteWithNewCn(Context ctx, string sql, bool autoCommit)
        {
            return StandIn.Database.Execute(ctx, sql, null);
        }

        // The first column of the first row; defaultValue when there is no row or the value is NULL.
        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            DataTable table = StandIn.Database.Query(ctx, sql, paramList);
            if (table.Rows.Count == 0 || table.Columns.Count == 0 || table.Rows[0][0] == null || table.Rows[0][0] is DBNull)
            {
                return defaultValue;
            }
            return (T)StandIn.Database.ToType(table.Rows[0][0], typeof(T));
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            return StandIn.Database.Query(ctx, sql, paramList).CreateDataReader();
        }

        // Rows as DynamicObjects: of resultType when given (its properties filled from the columns of
        // the same names), else of a type with one property per column; names are read ignoring case.
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, DynamicObjectType resultType = null, IDictionary<string, Type> columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            if (commandType != CommandType.Text)
            {
                throw new NotSupportedException("The stand-in database runs SQL text only, not " + commandType + ".");
            }
            DataTable table = StandIn.Database.Query(ctx, sql, paramList);
            DynamicObjectType type = resultType;
            if (type == null)
            {
                type = new DynamicObjectType("QueryResult");
                foreach (DataColumn column in table.Columns)
                {
                    if (!type.Properties.ContainsKey(column.ColumnName))
                    {
                        type.Properties.Add(new DynamicProperty(column.ColumnName, ColumnType(columnTypes, column.ColumnName) ?? typeof(object)));
                    }
                }
            }
            DynamicObjectCollection rows = new DynamicObjectCollection(type);
            foreach (DataRow row in table.Rows)
            {
                DynamicObject item = new DynamicObject(type);
                foreach (DataColumn column in table.Columns)
                {
                    DynamicProperty property;
                    if (type.Properties.TryGetValue(column.ColumnName, out property)
                        && property.PropertyType != typeof(DynamicObject) && property.PropertyType != typeof(DynamicObjectCollection))
                    {
                        Type target = ColumnType(columnTypes, column.ColumnName) ?? property.PropertyType;
                        item[property] = StandIn.Database.ToType(row[column], target);
                    }
                }
                rows.Add(item);
            }
            return rows;
        }

        private static Type ColumnType(IDictionary<string, Type> columnTypes, string name)
        {
            if (columnTypes == null)
            {
                return null;
            }
            foreach (KeyValuePair<string, Type> pair in columnTypes)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        // Creates a table of its own for the session (name plus a number) and answers its name; the
        // enclosing SessionScope drops it if the caller does not.
        public static string CreateSessionTemplateTable(Context ctx, string tableName, string columns)
        {
            string name = string.Format(CultureInfo.InvariantCulture, "{0}_{1}", tableName, Interlocked.Increment(ref _sessionTableNumber));
            string definition = columns.Trim();
            if (!definition.StartsWith("(", StringComparison.Ordinal))
            {
                definition = "(" + definition + ")";
            }
            StandIn.Database.Execute(ctx, "CREATE TABLE " + name + " " + definition, null);
            SessionScope.Track(ctx, name);
            return name;
        }

        // Index names are per database in SQLite, so the index gets its table's name appended.
        public static void CreateSessionTemplateTableIndex(Context ctx, string indexSql)
        {
            string sql = Regex.Replace(indexSql, @"^\s*CREATE\s+(UNIQUE\s+)?INDEX\s+(\w+)\s+ON\s+(\w+)",
                m => string.Format("CREATE {0}INDEX IF NOT EXISTS {1}_{2} ON {2}", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value),
                RegexOptions.IgnoreCase);
            StandIn.Database.Execute(ctx, sql, null);
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return;
            }
            StandIn.Database.Execute(ctx, "DROP TABLE IF EXISTS " + StandIn.Database.Quote(tableName), null);
        }

        // Inserts the rows of the DataTable into the table named by its TableName, by column name.
        public static void BulkInserts(Context ctx, DataTable table)
        {
            StandIn.Database.BulkInsert(ctx, table);
        }
    }

    // Session tables created inside the scope and not dropped by the caller are dropped at its end.
    public class SessionScope : IDisposable
    {
        private static readonly AsyncLocal<SessionScope> _current = new AsyncLocal<SessionScope>();

        private readonly SessionScope _outer;

        private readonly List<KeyValuePair<Context, string>> _tables = new List<KeyValuePair<Context, string>>();

        public SessionScope()
        {
            _outer = _current.Value;
            _current.Value = this;
        }

        internal static void Track(Context ctx, string tableName)
        {
            SessionScope scope = _current.Value;
            if (scope != null)
            {
                lock (scope._tables)
                {
                    scope._tables.Add(new KeyValuePair<Context, string>(ctx, tableName));
                }
            }
        }

        public void Dispose()
        {
            if (_current.Value == this)
            {
                _current.Value = _outer;
            }
            List<KeyValuePair<Context, string>> tables;
            lock (_tables)
            {
                tables = _tables.ToList();
                _tables.Clear();
            }
            foreach (KeyValuePair<Context, string> table in tables)
            {
                DBUtils.DropSessionTemplateTable(table.Key, table.Value);
            }
        }
    }
}
