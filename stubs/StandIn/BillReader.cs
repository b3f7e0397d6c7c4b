// Stand-in for the host platform: turns a bill given as JSON into a DynamicObject of its form's types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace StandIn
{
    public static class BillReader
    {
        // JSON properties are matched to PropertyNames ignoring case: fields, "Id", "Seq", entries (by
        // EntryName, an array of rows; a sub-head also as one object). A reference is given by its id
        // (loaded through IViewService) or as an object of the referenced form's properties.
        public static DynamicObject Read(Context ctx, BusinessInfo info, JsonElement bill)
        {
            Reader reader = new Reader(ctx);
            DynamicObject head = new DynamicObject(info.GetDynamicObjectType());
            reader.ReadRow(info, FormFiles.HeadOf(info), head, bill);
            return head;
        }

        private class Reader
        {
            private readonly References references;

            public Reader(Context ctx)
            {
                this.references = new References(ctx);
            }

            public void ReadRow(BusinessInfo info, Entity entity, DynamicObject row, JsonElement json)
            {
                if (json.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("A row of " + entity.Key + " must be a JSON object: " + json.GetRawText());
                }
                foreach (JsonProperty property in json.EnumerateObject())
                {
                    Field field = entity.Fields.FirstOrDefault(f => Same(f.PropertyName, property.Name));
                    if (field == null && property.Name.EndsWith("_Id", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = property.Name.Substring(0, property.Name.Length - 3);
                        field = entity.Fields.FirstOrDefault(f => f is BaseDataField && Same(f.PropertyName, name));
                    }
                    if (field != null)
                    {
                        this.SetField(field, row, property.Value);
                        continue;
                    }
                    Entity child = info.Entrys.FirstOrDefault(e => FormFiles.ParentOf(info, e) == entity && Same(e.EntryName, property.Name));
                    if (child != null)
                    {
                        this.ReadRows(info, child, row, property.Value);
                        continue;
                    }
                    DynamicProperty dynamicProperty;
                    if (!row.DynamicObjectType.Properties.TryGetValue(property.Name, out dynamicProperty)
                        || dynamicProperty.PropertyType == typeof(DynamicObject) || dynamicProperty.PropertyType == typeof(DynamicObjectCollection))
                    {
                        throw new InvalidDataException("Form " + info.GetForm().Id + ": entity " + entity.Key + " has no property " + property.Name + ".");
                    }
                    row[dynamicProperty] = Value(property.Value, dynamicProperty.PropertyType);
                }
            }

            private void ReadRows(BusinessInfo info, Entity entity, DynamicObject parent, JsonElement json)
            {
                DynamicObjectCollection rows = (DynamicObjectCollection)parent[entity.DynamicProperty];
                IEnumerable<JsonElement> items = json.ValueKind == JsonValueKind.Array ? json.EnumerateArray()
                    : json.ValueKind == JsonValueKind.Null ? Enumerable.Empty<JsonElement>() : new[] { json };
                bool numbered = !string.IsNullOrEmpty(entity.SeqFieldKey) && entity.DynamicObjectType.Properties.Contains("Seq");
                foreach (JsonElement item in items)
                {
                    DynamicObject row = new DynamicObject(entity.DynamicObjectType);
                    this.ReadRow(info, entity, row, item);
                    if (numbered && !item.EnumerateObject().Any(p => Same(p.Name, "Seq")))
                    {
                        row["Seq"] = rows.Count + 1;
                    }
                    rows.Add(row);
                }
            }

            private void SetField(Field field, DynamicObject row, JsonElement json)
            {
                BaseDataField baseData = field as BaseDataField;
                if (baseData == null)
                {
                    field.DynamicProperty.SetValue(row, Value(json, field.DynamicProperty.PropertyType));
                    return;
                }
                if (field.DynamicProperty.PropertyType == typeof(DynamicObjectCollection))
                {
                    DynamicObjectCollection rows = (DynamicObjectCollection)row[field.DynamicProperty];
                    DynamicObjectType itemType = field.DynamicProperty.ComplexPropertyType;
                    foreach (JsonElement item in json.ValueKind == JsonValueKind.Array ? json.EnumerateArray() : Enumerable.Empty<JsonElement>())
                    {
                        DynamicObject reference = new DynamicObject(itemType);
                        this.SetReference(baseData, itemType.Properties[field.PropertyName], reference, item);
                        rows.Add(reference);
                    }
                    return;
                }
                this.SetReference(baseData, field.DynamicProperty, row, json);
                LotField lot = field as LotField;
                DynamicObject lotObject = row[field.DynamicProperty] as DynamicObject;
                if (lot != null)
                {
                    lot.TextDynamicProperty.SetValue(row, lotObject == null || lot.NumberProperty == null ? null : lot.GetRefPropertyValue(lotObject, lot.NumberProperty.Key));
                }
            }

            private void SetReference(BaseDataField field, DynamicProperty property, DynamicObject row, JsonElement json)
            {
                DynamicObjectType refType = property.ComplexPropertyType;
                Type idType = field.RefIDDynamicProperty.PropertyType;
                DynamicObject value = null;
                object id;
                if (json.ValueKind == JsonValueKind.Object)
                {
                    BusinessInfo refInfo = FormFiles.BusinessInfoOf(refType);
                    value = new DynamicObject(refType);
                    if (refInfo == null)
                    {
                        value["Id"] = Value(Member(json, "Id") ?? default(JsonElement), refType.Properties["Id"].PropertyType);
                    }
                    else
                    {
                        this.ReadRow(refInfo, FormFiles.HeadOf(refInfo), value, json);
                    }
                    id = value["Id"] == null ? null : Convert.ChangeType(value["Id"], idType, CultureInfo.InvariantCulture);
                }
                else
                {
                    id = Value(json, idType);
                    value = this.references.Load(refType, id);
                }
                property.SetValue(row, value);
                field.RefIDDynamicProperty.SetValue(row, id ?? (idType == typeof(string) ? null : Activator.CreateInstance(idType)));
            }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }


        private static JsonElement? Member(JsonElement json, string name)
        {
            foreach (JsonProperty property in json.EnumerateObject())
            {
                if (Same(property.Name, name))
                {
                    return property.Value;
                }
            }
            return null;
        }

        // Converts a JSON value to a property's type: dates as ISO strings, decimals as numbers (or strings).
        private static object Value(JsonElement json, Type type)
        {
            if (json.ValueKind == JsonValueKind.Null || json.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            string text = json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
            if (target == typeof(string))
            {
                return text;
            }
            if (target == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            if (target == typeof(bool))
            {
                return json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False
                    ? json.GetBoolean()
                    : text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }
            if (target == typeof(object))
            {
                return json.ValueKind == JsonValueKind.Number ? json.GetDecimal() : (object)text;
            }
            return Convert.ChangeType(decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture), target, CultureInfo.InvariantCulture);
        }
    }

    // The referenced objects loaded through IViewService, each once per form and id; an empty id (blank or 0)
    // refers to none.
    internal sealed class References
    {
        private readonly Context ctx;

        private readonly Dictionary<Tuple<DynamicObjectType, string>, DynamicObject> loaded = new Dictionary<Tuple<DynamicObjectType, string>, DynamicObject>();

        public References(Context ctx)
        {
            this.ctx = ctx;
        }

        public DynamicObject Load(DynamicObjectType type, object id)
        {
            string text = Convert.ToString(id, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text) || text == "0")
            {
                return null;
            }
            Tuple<DynamicObjectType, string> key = Tuple.Create(type, text);
            DynamicObject value;
            if (!this.loaded.TryGetValue(key, out value))
            {
                IViewService service = ServiceFactory.GetService<IViewService>(this.ctx);
                DynamicObject[] found = service.Load(this.ctx, new object[] { id }, type);
                value = found == null ? null : found.FirstOrDefault();
                this.loaded[key] = value;
            }
            return value;
        }
    }
}
