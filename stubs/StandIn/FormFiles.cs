// Stand-in for the host platform: form metadata read from JSON form files, and the ORM types built from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace StandIn
{
    /// <summary>
    /// Builds form metadata and ORM types from JSON form files named by form id in Folder. Load
    /// takes one lock and caches each form under Folder's full path plus the form id. Read caches
    /// the form before building its types and resolving references, so forms that refer to each
    /// other can load, and a failed read drops the cached entry. BuildTypes gives each entity a row
    /// type with Id, its fields and Seq when it has a seq key. It adds each child entity to its
    /// parent as a collection and records the owning BusinessInfo for BusinessInfoOf.
    /// </summary>
    public static class FormFiles
    {
        private static readonly object Sync = new object();

        private static readonly Dictionary<string, FormMetadata> Cache = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConditionalWeakTable<DynamicObjectType, BusinessInfo> Owners = new ConditionalWeakTable<DynamicObjectType, BusinessInfo>();

        // Field types that have no class of their own: the plain Field with this value type.
        private static readonly Dictionary<string, Type> PlainTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Text", typeof(string) },
            { "Combo", typeof(string) },
            { "Date", typeof(DateTime?) },
            { "Integer", typeof(int) },
            { "Long", typeof(long) },
            { "CheckBox", typeof(bool) }
        };

        // Entity kinds and the EntityType number each gets (0 head, 1 entry; the rest are neither).
        private static readonly Dictionary<string, int> Kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Head", 0 },
            { "Entry", 1 },
            { "SubEntry", 2 },
            { "SubHead", 3 },
            { "Link", 4 }
        };

        // The columns every link row has, unless the form file declares them itself.
        private static readonly string[] LinkColumns = { "STableName", "SBillId", "SId", "RuleId" };

        public static string Folder { get; set; }

        public static FormMetadata Load(string formId)
        {
            if (string.IsNullOrWhiteSpace(formId) || string.IsNullOrEmpty(Folder))
            {
                return null;
            }
            lock (Sync)
            {
                string key = Path.GetFullPath(Folder) + "|" + formId;
                FormMetadata metadata;
                if (Cache.TryGetValue(key, out metadata))
                {
                    return metadata;
                }
                string path = FindFile(formId);
                if (path == null)
                {
                    return null;
                }
                try
                {
                    return Read(path, key);
                }
                catch
                {
                    Cache.Remove(key);
                    throw;
                }
            }
        }

        // The form's BusinessInfo; a missing form file is an error in the scenario.
        public static BusinessInfo LoadRequired(string formId)
        {
            FormMetadata metadata = Load(formId);
            if (metadata == null)
            {
                throw new InvalidDataException("No form file " + formId + ".json in " + Folder + ".");
            }
            return metadata.BusinessInfo;
        }

        public static List<string> FormIds()
        {
            if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(Folder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The form metadata a type was built for (null for a type not built from a form file).
        public static BusinessInfo BusinessInfoOf(DynamicObjectType type)
        {
            BusinessInfo owner;
            return type != null && Owners.TryGetValue(type, out owner) ? owner : null;
        }

        public static HeadEntity HeadOf(BusinessInfo info)
        {
            return info.Entrys.OfType<HeadEntity>().First();
        }

        // The entity whose rows hold this entity's collection; null for the head.
        public static Entity ParentOf(BusinessInfo info, Entity entity)
        {
            if (entity is HeadEntity)
            {
                return null;
            }
            if (entity is SubEntryEntity)
            {
                return ((SubEntryEntity)entity).ParentEntity;
            }
            if (entity is LinkEntity)
            {
                return info.GetEntity(((LinkEntity)entity).ParentEntityKey);
            }
            return HeadOf(info);
        }

        // A business info with the head, the entities of the given fields (and their parents), those
        // fields and the bill number field, with types of its own that hold only these.
        internal static BusinessInfo GetSubBusinessInfo(BusinessInfo info, IEnumerable<string> keys)
        {
            HashSet<Entity> entities = new HashSet<Entity> { HeadOf(info) };
            HashSet<Field> fields = new HashSet<Field>();
            BillNoField billNo = info.GetBillNoField();
            if (billNo != null)
            {
                fields.Add(billNo);
            }
            foreach (string key in keys ?? Enumerable.Empty<string>())
            {
                Field field = info.GetField(key);
                if (field != null)
                {
                    fields.Add(field);
                }
                for (Entity entity = field != null ? field.Entity : info.GetEntity(key); entity != null; entity = ParentOf(info, entity))
                {
                    entities.Add(entity);
                }
            }
            Dictionary<Entity, Entity> copies = new Dictionary<Entity, Entity>();
            BusinessInfo sub = new BusinessInfo { MainOrgFieldKey = info.MainOrgFieldKey };
            foreach (Entity entity in info.Entrys.Where(entities.Contains))
            {
                Entity copy = entity.Clone();
                copy.Fields = new List<Field>();
                copies[entity] = copy;
                sub.Entrys.Add(copy);
                foreach (Field field in entity.Fields.Where(fields.Contains))
                {
                    Field fieldCopy = field.Clone();
                    fieldCopy.Entity = copy;
                    copy.Fields.Add(fieldCopy);
                }
            }
            foreach (SubEntryEntity copy in sub.Entrys.OfType<SubEntryEntity>())
            {
                copy.ParentEntity = (EntryEntity)copies[copy.ParentEntity];
            }
            Form form = info.GetForm();
            sub.Form = new Form
            {
                Id = form.Id,
                Name = form.Name,
                PkFieldName = form.PkFieldName,
                ModeTypeSubId = form.ModeTypeSubId,
                FilterObject = form.FilterObject,
                Operations = form.Operations,
                LinkSet = new LinkSet { LinkEntitys = sub.Entrys.OfType<LinkEntity>().ToList() }
            };
            BuildTypes(sub);
            return sub;
        }

        private static string FindFile(string formId)
        {
            string path = Path.Combine(Folder, formId + ".json");
            if (File.Exists(path))
            {
                return path;
            }
            if (!Directory.Exists(Folder))
            {
                return null;
            }
            return Directory.GetFiles(Folder, "*.json")
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), formId, StringComparison.OrdinalIgnoreCase));
        }

        private static FormMetadata Read(string path, string cacheKey)
        {
            JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), options))
            {
                JsonElement root = document.RootElement;
                string formId = Text(root, "Id") ?? Path.GetFileNameWithoutExtension(path);
                string where = "form file " + path;
                LocaleValue formName = Locale(root, "Name");
                Form form = new Form
                {
                    Id = formId,
                    Name = formName == null ? formId : formName.ToString(),
                    PkFieldName = Text(root, "PkFieldName"),
                    ModeTypeSubId = (int)(Number(root, "ModeTypeSubId") ?? 0),
                    FilterObject = Text(root, "FilterObject"),
                    LinkSet = new LinkSet()
                };
                foreach (JsonElement item in Items(root, "Operations"))
                {
                    string operation = Required(item, "Operation", where);
                    form.Operations.Add(new FormOperation { Operation = operation, OperationName = Locale(item, "Name") ?? Invariant(operation) });
                }
                BusinessInfo info = new BusinessInfo { Form = form, MainOrgFieldKey = Text(root, "MainOrgFieldKey") };
                ReadEntities(root, info, where);
                Dictionary<Field, JsonElement> items = ReadFields(root, info, where);

                // The referenced forms are read after this one is cached, so forms may refer to each other.
                FormMetadata metadata = new FormMetadata { BusinessInfo = info };
                Cache[cacheKey] = metadata;
                Type pkType = string.Equals(Text(root, "PkType"), "String", StringComparison.OrdinalIgnoreCase) ? typeof(string) : typeof(long);
                BuildTypes(info, pkType);
                foreach (KeyValuePair<Field, JsonElement> pair in items)
                {
                    ResolveReferences(pair.Key, pair.Value, info, where);
                }
                return metadata;
            }
        }

        private static void ReadEntities(JsonElement root, BusinessInfo info, string where)
        {
            Dictionary<Entity, string> parents = new Dictionary<Entity, string>();
            foreach (JsonElement item in Items(root, "Entities"))
            {
                string kind = Text(item, "Kind") ?? "Entry";
                int entityType;
                if (!Kinds.TryGetValue(kind, out entityType))
                {
                    throw new InvalidDataException(where + ": unknown entity kind " + kind + ".");
                }
                Entity entity = CreateEntity(entityType);
                entity.Key = Required(item, "Key", where);
                entity.Id = Text(item, "Id") ?? entity.Key;
                entity.Name = Locale(item, "Name") ?? Invariant(entity.Key);
                entity.EntityType = entityType;
                entity.TableName = Text(item, "TableName");
                entity.EntryPkFieldName = Text(item, "PkFieldName") ?? (entity is HeadEntity ? info.Form.PkFieldName : null);
                entity.SeqFieldKey = Text(item, "SeqFieldKey");
                // A link collection is named by the link entity's key.
                entity.EntryName = entity is HeadEntity ? null : entity is LinkEntity ? entity.Key : Text(item, "EntryName") ?? entity.Key;
                parents[entity] = Text(item, "Parent");
                if (info.GetEntity(entity.Key) != null)
                {
                    throw new InvalidDataException(where + ": entity " + entity.Key + " is declared twice.");
                }
                info.Entrys.Add(entity);
            }
            HeadEntity head = info.Entrys.OfType<HeadEntity>().FirstOrDefault();
            if (head == null)
            {
                head = new HeadEntity { Key = "FBillHead", Id = "FBillHead", Name = Invariant("FBillHead"), EntityType = 0, EntryPkFieldName = info.Form.PkFieldName };
            }
            info.Entrys.Remove(head);
            info.Entrys.Insert(0, head);
            if (string.IsNullOrEmpty(info.Form.PkFieldName))
            {
                info.Form.PkFieldName = head.EntryPkFieldName;
            }
            foreach (Entity entity in info.Entrys)
            {
                string parentKey;
                parents.TryGetValue(entity, out parentKey);
                if (entity is SubEntryEntity || entity is LinkEntity)
                {
                    EntryEntity parent = string.IsNullOrEmpty(parentKey) ? null : info.GetEntity(parentKey) as EntryEntity;
                    if (parent == null || parent is SubHeadEntity)
                    {
                        throw new InvalidDataException(where + ": entity " + entity.Key + " needs an entry as its Parent.");
                    }
                    if (entity is SubEntryEntity)
                    {
                        ((SubEntryEntity)entity).ParentEntity = parent;
                    }
                    else
                    {
                        ((LinkEntity)entity).ParentEntityKey = parent.Key;
                        info.Form.LinkSet.LinkEntitys.Add((LinkEntity)entity);
                    }
                }
            }
        }

        private static Entity CreateEntity(int entityType)
        {
            switch (entityType)
            {
                case 0:
                    return new HeadEntity();
                case 1:
                    return new EntryEntity();
                case 2:
                    return new SubEntryEntity();
                case 3:
                    return new SubHeadEntity();
                default:
                    return new LinkEntity();
            }
        }

        private static Dictionary<Field, JsonElement> ReadFields(JsonElement root, BusinessInfo info, string where)
        {
            Dictionary<Field, JsonElement> items = new Dictionary<Field, JsonElement>();
            string headKey = HeadOf(info).Key;
            foreach (JsonElement item in Items(root, "Fields"))
            {
                string key = Required(item, "Key", where);
                Field field = CreateField(Text(item, "Type") ?? "Text", where + ", field " + key);
                field.Key = key;
                field.Name = Locale(item, "Name") ?? Invariant(key);
                field.PropertyName = Text(item, "PropertyName") ?? (key.Length > 1 && key[0] == 'F' ? key.Substring(1) : key);
                field.FieldName = Text(item, "FieldName") ?? key;
                AddField(info, field, Text(item, "Entity") ?? headKey, where);
                field.DefaultValue = Scalar(item, "DefaultValue");
                BaseDataField baseData = field as BaseDataField;
                if (baseData != null)
                {
                    string lookUp = Text(item, "LookUp");
                    baseData.LookUpObject = lookUp == null ? null : new LookUpObject { FormId = lookUp };
                    baseData.SrcDisplayFieldName = Text(item, "SrcDisplayFieldName");
                }
                OrgField org = field as OrgField;
                if (org != null)
                {
                    org.OrgFuncs = Text(item, "OrgFuncs") ?? Text(item, "OrgFunctions");
                    org.OrgBizRel = Text(item, "OrgBizRel");
                    org.OrgBizRelField = Text(item, "OrgBizRelField");
                    org.OrgBizRelWay = Text(item, "OrgBizRelWay");
                }
                items[field] = item;
            }
            foreach (LinkEntity link in info.Entrys.OfType<LinkEntity>())
            {
                foreach (string property in LinkColumns)
                {
                    if (!link.Fields.Any(f => string.Equals(f.PropertyName, property, StringComparison.OrdinalIgnoreCase)))
                    {
                        Field field = new Field { Key = link.Key + "_F" + property, Name = Invariant(property), PropertyName = property, FieldName = "F" + property.ToUpperInvariant() };
                        field.ValueType = property == "SBillId" || property == "SId" ? typeof(long) : typeof(string);
                        AddField(info, field, link.Key, where);
                    }
                }
            }
            return items;
        }

        private static void AddField(BusinessInfo info, Field field, string entityKey, string where)
        {
            if (info.GetField(field.Key) != null)
            {
                throw new InvalidDataException(where + ": field " + field.Key + " is declared twice.");
            }
            Entity entity = info.GetEntity(entityKey);
            if (entity == null)
            {
                throw new InvalidDataException(where + ": field " + field.Key + " names an unknown entity " + entityKey + ".");
            }
            field.Entity = entity;
            field.EntityKey = entity.Key;
            field.TableName = entity.TableName;
            entity.Fields.Add(field);
        }

        // "Type" is the field class name without "Field"; the types in PlainTypes are plain fields.
        private static Field CreateField(string type, string where)
        {
            Type valueType;
            if (PlainTypes.TryGetValue(type, out valueType))
            {
                return new Field { ValueType = valueType };
            }
            Type fieldType = typeof(Field).Assembly.GetType(typeof(Field).Namespace + "." + type + "Field", false, true);
            if (fieldType == null || !typeof(Field).IsAssignableFrom(fieldType) || fieldType.IsAbstract)
            {
                throw new InvalidDataException(where + ": unknown field type " + type + ".");
            }
            Field field = (Field)Activator.CreateInstance(fieldType);
            field.ValueType = field is DecimalField ? typeof(decimal) : typeof(string);
            return field;
        }

        private static void ResolveReferences(Field field, JsonElement item, BusinessInfo info, string where)
        {
            string controlKey = Text(item, "ControlField");
            if (controlKey != null)
            {
                Field control = info.GetField(controlKey);
                if (control == null)
                {
                    throw new InvalidDataException(where + ": field " + field.Key + " names an unknown ControlField " + controlKey + ".");
                }
                if (field is QtyField)
                {
                    ((QtyField)field).ControlField = control;
                }
                else if (field is AmountField)
                {
                    ((AmountField)field).ControlField = control;
                }
                else if (field is PriceField)
                {
                    ((PriceField)field).ControlField = control;
                }
            }
            BaseDataField baseData = field as BaseDataField;
            FormMetadata refForm = baseData == null || baseData.LookUpObject == null ? null : Load(baseData.LookUpObject.FormId);
            if (refForm == null)
            {
                return;
            }
            if (baseData.SrcDisplayFieldName == null)
            {
                Field display = FieldByProperty(refForm.BusinessInfo, "Name");
                baseData.SrcDisplayFieldName = display == null ? null : display.Key;
            }
            LotField lot = field as LotField;
            if (lot != null)
            {
                string numberKey = Text(item, "NumberField");
                lot.NumberProperty = numberKey != null ? refForm.BusinessInfo.GetField(numberKey) : FieldByProperty(refForm.BusinessInfo, "Number");
            }
        }

        private static Field FieldByProperty(BusinessInfo info, string propertyName)
        {
            return HeadOf(info).Fields.FirstOrDefault(f => string.Equals(f.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        // Builds the types: each entity's row type ("Id", "Seq" when it has a seq key, its fields), and
        // each non-head entity as a collection property (named by EntryName) on its parent's row type.
        internal static void BuildTypes(BusinessInfo info, Type pkType = null)
        {
            foreach (Entity entity in info.Entrys)
            {
                DynamicObjectType type = new DynamicObjectType(entity is HeadEntity ? info.GetForm().Id : entity.EntryName);
                Type idType = typeof(long);
                if (entity is HeadEntity)
                {
                    // A sub business info keeps the key type of the type it was copied from.
                    idType = pkType ?? (entity.DynamicObjectType != null ? entity.DynamicObjectType.Properties["Id"].PropertyType : typeof(long));
                }
                type.Properties.Add(new DynamicProperty("Id", idType));
                entity.DynamicObjectType = type;
                entity.DynamicProperty = null;
                Owners.AddOrUpdate(type, info);
            }
            foreach (Entity entity in info.Entrys)
            {
                DynamicObjectType type = entity.DynamicObjectType;
                foreach (Field field in entity.Fields)
                {
                    foreach (DynamicProperty property in CreateProperties(field))
                    {
                        if (type.Properties.Contains(property.Name))
                        {
                            throw new InvalidDataException("Form " + info.GetForm().Id + ": entity " + entity.Key + " has the property " + property.Name + " twice.");
                        }
                        type.Properties.Add(property);
                    }
                }
                if (!string.IsNullOrEmpty(entity.SeqFieldKey) && !type.Properties.Contains("Seq"))
                {
                    type.Properties.Add(new DynamicProperty("Seq", typeof(int)));
                }
            }
            foreach (Entity entity in info.Entrys)
            {
                Entity parent = ParentOf(info, entity);
                if (parent != null)
                {
                    entity.DynamicProperty = new DynamicProperty(entity.EntryName, typeof(DynamicObjectCollection), entity.DynamicObjectType);
                    parent.DynamicObjectType.Properties.Add(entity.DynamicProperty);
                }
            }
        }

        // Sets the field's DynamicProperty (and for references RefIDDynamicProperty, RefFormDynamicObjectType)
        // and returns the properties to add to the entity's type.
        private static IEnumerable<DynamicProperty> CreateProperties(Field field)
        {
            BaseDataField baseData = field as BaseDataField;
            if (baseData == null)
            {
                field.DynamicProperty = new DynamicProperty(field.PropertyName, field.ValueType ?? typeof(string));
                return new[] { field.DynamicProperty };
            }
            DynamicObjectType refType = ReferencedType(baseData);
            baseData.RefFormDynamicObjectType = refType;
            DynamicProperty reference = new DynamicProperty(field.PropertyName, typeof(DynamicObject), refType);
            // The id takes the referenced form's key type (text for a form keyed by text).
            bool textKey = field is AssistantField || (refType != null && refType.Properties.ContainsKey("Id") && refType.Properties["Id"].PropertyType == typeof(string));
            DynamicProperty id = new DynamicProperty(field.PropertyName + "_Id", textKey ? typeof(string) : typeof(long));
            baseData.RefIDDynamicProperty = id;
            if (field is MulBaseDataField || field is MulAssistantField)
            {
                // Several references: a collection of rows, each holding one reference and its id.
                DynamicObjectType itemType = new DynamicObjectType(field.PropertyName);
                itemType.Properties.Add(new DynamicProperty("Id", typeof(long)));
                itemType.Properties.Add(reference);
                itemType.Properties.Add(id);
                field.DynamicProperty = new DynamicProperty(field.PropertyName, typeof(DynamicObjectCollection), itemType);
                return new[] { field.DynamicProperty };
            }
            field.DynamicProperty = reference;
            LotField lot = field as LotField;
            if (lot != null)
            {
                lot.TextDynamicProperty = new DynamicProperty(field.PropertyName + "_Text", typeof(string));
                return new[] { reference, id, lot.TextDynamicProperty };
            }
            return new[] { reference, id };
        }

        // The head type of the referenced form; a type with only "Id" when the form has no file.
        private static DynamicObjectType ReferencedType(BaseDataField field)
        {
            string formId = field.LookUpObject == null ? null : field.LookUpObject.FormId;
            FormMetadata refForm = Load(formId);
            if (refForm != null)
            {
                return refForm.BusinessInfo.GetDynamicObjectType();
            }
            DynamicObjectType type = new DynamicObjectType(formId ?? field.PropertyName);
            type.Properties.Add(new DynamicProperty("Id", field is AssistantField ? typeof(string) : typeof(long)));
            return type;
        }

        private static JsonElement? Property(JsonElement item, string name)
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            foreach (JsonProperty property in item.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value.ValueKind == JsonValueKind.Null ? (JsonElement?)null : property.Value;
                }
            }
            return null;
        }

        private static string Text(JsonElement item, string name)
        {
            JsonElement? value = Property(item, name);
            if (value == null)
            {
                return null;
            }
            string text = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : value.Value.GetRawText();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static string Required(JsonElement item, string name, string where)
        {
            string text = Text(item, name);
            if (text == null)
            {
                throw new InvalidDataException(where + ": an item lacks \"" + name + "\": " + item.GetRawText());
            }
            return text;
        }

        private static long? Number(JsonElement item, string name)
        {
            string text = Text(item, name);
            return text == null ? (long?)null : long.Parse(text, CultureInfo.InvariantCulture);
        }

        private static object Scalar(JsonElement item, string name)
        {
            JsonElement? value = Property(item, name);
            if (value == null)
            {
                return null;
            }
            switch (value.Value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.Value.GetString();
                case JsonValueKind.Number:
                    long integer;
                    return value.Value.TryGetInt64(out integer) ? (object)integer : value.Value.GetDecimal();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return value.Value.GetRawText();
            }
        }

        private static IEnumerable<JsonElement> Items(JsonElement item, string name)
        {
            JsonElement? value = Property(item, name);
            return value != null && value.Value.ValueKind == JsonValueKind.Array ? value.Value.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }

        // A name is a string, or an object of names by LCID ({"2052": "...", "1033": "..."}).
        private static LocaleValue Locale(JsonElement item, string name)
        {
            JsonElement? value = Property(item, name);
            if (value == null)
            {
                return null;
            }
            if (value.Value.ValueKind != JsonValueKind.Object)
            {
                return Invariant(value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : value.Value.GetRawText());
            }
            LocaleValue locale = null;
            foreach (JsonProperty property in value.Value.EnumerateObject())
            {
                int lcid = int.Parse(property.Name, CultureInfo.InvariantCulture);
                if (locale == null)
                {
                    locale = new LocaleValue(property.Value.GetString(), lcid);
                }
                else
                {
                    locale[lcid] = property.Value.GetString();
                }
            }
            return locale;
        }

        private static LocaleValue Invariant(string text)
        {
            return new LocaleValue(text, CultureInfo.InvariantCulture.LCID);
        }
    }
}
