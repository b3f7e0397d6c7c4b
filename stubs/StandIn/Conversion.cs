// Stand-in for the host platform: the bill conversion (push or draw) that runs the convert plug-ins.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    // A rule: the forms, the field maps (its DefaultConvertPolicyElement), the group keys (comma-separated
    // source field keys) and the plug-in classes with the property values the rule gives them.
    public class ConversionRule : ConvertRuleElement
    {
        public ConversionRule()
        {
            this.Policies.Add(new DefaultConvertPolicyElement());
        }

        public string SourceFormId { get; set; }

        public string TargetFormId { get; set; }

        public string HeadGroupKey { get; set; }

        public string EntryGroupKey { get; set; }

        public string SubEntryGroupKey { get; set; }

        // The entries that rows come from and go to; by default the entry of the mapped fields.
        public string SourceEntryKey { get; set; }

        public string TargetEntryKey { get; set; }

        // Source fields the query reads besides the mapped and grouping ones.
        public List<string> SourceFields { get; set; } = new List<string>();

        public List<KeyValuePair<string, IDictionary<string, object>>> PlugIns { get; set; } = new List<KeyValuePair<string, IDictionary<string, object>>>();

        public Collection<FieldMapElement> FieldMaps
        {
            get { return this.Policies.OfType<DefaultConvertPolicyElement>().First().FieldMaps; }
        }
    }

    public class ConversionResult
    {
        public BusinessInfo TargetBusinessInfo { get; set; }

        public List<DynamicObject> Bills { get; set; } = new List<DynamicObject>();

        public ExtendedDataEntitySet Entities { get; set; }

        public IOperationResult OperationResult { get; set; }

        public bool FieldMappingEvents { get; set; }
    }

    public class OperationResult : IOperationResult
    {
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }

    public static class Conversion
    {
        public const string ConvertSource = "ConvertSource";

        // Draw: the rows go into drawTarget when given (the bill the user draws into), else into one new bill.
        public static ConversionResult Run(Context ctx, ConversionRule rule, IEnumerable<ListSelectedRow> selectedRows, bool draw, DynamicObject drawTarget = null)
        {
            BusinessInfo source = FormFiles.LoadRequired(rule.SourceFormId);
            BusinessInfo target = FormFiles.LoadRequired(rule.TargetFormId);
            OperationResult result = new OperationResult();
            ConversionResult conversion = new ConversionResult { TargetBusinessInfo = target, OperationResult = result };
            List<AbstractConvertPlugIn> plugIns = CreatePlugIns(ctx, rule, source, result, draw ? "Draw" : "Push");
            List<ListSelectedRow> rows = selectedRows.ToList();
            foreach (ListSelectedRow row in rows.Where(r => string.IsNullOrEmpty(r.FormID)))
            {
                row.FormID = source.GetForm().Id;
            }

            InitVariableEventArgs init = new InitVariableEventArgs { SourceBusinessInfo = source, TargetBusinessInfo = target, Rule = rule };
            plugIns.ForEach(p => p.OnInitVariable(init));
            InSelectedRowEventArgs selected = new InSelectedRowEventArgs { Context = ctx, SourceBusinessInfo = source, SelectedRows = rows };
            plugIns.ForEach(p => p.OnInSelectedRow(selected));
            // Errors found on the selected rows stop the conversion before any target is made.
            if (result.ValidationErrors.Count > 0)
            {
                return conversion;
            }

            Entity sourceHead = FormFiles.HeadOf(source);
            Entity sourceEntry = EntryOf(source, rule.SourceEntryKey, rule.FieldMaps.Select(m => m.SourceFieldKey));
            Entity targetEntry = EntryOf(target, rule.TargetEntryKey, rule.FieldMaps.Select(m => m.TargetFieldKey));
            string headPk = sourceHead.EntryPkFieldName;
            string entryPk = sourceEntry == null ? null : sourceEntry.Key + "_" + sourceEntry.EntryPkFieldName;

            List<SqlParam> parameters = new List<SqlParam>();
            // Unlike the platform's conversion, OnQueryBuilderParemeter is not raised, so plug-ins
            // cannot change this query before it runs.
            QueryBuilderParemeter query = SourceQuery(rule, source, sourceHead, sourceEntry, rows, parameters);
            DynamicObjectCollection sourceData = ServiceFactory.GetService<IQueryService>(ctx).GetDynamicObjectCollection(ctx, query, parameters);
            if (draw)
            {
                GetDrawSourceDataEventArgs e = new GetDrawSourceDataEventArgs { SourceBusinessInfo = source, QueryBuilderParemeter = query, SourceData = sourceData };
                plugIns.ForEach(p => p.OnGetDrawSourceData(e));
                sourceData = e.SourceData;
            }
            else
            {
                GetSourceDataEventArgs e = new GetSourceDataEventArgs { SourceBusinessInfo = source, QueryBuilderParemeter = query, SourceData = sourceData };
                plugIns.ForEach(p => p.OnGetSourceData(e));
                sourceData = e.SourceData;
            }

            BeforeGroupByEventArgs groupBy = new BeforeGroupByEventArgs { HeadGroupKey = rule.HeadGroupKey, EntryGroupKey = rule.EntryGroupKey, SubEntryGroupKey = rule.SubEntryGroupKey };
            plugIns.ForEach(p => p.OnBeforeGroupBy(groupBy));
            List<List<DynamicObject>> bills = Group(sourceData, Keys(groupBy.HeadGroupKey), headPk);

            if (draw)
            {
                plugIns.ForEach(p => p.OnCreateDrawTarget(new CreateDrawTargetEventArgs()));
            }
            else
            {
                plugIns.ForEach(p => p.OnCreateTarget(new CreateTargetEventArgs()));
            }
            BeforeFieldMappingEventArgs beforeMapping = new BeforeFieldMappingEventArgs();
            plugIns.ForEach(p => p.OnBeforeFieldMapping(beforeMapping));
            conversion.FieldMappingEvents = beforeMapping.FireFieldMappingEvent;

            // New bills and entry rows first, each with its source rows; the values are mapped from those rows
            // after OnFieldMapping, so rows a plug-in adds there (with their own ConvertSource) are mapped too.
            Mapper mapper = new Mapper(ctx, rule, target, targetEntry);
            Dictionary<DynamicObject, List<DynamicObject>> sources = new Dictionary<DynamicObject, List<DynamicObject>>();
            DynamicObject drawBill = draw ? drawTarget ?? mapper.NewBill() : null;
            foreach (List<DynamicObject> group in bills)
            {
                DynamicObject bill = drawBill ?? mapper.NewBill();
                if (!conversion.Bills.Contains(bill))
                {
                    conversion.Bills.Add(bill);
                    sources[bill] = new List<DynamicObject>();
                }
                sources[bill].AddRange(group);
                foreach (List<DynamicObject> entryRows in targetEntry == null ? new List<List<DynamicObject>>() : Group(group, Keys(groupBy.EntryGroupKey), null))
                {
                    sources[mapper.NewEntry(bill)] = entryRows;
                }
            }

            ExtendedDataEntitySet set = new ExtendedDataEntitySet();
            set.Parse(conversion.Bills.ToArray(), target);
            ExtendedDataEntity[] heads = set.FindByEntityKey(FormFiles.HeadOf(target).Key);
            foreach (ExtendedDataEntity entity in heads.Concat(targetEntry == null ? new ExtendedDataEntity[0] : set.FindByEntityKey(targetEntry.Key)))
            {
                List<DynamicObject> list;
                entity[ConvertSource] = sources.TryGetValue(entity.DataEntity, out list) ? list : new List<DynamicObject>();
            }
            if (conversion.FieldMappingEvents)
            {
                FieldMappingEventArgs e = new FieldMappingEventArgs { TargetExtendDataEntitySet = set };
                plugIns.ForEach(p => p.OnFieldMapping(e));
                set = e.TargetExtendDataEntitySet;
            }
            foreach (ExtendedDataEntity head in set.FindByEntityKey(FormFiles.HeadOf(target).Key).Where(h => h.DataEntity != drawTarget))
            {
                mapper.MapHead(head.DataEntity, Sources(head));
            }
            foreach (ExtendedDataEntity entry in targetEntry == null ? new ExtendedDataEntity[0] : set.FindByEntityKey(targetEntry.Key))
            {
                mapper.MapEntry(entry.DataEntity, Sources(entry));
            }
            plugIns.ForEach(p => p.OnAfterFieldMapping(new AfterFieldMappingEventArgs()));

            // The platform raises OnCreateLink before the links are made; here the links are built
            // directly, and only OnAfterCreateLink reaches the plug-ins.
            CreateLinks(rule, target, targetEntry, sourceHead, sourceEntry, set, headPk, entryPk);
            CreateLinkEventArgs link = new CreateLinkEventArgs { TargetBusinessInfo = target, TargetExtendedDataEntities = set };
            plugIns.ForEach(p => p.OnAfterCreateLink(link));
            AfterConvertEventArgs after = new AfterConvertEventArgs { TargetBusinessInfo = target, Result = set };
            plugIns.ForEach(p => p.AfterConvert(after));
            conversion.Entities = after.Result;
            return conversion;
        }

        private static List<AbstractConvertPlugIn> CreatePlugIns(Context ctx, ConversionRule rule, BusinessInfo source, IOperationResult result, string operationNumber)
        {
            List<AbstractConvertPlugIn> plugIns = new List<AbstractConvertPlugIn>();
            foreach (KeyValuePair<string, IDictionary<string, object>> item in rule.PlugIns)
            {
                AbstractConvertPlugIn plugIn = ValidationHost.CreatePlugIn<AbstractConvertPlugIn>(item.Key, "convert plug-in");
                ValidationHost.SetProperties(plugIn, item.Value, source);
                plugIn.Context = ctx;
                plugIn.OperationResult = result;
                plugIn.OperationNumber = operationNumber;
                plugIns.Add(plugIn);
            }
            return plugIns;
        }

        // The named entry, else the entry (EntityType 1) of the first mapped field on one, else the form's first entry.
        private static Entity EntryOf(BusinessInfo info, string key, IEnumerable<string> fieldKeys)
        {
            if (!string.IsNullOrEmpty(key))
            {
                return info.GetEntity(key) ?? throw new InvalidDataException("Form " + info.GetForm().Id + " has no entity " + key + ".");
            }
            Entity mapped = fieldKeys.Select(k => info.GetField(k)).Where(f => f != null && f.Entity != null && f.Entity.EntityType == EntityType.SubEntity)
                .Select(f => f.Entity).FirstOrDefault();
            return mapped ?? info.Entrys.FirstOrDefault(e => e.EntityType == EntityType.SubEntity && e is EntryEntity);
        }

        // Flat rows: the head pk, "<entry key>_<entry pk>", "<entry key>_<seq key>" and the source fields by key,
        // for the bills selected whole and the entry rows selected, in bill and entry order.
        private static QueryBuilderParemeter SourceQuery(ConversionRule rule, BusinessInfo source, Entity head, Entity entry, List<ListSelectedRow> rows, List<SqlParam> parameters)
        {
            List<string> keys = new List<string> { head.EntryPkFieldName };
            string order = head.EntryPkFieldName;
            if (entry != null)
            {
                keys.Add(entry.Key + "_" + entry.EntryPkFieldName);
                order += ", " + entry.Key + "_" + (string.IsNullOrEmpty(entry.SeqFieldKey) ? entry.EntryPkFieldName : entry.SeqFieldKey);
                if (!string.IsNullOrEmpty(entry.SeqFieldKey))
                {
                    keys.Add(entry.Key + "_" + entry.SeqFieldKey);
                }
            }
            IEnumerable<string> fields = rule.FieldMaps.Select(m => m.SourceFieldKey).Concat(Keys(rule.HeadGroupKey)).Concat(Keys(rule.EntryGroupKey))
                .Concat(rule.SourceFields).Concat(source.MainOrgField != null && source.MainOrgField.Entity is HeadEntity ? new[] { source.MainOrgFieldKey } : new string[0]);
            foreach (string key in fields.Where(k => !string.IsNullOrWhiteSpace(k)))
            {
                Field field = source.GetField(key);
                if (field == null)
                {
                    throw new InvalidDataException("Form " + source.GetForm().Id + " has no field " + key + " for the rule " + rule.Id + ".");
                }
                if (!keys.Contains(field.Key, StringComparer.OrdinalIgnoreCase))
                {
                    keys.Add(field.Key);
                }
            }

            List<string> billIds = new List<string>();
            List<string> entryIds = new List<string>();
            foreach (ListSelectedRow row in rows)
            {
                bool wholeBill = entry == null || string.IsNullOrWhiteSpace(row.EntryPrimaryKeyValue);
                List<string> names = wholeBill ? billIds : entryIds;
                string name = "@Sel" + parameters.Count.ToString(CultureInfo.InvariantCulture);
                parameters.Add(new SqlParam(name, KDDbType.Int64, Convert.ToInt64(wholeBill ? row.PrimaryKeyValue : row.EntryPrimaryKeyValue, CultureInfo.InvariantCulture)));
                names.Add(name);
            }
            List<string> parts = new List<string>();
            if (billIds.Count > 0)
            {
                parts.Add(head.EntryPkFieldName + " IN (" + string.Join(", ", billIds) + ")");
            }
            if (entryIds.Count > 0)
            {
                parts.Add(entry.Key + "_" + entry.EntryPkFieldName + " IN (" + string.Join(", ", entryIds) + ")");
            }
            return new QueryBuilderParemeter
            {
                FormId = source.GetForm().Id,
                BusinessInfo = source,
                SelectItems = keys.Select(k => new SelectorItemInfo(k)).ToList(),
                FilterClauseWihtKey = parts.Count == 0 ? "1 = 0" : "(" + string.Join(" OR ", parts) + ")",
                OrderByClauseWihtKey = order
            };
        }

        private static List<string> Keys(string groupKey)
        {
            return string.IsNullOrWhiteSpace(groupKey) ? new List<string>()
                : groupKey.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        // Rows with equal values of the keys form one group, groups in the order of their first row; without
        // keys each value of fallback (or each row) is a group.
        private static List<List<DynamicObject>> Group(IEnumerable<DynamicObject> rows, List<string> keys, string fallback)
        {
            List<List<DynamicObject>> groups = new List<List<DynamicObject>>();
            Dictionary<string, List<DynamicObject>> byKey = new Dictionary<string, List<DynamicObject>>();
            foreach (DynamicObject row in rows)
            {
                IEnumerable<string> names = keys.Count > 0 ? keys : fallback == null ? null : new List<string> { fallback };
                if (names == null)
                {
                    groups.Add(new List<DynamicObject> { row });
                    continue;
                }
                string key = string.Join("\u0001", names.Select(k => Convert.ToString(row[k.Replace('.', '_')], CultureInfo.InvariantCulture)));
                List<DynamicObject> group;
                if (!byKey.TryGetValue(key, out group))
                {
                    group = new List<DynamicObject>();
                    byKey[key] = group;
                    groups.Add(group);
                }
                group.Add(row);
            }
            return groups;
        }

        // A link row for each source row of each target entry: SBillId the source bill, SId the source entry
        // row (the bill for a source without entries), STableName the table of that row.
        private static void CreateLinks(ConversionRule rule, BusinessInfo target, Entity targetEntry, Entity sourceHead, Entity sourceEntry,
            ExtendedDataEntitySet set, string headPk, string entryPk)
        {
            LinkEntity link = targetEntry == null ? null
                : target.Entrys.OfType<LinkEntity>().FirstOrDefault(e => string.Equals(e.ParentEntityKey, targetEntry.Key, StringComparison.OrdinalIgnoreCase));
            if (link == null)
            {
                return;
            }
            foreach (ExtendedDataEntity entity in set.FindByEntityKey(targetEntry.Key))
            {
                List<DynamicObject> rows = Sources(entity);
                DynamicObjectCollection links = (DynamicObjectCollection)entity.DataEntity[link.EntryName];
                foreach (DynamicObject row in rows)
                {
                    DynamicObject linkRow = new DynamicObject(link.DynamicObjectType);
                    linkRow["SBillId"] = row[headPk];
                    linkRow["SId"] = entryPk == null ? row[headPk] : row[entryPk];
                    linkRow["STableName"] = (sourceEntry ?? sourceHead).TableName;
                    linkRow["RuleId"] = rule.Id;
                    links.Add(linkRow);
                }
            }
        }

        // The source rows a target row was made from (none when it was not made by the mapping).
        public static List<DynamicObject> Sources(ExtendedDataEntity entity)
        {
            try
            {
                return entity[ConvertSource] as List<DynamicObject> ?? new List<DynamicObject>();
            }
            catch (ArgumentException)
            {
                return new List<DynamicObject>();
            }
        }

        // Writes mapped source values into new target bills and entry rows; a reference is loaded by its id.
        private sealed class Mapper
        {
            private readonly ConversionRule rule;

            private readonly BusinessInfo target;

            private readonly Entity targetEntry;

            private readonly References references;

            public Mapper(Context ctx, ConversionRule rule, BusinessInfo target, Entity targetEntry)
            {
                this.rule = rule;
                this.target = target;
                this.targetEntry = targetEntry;
                this.references = new References(ctx);
            }

            // A new bill has one row in each sub-head.
            public DynamicObject NewBill()
            {
                DynamicObject bill = new DynamicObject(target.GetDynamicObjectType());
                foreach (Entity subHead in target.Entrys.OfType<SubHeadEntity>())
                {
                    ((DynamicObjectCollection)bill[subHead.DynamicProperty]).Add(new DynamicObject(subHead.DynamicObjectType));
                }
                return bill;
            }

            public DynamicObject NewEntry(DynamicObject bill)
            {
                DynamicObjectCollection entries = (DynamicObjectCollection)bill[targetEntry.DynamicProperty];
                DynamicObject entry = new DynamicObject(targetEntry.DynamicObjectType);
                if (!string.IsNullOrEmpty(targetEntry.SeqFieldKey) && entry.DynamicObjectType.Properties.ContainsKey("Seq"))
                {
                    entry["Seq"] = entries.Count + 1;
                }
                entries.Add(entry);
                return entry;
            }

            // Head and sub-head fields from the bill's first source row.
            public void MapHead(DynamicObject bill, List<DynamicObject> rows)
            {
                foreach (FieldMapElement map in rows.Count == 0 ? new List<FieldMapElement>() : rule.FieldMaps.ToList())
                {
                    Field field = target.GetField(map.TargetFieldKey);
                    if (field == null || !(field.Entity is HeadEntity || field.Entity is SubHeadEntity))
                    {
                        continue;
                    }
                    DynamicObjectCollection subHead = field.Entity is HeadEntity ? null : (DynamicObjectCollection)bill[field.Entity.DynamicProperty];
                    if (subHead != null && subHead.Count == 0)
                    {
                        subHead.Add(new DynamicObject(field.Entity.DynamicObjectType));
                    }
                    this.Set(field, subHead == null ? bill : subHead[0], Value(rows[0], map.SourceFieldKey));
                }
            }

            // Entry fields from the first source row; quantities and amounts summed over merged rows.
            public void MapEntry(DynamicObject entry, List<DynamicObject> rows)
            {
                foreach (FieldMapElement map in rows.Count == 0 ? new List<FieldMapElement>() : rule.FieldMaps.ToList())
                {
                    Field field = target.GetField(map.TargetFieldKey);
                    if (field == null || field.Entity != targetEntry)
                    {
                        continue;
                    }
                    object value = Value(rows[0], map.SourceFieldKey);
                    if (rows.Count > 1 && (field is QtyField || field is AmountField))
                    {
                        value = rows.Sum(r => Convert.ToDecimal(Value(r, map.SourceFieldKey) ?? 0m, CultureInfo.InvariantCulture));
                    }
                    this.Set(field, entry, value);
                }
            }

            private static object Value(DynamicObject row, string key)
            {
                return string.IsNullOrEmpty(key) ? null : row[key.Replace('.', '_')];
            }

            private void Set(Field field, DynamicObject data, object value)
            {
                BaseDataField baseData = field as BaseDataField;
                if (baseData == null)
                {
                    field.DynamicProperty.SetValue(data, ValidationHost.ToType(value, field.DynamicProperty.PropertyType));
                    return;
                }
                if (baseData.RefIDDynamicProperty == null || field.DynamicProperty.PropertyType == typeof(DynamicObjectCollection))
                {
                    return;
                }
                object id = ValidationHost.ToType(value, baseData.RefIDDynamicProperty.PropertyType);
                DynamicObject reference = this.references.Load(field.DynamicProperty.ComplexPropertyType, id);
                field.DynamicProperty.SetValue(data, reference);
                baseData.RefIDDynamicProperty.SetValue(data, id);
                LotField lot = field as LotField;
                if (lot != null && lot.TextDynamicProperty != null)
                {
                    lot.TextDynamicProperty.SetValue(data, reference == null || lot.NumberProperty == null ? null : lot.GetRefPropertyValue(reference, lot.NumberProperty.Key));
                }
            }
        }
    }
}
