// Stand-in for the host platform: the view service, loading bills and base data from the form's tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace StandIn
{
    // The type asked for decides what is filled: its properties (and its entries' item types) are
    // matched by name to the form's fields and entities. The form is the one the type was built from,
    // or the form whose id is the type's name.
    public class ViewService : IViewService
    {
        // References are loaded this many levels deep (a bill's material, the material's unit, ...).
        private const int ReferenceDepth = 3;

        public DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type)
        {
            return new Loader(ctx).Load(type, pkValues, 0);
        }

        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            // The selectors argument is ignored in this stub: every field of the form's type is
            // loaded, where the host loads only the selected fields.
            BusinessInfo info = Info(formId);
            IEnumerable<string> filters = filter == null ? Enumerable.Empty<string>() : filter.Where(f => f != null).Select(f => f.FilterString);
            object[] ids = Ids(ctx, info, filters, null);
            return new Loader(ctx).Load(info.GetDynamicObjectType(), ids, 0);
        }

        public DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            // The filter may name any field of the form, so the whole form is queried even for a type
            // that holds only some of them.
            FormMetadata metadata = FormFiles.Load(type.Name);
            BusinessInfo info = metadata != null ? metadata.BusinessInfo : (para != null ? para.BusinessInfo : null) ?? FormFiles.BusinessInfoOf(type) ?? Info(type.Name);
            object[] ids = Ids(ctx, info, new[] { para == null ? null : para.FilterClauseWihtKey }, para == null ? null : para.OrderByClauseWihtKey);
            return new Loader(ctx).Load(type, ids, 0);
        }

        public DynamicObject LoadSingle(Context ctx, object pkValue, DynamicObjectType type, OperateOption option = null)
        {
            DynamicObject found = new Loader(ctx).Load(type, new[] { pkValue }, 0).FirstOrDefault();
            bool throwWhenNotFound = true;
            if (found == null && option != null)
            {
                option.TryGetVariableValue<bool>("ThrowExceptionWhenNotFind", ref throwWhenNotFound);
            }
            if (found == null && throwWhenNotFound)
            {
                throw new KDException("", string.Format(CultureInfo.InvariantCulture, "{0} has no row with the id {1}.", type.Name, pkValue));
            }
            return found;
        }

        private static BusinessInfo Info(string formId)
        {
            FormMetadata metadata = FormFiles.Load(formId);
            if (metadata == null)
            {
                throw new InvalidOperationException("The form " + formId + " has no form file in " + FormFiles.Folder + ".");
            }
            return metadata.BusinessInfo;
        }

        // The head ids of the rows that pass every filter (written with field keys), distinct, in order.
        private static object[] Ids(Context ctx, BusinessInfo info, IEnumerable<string> filters, string orderBy)
        {
            FormView view = new FormView(info);
            FormView.Output pk = view.Select(FormFiles.HeadOf(info).EntryPkFieldName);
            List<string> parts = filters.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => "(" + f + ")").ToList();
            DataTable table = Database.Query(ctx, view.Sql(new[] { pk }, string.Join(" AND ", parts), orderBy), null);
            return table.Rows.Cast<DataRow>().Select(r => r[0]).Where(v => v != null).Distinct().ToArray();
        }

        private sealed class Loader
        {
            private readonly Context ctx;

            private readonly Dictionary<Tuple<DynamicObjectType, string>, DynamicObject> loaded = new Dictionary<Tuple<DynamicObjectType, string>, DynamicObject>();

            public Loader(Context ctx)
            {
                this.ctx = ctx;
            }

            public DynamicObject[] Load(DynamicObjectType type, object[] pkValues, int depth)
            {
                if (type == null)
                {
                    throw new ArgumentNullException("type");
                }
                List<object> ids = (pkValues ?? new object[0]).Where(v => v != null && !(v is DBNull)).Distinct().ToList();
                BusinessInfo info = FormFiles.BusinessInfoOf(type);
                if (info == null)
                {
                    FormMetadata metadata = FormFiles.Load(type.Name);
                    if (metadata == null)
                    {
                        if (type.Properties.Count == 1 && type.Properties.ContainsKey("Id"))
                        {
                            // A reference to a form with no file: all that is known is its id.
                            return ids.Select(id => this.IdOnly(type, id)).ToArray();
                        }
                        throw new InvalidOperationException("The type " + type.Name + " names no form with a form file in " + FormFiles.Folder + ".");
                    }
                    info = metadata.BusinessInfo;
                }
                if (ids.Count == 0)
                {
                    return new DynamicObject[0];
                }
                Entity head = FormFiles.HeadOf(info);
                Type idType = type.Properties.ContainsKey("Id") ? type.Properties["Id"].PropertyType : typeof(long);
                List<object> keys = ids.Select(id => Database.ToType(id, idType)).ToList();
                Dictionary<string, DynamicObject> byId = this.Rows(info, head, type, head.EntryPkFieldName, keys, null, depth)
                    .ToDictionary(pair => Key(pair.Key["Id"]), pair => pair.Key);
                return keys.Select(Key).Where(byId.ContainsKey).Select(k => byId[k]).ToArray();
            }

            private DynamicObject IdOnly(DynamicObjectType type, object id)
            {
                DynamicObject value = new DynamicObject(type);
                value["Id"] = Database.ToType(id, type.Properties["Id"].PropertyType);
                return value;
            }

            // Reads the rows of an entity whose column `link` holds one of the ids and fills objects of
            // the type; a child row is added to the collection of its parent's object (owners, by id).
            // Then the entity's own entries, sub-entries and links.
            private List<KeyValuePair<DynamicObject, DataRow>> Rows(BusinessInfo info, Entity entity, DynamicObjectType type, string link, List<object> ids,
                Dictionary<string, DynamicObjectCollection> owners, int depth)
            {
                string seq = Database.SeqColumn(entity);
                string pk = entity.EntryPkFieldName ?? link;
                string sql = "SELECT * FROM " + Database.Quote(entity.TableName) + " WHERE " + Database.Quote(link) + " IN (SELECT value FROM json_each(@ids))"
                    + " ORDER BY " + (seq != null ? Database.Quote(seq) + ", " : string.Empty) + Database.Quote(pk);
                KDDbType listType = ids.All(i => i is string) ? KDDbType.udt_varchartable : KDDbType.udt_inttable;
                DataTable table = Database.Query(this.ctx, sql, new[] { new SqlParam("@ids", listType, ids) });
                List<KeyValuePair<DynamicObject, DataRow>> rows = new List<KeyValuePair<DynamicObject, DataRow>>();
                foreach (DataRow row in table.Rows)
                {
                    DynamicObjectCollection owner = null;
                    if (owners != null && !owners.TryGetValue(Key(Cell(row, link)), out owner))
                    {
                        continue;
                    }
                    DynamicObject item = new DynamicObject(type);
                    if (type.Properties.ContainsKey("Id"))
                    {
                        item["Id"] = Database.ToType(Cell(row, pk), type.Properties["Id"].PropertyType);
                    }
                    if (owner != null)
                    {
                        owner.Add(item);
                    }
                    else
                    {
                        // Registered before its references are read, so a reference back to it finds it.
                        this.loaded[Tuple.Create(type, Key(item["Id"]))] = item;
                    }
                    rows.Add(new KeyValuePair<DynamicObject, DataRow>(item, row));
                }
                foreach (KeyValuePair<DynamicObject, DataRow> pair in rows)
                {
                    this.Fill(entity, pair.Key, pair.Value, seq, depth);
                }
                if (rows.Count > 0 && entity.EntryPkFieldName != null)
                {
                    foreach (Entity child in info.Entrys.Where(e => FormFiles.ParentOf(info, e) == entity && !string.IsNullOrEmpty(e.TableName)))
                    {
                        this.Children(info, entity, child, rows, depth);
                    }
                }
                return rows;
            }

            // A child entity's rows go into the collection named by its EntryName, when the parent's
            // type has that collection.
            private void Children(BusinessInfo info, Entity entity, Entity child, List<KeyValuePair<DynamicObject, DataRow>> parents, int depth)
            {
                DynamicProperty collection;
                if (child.EntryName == null || !parents[0].Key.DynamicObjectType.Properties.TryGetValue(child.EntryName, out collection)
                    || collection.PropertyType != typeof(DynamicObjectCollection) || collection.ComplexPropertyType == null)
                {
                    return;
                }
                Dictionary<string, DynamicObjectCollection> owners = new Dictionary<string, DynamicObjectCollection>();
                foreach (KeyValuePair<DynamicObject, DataRow> parent in parents)
                {
                    object id = Cell(parent.Value, entity.EntryPkFieldName);
                    if (id != null)
                    {
                        owners[Key(id)] = (DynamicObjectCollection)parent.Key[collection];
                    }
                }
                List<object> ids = parents.Select(p => Cell(p.Value, entity.EntryPkFieldName)).Where(v => v != null).Distinct().ToList();
                if (ids.Count > 0)
                {
                    this.Rows(info, child, collection.ComplexPropertyType, entity.EntryPkFieldName, ids, owners, depth);
                }
            }

            private void Fill(Entity entity, DynamicObject item, DataRow row, string seq, int depth)
            {
                DynamicObjectType type = item.DynamicObjectType;
                DynamicProperty property;
                if (seq != null && type.Properties.TryGetValue("Seq", out property) && row.Table.Columns.Contains(seq))
                {
                    item[property] = Database.ToType(row[seq], property.PropertyType);
                }
                foreach (Field field in entity.Fields)
                {
                    if (string.IsNullOrEmpty(field.FieldName) || !row.Table.Columns.Contains(field.FieldName)
                        || !type.Properties.TryGetValue(field.PropertyName, out property))
                    {
                        continue;
                    }
                    object value = Cell(row, field.FieldName);
                    BaseDataField baseData = field as BaseDataField;
                    if (baseData == null)
                    {
                        if (property.PropertyType != typeof(DynamicObject) && property.PropertyType != typeof(DynamicObjectCollection))
                        {
                            item[property] = Database.ToType(value, property.PropertyType);
                        }
                        continue;
                    }
                    if (property.PropertyType != typeof(DynamicObject))
                    {
                        // Several references in one field are kept by the host in a table of their own.
                        continue;
                    }
                    DynamicProperty idProperty;
                    Type idType = type.Properties.TryGetValue(field.PropertyName + "_Id", out idProperty) ? idProperty.PropertyType
                        : baseData.RefIDDynamicProperty != null ? baseData.RefIDDynamicProperty.PropertyType : typeof(long);
                    object id = Database.ToType(value, idType);
                    if (idProperty != null)
                    {
                        item[idProperty] = id;
                    }
                    DynamicObject reference = null;
                    string idText = Convert.ToString(id, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(idText) && idText != "0" && depth < ReferenceDepth && property.ComplexPropertyType != null)
                    {
                        reference = this.Reference(property.ComplexPropertyType, id, depth + 1);
                    }
                    item[property] = reference;
                    LotField lot = field as LotField;
                    DynamicProperty text;
                    if (lot != null && lot.TextDynamicProperty != null && type.Properties.TryGetValue(lot.TextDynamicProperty.Name, out text))
                    {
                        item[text] = reference == null || lot.NumberProperty == null ? null : lot.GetRefPropertyValue(reference, lot.NumberProperty.Key);
                    }
                }
            }

            private DynamicObject Reference(DynamicObjectType type, object id, int depth)
            {
                DynamicObject value;
                Tuple<DynamicObjectType, string> key = Tuple.Create(type, Key(id));
                if (!this.loaded.TryGetValue(key, out value))
                {
                    value = this.Load(type, new[] { id }, depth).FirstOrDefault();
                    this.loaded[key] = value;
                }
                return value;
            }

            private static object Cell(DataRow row, string column)
            {
                object value = row.Table.Columns.Contains(column) ? row[column] : null;
                return value is DBNull ? null : value;
            }

            private static string Key(object id)
            {
                return Convert.ToString(id, CultureInfo.InvariantCulture);
            }
        }
    }
}
