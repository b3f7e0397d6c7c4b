// Stand-in for the host platform: the query service, SQL built from the form's metadata.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace StandIn
{
    // Rows named by the selected keys, a dot written as '_' ("FMaterialId.FNumber" -> "FMaterialId_FNumber").
    // IsShowApproved and IsShowUsed add nothing: the filter says what the caller wants.
    public class QueryService : IQueryService
    {
        public DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null)
        {
            BusinessInfo info = para.BusinessInfo;
            if (info == null)
            {
                FormMetadata metadata = FormFiles.Load(para.FormId);
                if (metadata == null)
                {
                    // Form metadata comes only from form files in FormFiles.Folder in this stub,
                    // so a form with no file throws here instead of being read from the host's own
                    // metadata store.
                    throw new InvalidOperationException("The query names the form " + para.FormId + ", which has no form file in " + FormFiles.Folder + ".");
                }
                info = metadata.BusinessInfo;
            }
            FormView view = new FormView(info);
            List<string> keys = para.SelectItems == null ? new List<string>() : para.SelectItems.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Key)).Select(s => s.Key.Trim()).ToList();
            if (keys.Count == 0)
            {
                Entity head = FormFiles.HeadOf(info);
                keys.Add(head.EntryPkFieldName);
                keys.AddRange(head.Fields.Where(f => !string.IsNullOrEmpty(f.FieldName)).Select(f => f.Key));
            }
            List<FormView.Output> outputs = new List<FormView.Output>();
            foreach (string key in keys)
            {
                FormView.Output output = view.Select(key);
                if (!outputs.Any(o => string.Equals(o.Name, output.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    outputs.Add(output);
                }
            }
            string sql = view.Sql(outputs, para.FilterClauseWihtKey, para.OrderByClauseWihtKey);
            DataTable table = Database.Query(ctx, sql, paramList);

            DynamicObjectType type = new DynamicObjectType(info.GetForm().Id);
            foreach (FormView.Output output in outputs)
            {
                type.Properties.Add(new DynamicProperty(output.Name, output.Type ?? typeof(object)));
            }
            DynamicObjectCollection rows = new DynamicObjectCollection(type);
            foreach (DataRow row in table.Rows)
            {
                DynamicObject item = new DynamicObject(type);
                for (int i = 0; i < outputs.Count; i++)
                {
                    item[outputs[i].Name] = Database.ToType(row[i], outputs[i].Type);
                }
                rows.Add(item);
            }
            return rows;
        }
    }

    // A form's tables as one flat row set, one column per field key (and per column name, entity pk
    // and seq key), so a filter written with field keys runs as it is. Only the entities whose names
    // the texts use are joined; "X.Y" of a reference field X joins X's form and reads its field Y.
    internal sealed class FormView
    {
        public sealed class Output
        {
            public string Name { get; set; }

            public string Column { get; set; }

            public Type Type { get; set; }
        }

        private sealed class Column
        {
            public Entity Entity { get; set; }

            public string Expression { get; set; }

            public Type Type { get; set; }
        }

        private readonly BusinessInfo info;

        private readonly Dictionary<Entity, string> aliases = new Dictionary<Entity, string>();

        private readonly Dictionary<string, Column> columns = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<Entity> used = new HashSet<Entity>();

        private readonly List<string> referenceJoins = new List<string>();

        public FormView(BusinessInfo info)
        {
            this.info = info;
            Entity head = FormFiles.HeadOf(info);
            if (string.IsNullOrEmpty(head.TableName))
            {
                throw new InvalidOperationException("Form " + info.GetForm().Id + " has no head table.");
            }
            used.Add(head);
            // A name two entities share (an entry pk and a sub-head pk) means the one ranked first.
            foreach (Entity entity in info.Entrys.Where(e => !string.IsNullOrEmpty(e.TableName)).OrderBy(Rank))
            {
                string alias = "t" + aliases.Count;
                aliases[entity] = alias;
                Type pkType = entity is HeadEntity && entity.DynamicObjectType != null ? entity.DynamicObjectType.Properties["Id"].PropertyType : typeof(long);
                this.Add(entity.EntryPkFieldName, entity, entity.EntryPkFieldName, pkType);
                this.Add(entity.SeqFieldKey, entity, Database.SeqColumn(entity), typeof(int));
                // The conversion's flat source rows name an entry's pk and seq "<entity key>_<name>".
                if (!(entity is HeadEntity))
                {
                    this.Add(entity.Key + "_" + entity.EntryPkFieldName, entity, entity.EntryPkFieldName, pkType);
                    this.Add(string.IsNullOrEmpty(entity.SeqFieldKey) ? null : entity.Key + "_" + entity.SeqFieldKey, entity, Database.SeqColumn(entity), typeof(int));
                }
                foreach (Field field in entity.Fields.Where(f => !string.IsNullOrEmpty(f.FieldName)))
                {
                    this.Add(field.Key, entity, field.FieldName, ValueType(field));
                    this.Add(field.FieldName, entity, field.FieldName, ValueType(field));
                }
            }
        }

        private static int Rank(Entity entity)
        {
            return entity is HeadEntity ? 0 : entity is SubEntryEntity ? 2 : entity is SubHeadEntity ? 3 : entity is LinkEntity ? 4 : 1;
        }

        private void Add(string name, Entity entity, string column, Type type)
        {
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(column) && !columns.ContainsKey(name))
            {
                columns[name] = new Column { Entity = entity, Expression = aliases[entity] + "." + Database.Quote(column), Type = type };
            }
        }

        // The type a field's column is read as: the id type for a reference.
        internal static Type ValueType(Field field)
        {
            BaseDataField baseData = field as BaseDataField;
            if (baseData != null && baseData.RefIDDynamicProperty != null)
            {
                return baseData.RefIDDynamicProperty.PropertyType;
            }
            if (field.DynamicProperty != null && field.DynamicProperty.PropertyType != typeof(DynamicObject)
                && field.DynamicProperty.PropertyType != typeof(DynamicObjectCollection))
            {
                return field.DynamicProperty.PropertyType;
            }
            return field.ValueType;
        }

        public Output Select(string key)
        {
            string name = this.Use(key).Trim();
            Column column;
            if (!columns.TryGetValue(name, out column))
            {
                throw new InvalidOperationException("Form " + info.GetForm().Id + " has no field or column " + key + " to select.");
            }
            return new Output { Name = key.Replace('.', '_'), Column = name, Type = column.Type };
        }

        public string Sql(IEnumerable<Output> outputs, string filter, string orderBy)
        {
            string where = this.Use(filter);
            string order = this.Use(orderBy);
            StringBuilder sql = new StringBuilder("SELECT ");
            sql.Append(string.Join(", ", outputs.Select(o => "v." + Database.Quote(o.Column))));
            sql.Append(" FROM (").Append(this.Inner()).Append(") v");
            if (!string.IsNullOrWhiteSpace(where))
            {
                sql.Append(" WHERE ").Append(where);
            }
            if (!string.IsNullOrWhiteSpace(order))
            {
                sql.Append(" ORDER BY ").Append(order);
            }
            return sql.ToString();
        }

        private string Inner()
        {
            foreach (Entity entity in used.ToList())
            {
                for (Entity parent = FormFiles.ParentOf(info, entity); parent != null; parent = FormFiles.ParentOf(info, parent))
                {
                    used.Add(parent);
                }
            }
            Entity head = FormFiles.HeadOf(info);
            StringBuilder sql = new StringBuilder("SELECT ");
            sql.Append(string.Join(", ", columns.Where(c => used.Contains(c.Value.Entity) || c.Value.Entity == null)
                .Select(c => c.Value.Expression + " AS " + Database.Quote(c.Key))));
            sql.Append(" FROM ").Append(Database.Quote(head.TableName)).Append(' ').Append(aliases[head]);
            foreach (Entity entity in used.Where(e => e != head && aliases.ContainsKey(e)).OrderBy(Depth))
            {
                Entity parent = FormFiles.ParentOf(info, entity);
                string link = Database.Quote(parent.EntryPkFieldName);
                sql.Append(" LEFT JOIN ").Append(Database.Quote(entity.TableName)).Append(' ').Append(aliases[entity])
                    .Append(" ON ").Append(aliases[entity]).Append('.').Append(link).Append(" = ").Append(aliases[parent]).Append('.').Append(link);
            }
            foreach (string join in referenceJoins)
            {
                sql.Append(join);
            }
            return sql.ToString();
        }

        private int Depth(Entity entity)
        {
            int depth = 0;
            for (Entity parent = FormFiles.ParentOf(info, entity); parent != null; parent = FormFiles.ParentOf(info, parent))
            {
                depth++;
            }
            return depth;
        }

        // Notes the entities a text names and writes "X.Y" of a reference field X as the column X_Y.
        public string Use(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int start = i;
                if (c == '\'' || c == '"' || c == '[')
                {
                    // A quoted literal or name is copied as it is ('' inside a literal stays in it).
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] != close)
                        {
                            i++;
                        }
                        else if (close != ']' && i + 1 < text.Length && text[i + 1] == close)
                        {
                            i += 2;
                        }
                        else
                        {
                            i++;
                            break;
                        }
                    }
                    result.Append(text, start, i - start);
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '$' || c == ':')
                {
                    i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || (text[i] == '.' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))))
                    {
                        i++;
                    }
                    string token = text.Substring(start, i - start);
                    result.Append(char.IsLetter(c) || c == '_' ? this.Identifier(token) : token);
                }
                else if (char.IsDigit(c))
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }
                    result.Append(text, start, i - start);
                }
                else
                {
                    result.Append(c);
                    i++;
                }
            }
            return result.ToString();
        }

        private string Identifier(string token)
        {
            Column column;
            int dot = token.IndexOf('.');
            if (dot < 0)
            {
                if (columns.TryGetValue(token, out column) && column.Entity != null)
                {
                    used.Add(column.Entity);
                }
                return token;
            }
            BaseDataField field = info.GetField(token.Substring(0, dot)) as BaseDataField;
            if (field == null || !aliases.ContainsKey(field.Entity))
            {
                return token;
            }
            string name = token.Replace('.', '_');
            if (!columns.ContainsKey(name))
            {
                columns[name] = this.ReferenceColumn(field, token.Substring(dot + 1));
            }
            used.Add(field.Entity);
            return name;
        }

        private Column ReferenceColumn(BaseDataField field, string key)
        {
            FormMetadata refForm = field.LookUpObject == null ? null : FormFiles.Load(field.LookUpObject.FormId);
            if (refForm == null)
            {
                throw new InvalidOperationException("Form " + info.GetForm().Id + ": the field " + field.Key + " refers to a form with no form file ("
                    + (field.LookUpObject == null ? "no LookUp" : field.LookUpObject.FormId) + "), so " + field.Key + "." + key + " cannot be read.");
            }
            BusinessInfo refInfo = refForm.BusinessInfo;
            Entity refHead = FormFiles.HeadOf(refInfo);
            string alias = "r" + referenceJoins.Count;
            string pk = Database.Quote(refHead.EntryPkFieldName);
            referenceJoins.Add(" LEFT JOIN " + Database.Quote(refHead.TableName) + " " + alias + " ON " + alias + "." + pk + " = "
                + aliases[field.Entity] + "." + Database.Quote(field.FieldName));
            Field refField = refInfo.GetField(key)
                ?? refInfo.GetFieldList().FirstOrDefault(f => string.Equals(f.FieldName, key, StringComparison.OrdinalIgnoreCase));
            if (refField == null)
            {
                bool isPk = string.Equals(key, refHead.EntryPkFieldName, StringComparison.OrdinalIgnoreCase);
                return new Column { Expression = alias + "." + Database.Quote(key), Type = isPk ? typeof(long) : null };
            }
            string table = alias;
            if (!(refField.Entity is HeadEntity))
            {
                // A field of a sub-head (or entry) of the referenced form: its table joined by the head pk.
                table = "r" + referenceJoins.Count + "x";
                referenceJoins.Add(" LEFT JOIN " + Database.Quote(refField.Entity.TableName) + " " + table + " ON " + table + "." + pk + " = " + alias + "." + pk);
            }
            return new Column { Expression = table + "." + Database.Quote(refField.FieldName), Type = ValueType(refField) };
        }
    }
}
