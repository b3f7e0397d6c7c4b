// Stand-in for the host platform: the database, one in-memory SQLite database per Context.DBId.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Microsoft.Data.Sqlite;

namespace StandIn
{
    public static class Database
    {
        private static readonly object Sync = new object();

        private static readonly Dictionary<string, SqliteConnection> Connections = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);

        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?([\w\[\]""]+)\s*\((.*)\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // The connection stays open for the process, which keeps the in-memory database alive.
        public static SqliteConnection Connection(Context ctx)
        {
            string id = ctx == null || string.IsNullOrEmpty(ctx.DBId) ? "default" : ctx.DBId;
            lock (Sync)
            {
                SqliteConnection connection;
                if (!Connections.TryGetValue(id, out connection))
                {
                    SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
                    {
                        DataSource = "standin_" + Uri.EscapeDataString(id),
                        Mode = SqliteOpenMode.Memory,
                        Cache = SqliteCacheMode.Shared
                    };
                    connection = new SqliteConnection(builder.ToString());
                    connection.Open();
                    Connections[id] = connection;
                }
                return connection;
            }
        }

        // Closes the database of ctx.DBId; its data is gone afterwards.
        public static void Close(Context ctx)
        {
            string id = ctx == null || string.IsNullOrEmpty(ctx.DBId) ? "default" : ctx.DBId;
            lock (Sync)
            {
                SqliteConnection connection;
                if (Connections.TryGetValue(id, out connection))
                {
                    Connections.Remove(id);
                    lock (connection)
                    {
                        connection.Dispose();
                    }
                }
            }
        }

        // One table per entity of every form file (pk, parent id, seq, one column per field), then the
        // tables of every *.schema.sql beside the program. Tables already there get the missing columns.
        public static void CreateTables(Context ctx)
        {
            Dictionary<string, List<KeyValuePair<string, string>>> tables = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (string formId in FormFiles.FormIds())
            {
                FormMetadata metadata = FormFiles.Load(formId);
                if (metadata != null)
                {
                    AddFormTables(metadata.BusinessInfo, tables);
                }
            }
            foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> table in tables)
            {
                EnsureTable(ctx, table.Key, table.Value);
            }
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.schema.sql").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                RunSchema(ctx, File.ReadAllText(path));
            }
        }

        private static void AddFormTables(BusinessInfo info, Dictionary<string, List<KeyValuePair<string, string>>> tables)
        {
            foreach (Entity entity in info.Entrys)
            {
                if (string.IsNullOrEmpty(entity.TableName))
                {
                    continue;
                }
                List<KeyValuePair<string, string>> columns;
                if (!tables.TryGetValue(entity.TableName, out columns))
                {
                    columns = new List<KeyValuePair<string, string>>();
                    tables[entity.TableName] = columns;
                }
                Entity parent = FormFiles.ParentOf(info, entity);
                string pkType = entity is HeadEntity && entity.DynamicObjectType != null
                    && entity.DynamicObjectType.Properties["Id"].PropertyType == typeof(string) ? "TEXT" : "INTEGER";
                AddColumn(columns, entity.EntryPkFieldName, pkType);
                if (parent != null)
                {
                    AddColumn(columns, parent.EntryPkFieldName, "INTEGER");
                }
                AddColumn(columns, SeqColumn(entity), "INTEGER");
                foreach (Field field in entity.Fields)
                {
                    AddColumn(columns, field.FieldName, ColumnType(field));
                }
            }
        }

        private static void AddColumn(List<KeyValuePair<string, string>> columns, string name, string type)
        {
            if (!string.IsNullOrEmpty(name) && !columns.Any(c => string.Equals(c.Key, name, StringComparison.OrdinalIgnoreCase)))
            {
                columns.Add(new KeyValuePair<string, string>(name, type));
            }
        }

        // The column of an entity's "Seq": the column of the field named by SeqFieldKey, else that key.
        internal static string SeqColumn(Entity entity)
        {
            if (string.IsNullOrEmpty(entity.SeqFieldKey))
            {
                return null;
            }
            Field field = entity.Fields.FirstOrDefault(f => string.Equals(f.Key, entity.SeqFieldKey, StringComparison.OrdinalIgnoreCase));
            return field != null && !string.IsNullOrEmpty(field.FieldName) ? field.FieldName : entity.SeqFieldKey;
        }

        // The declared type gives the column's affinity, so '1' and 1 compare equal and values read
        // back as the host's types (see Value).
        private static string ColumnType(Field field)
        {
            BaseDataField baseData = field as BaseDataField;
            Type type = baseData != null && baseData.RefIDDynamicProperty != null ? baseData.RefIDDynamicProperty.PropertyType
                : field.DynamicProperty != null ? field.DynamicProperty.PropertyType : field.ValueType;
            type = type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(bool))
            {
                return "INTEGER";
            }
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
            {
                return "DECIMAL";
            }
            if (type == typeof(DateTime))
            {
                return "DATETIME";
            }
            return "TEXT";
        }

        // createSql (null: built from the columns) creates the table when it is not there yet.
        private static void EnsureTable(Context ctx, string table, List<KeyValuePair<string, string>> columns, string createSql = null)
        {
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in Query(ctx, "PRAGMA table_info(" + Quote(table) + ")", null).Rows)
            {
                existing.Add(Convert.ToString(row["name"], CultureInfo.InvariantCulture));
            }
            if (existing.Count == 0)
            {
                Execute(ctx, createSql ?? "CREATE TABLE " + Quote(table) + " (" + string.Join(", ", columns.Select(c => Quote(c.Key) + " " + c.Value)) + ")", null);
                return;
            }
            foreach (KeyValuePair<string, string> column in columns.Where(c => !existing.Contains(c.Key)))
            {
                Execute(ctx, "ALTER TABLE " + Quote(table) + " ADD COLUMN " + Quote(column.Key) + " " + column.Value, null);
            }
        }

        // Runs a schema file statement by statement; a CREATE TABLE of a table that exists (a form's)
        // adds its missing columns instead.
        private static void RunSchema(Context ctx, string text)
        {
            // The comments go first: an apostrophe in one would read as a quote when the text is split.
            foreach (string statement in SqlTranslator.SplitTopLevel(Regex.Replace(text, @"--[^\n]*", string.Empty), ';'))
            {
                string sql = statement.Trim();
                if (sql.Length == 0)
                {
                    continue;
                }
                Match match = CreateTable.Match(sql);
                if (!match.Success)
                {
                    Execute(ctx, sql, null);
                    continue;
                }
                List<KeyValuePair<string, string>> columns = new List<KeyValuePair<string, string>>();
                foreach (string definition in SqlTranslator.SplitTopLevel(match.Groups[2].Value, ','))
                {
                    string[] parts = definition.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0 || Regex.IsMatch(parts[0], "^(PRIMARY|UNIQUE|CONSTRAINT|CHECK|FOREIGN)$", RegexOptions.IgnoreCase))
                    {
                        continue;
                    }
                    string type = parts.Length > 1 ? Regex.Match(parts[1], @"^\w+(\s*\([^)]*\))?").Value : string.Empty;
                    columns.Add(new KeyValuePair<string, string>(parts[0].Trim('[', ']', '"'), type));
                }
                EnsureTable(ctx, match.Groups[1].Value.Trim('[', ']', '"'), columns, sql);
            }
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        // Runs a statement (or several) and answers the rows changed.
        internal static int Execute(Context ctx, string sql, IEnumerable<SqlParam> parameters)
        {
            SqliteConnection connection = Connection(ctx);
            lock (connection)
            {
                using (SqliteCommand command = Command(connection, sql, parameters))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        // Reads all rows at once, so no reader stays open on the shared connection; values have the
        // host's types (see Value).
        internal static DataTable Query(Context ctx, string sql, IEnumerable<SqlParam> parameters)
        {
            SqliteConnection connection = Connection(ctx);
            lock (connection)
            {
                using (SqliteCommand command = Command(connection, sql, parameters))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    DataTable table = new DataTable();
                    table.Locale = CultureInfo.InvariantCulture;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        string unique = name;
                        for (int n = 1; table.Columns.Contains(unique); n++)
                        {
                            unique = name + n.ToString(CultureInfo.InvariantCulture);
                        }
                        table.Columns.Add(unique, typeof(object));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = Value(reader.GetValue(i), reader.GetDataTypeName(i));
                        }
                        table.Rows.Add(values);
                    }
                    return table;
                }
            }
        }

        // Inserts the rows of a DataTable into the table of its TableName, by column name.
        internal static void BulkInsert(Context ctx, DataTable data)
        {
            if (data == null || data.Rows.Count == 0)
            {
                return;
            }
            List<DataColumn> columns = data.Columns.Cast<DataColumn>().ToList();
            string sql = "INSERT INTO " + Quote(data.TableName) + " (" + string.Join(", ", columns.Select(c => Quote(c.ColumnName)))
                + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i.ToString(CultureInfo.InvariantCulture))) + ")";
            SqliteConnection connection = Connection(ctx);
            lock (connection)
            {
                using (SqliteTransaction transaction = connection.BeginTransaction())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Transaction = transaction;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        command.Parameters.Add(new SqliteParameter("@p" + i.ToString(CultureInfo.InvariantCulture), null));
                    }
                    foreach (DataRow row in data.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted)
                        {
                            continue;
                        }
                        for (int i = 0; i < columns.Count; i++)
                        {
                            command.Parameters[i].Value = SqlTranslator.ToDb(row[i]);
                        }
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<SqlParam> parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = SqlTranslator.Translate(sql);
            SqlTranslator.Bind(command, parameters);
            return command;
        }

        // SQLite's values as the host's: decimals for decimal columns and any real, dates for date
        // columns, null for NULL.
        private static object Value(object value, string declaredType)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            string type = (declaredType ?? string.Empty).ToUpperInvariant();
            if (value is double)
            {
                return (decimal)(double)value;
            }
            if (value is long && (type.StartsWith("DEC", StringComparison.Ordinal) || type.StartsWith("NUM", StringComparison.Ordinal) || type.Contains("MONEY")))
            {
                return (decimal)(long)value;
            }
            string text = value as string;
            DateTime date;
            if (text != null && type.StartsWith("DATE", StringComparison.Ordinal)
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return value;
        }

        // Converts a value read from the database to a property's or caller's type.
        internal static object ToType(object value, Type type)
        {
            if (type == null || type == typeof(object))
            {
                return value is DBNull ? null : value;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            string text = value as string;
            if (target == typeof(string))
            {
                return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (target == typeof(bool))
            {
                return text != null ? text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0;
            }
            if (target == typeof(DateTime) && text != null)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            if (target == typeof(char))
            {
                string chars = Convert.ToString(value, CultureInfo.InvariantCulture);
                return chars.Length > 0 ? chars[0] : default(char);
            }
            if (target.IsEnum)
            {
                return text != null ? Enum.Parse(target, text, true) : Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (text != null && text.Trim().Length == 0 && target.IsPrimitive)
            {
                return Activator.CreateInstance(target);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
