/*
 * Builds a conversion rule from a scenario's JSON, runs it with Conversion.Run over the selected
 * source rows, and prints each target bill, then the operation result's validation errors. Run
 * reaches RunConversion only after it has created the tables and run the scenario SQL. The field
 * maps expand to one FieldMapElement per target key, and each plug-in becomes a class name with a
 * property bag. WriteBill walks the head and its child entities. Fields renders one row, and
 * Format gives every value culture-independent text, so printed output reads the same on any
 * machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;

namespace Enterprise.Example
{
    public static partial class Scenario
    {
        // "Rule" (forms, field maps, group keys, plug-ins), "SelectedRows", optional "Draw" and "Target" (the
        // bill drawn into); prints the target bills, then the operation result's errors.
        private static int RunConversion(Context ctx, JsonElement root, TextWriter output)
        {
            // A missing or null "Rule" fails the scenario here, before any row is read. Required
            // below fails the same way for an absent or empty SourceFormId or TargetFormId.
            JsonElement json = Property(root, "Rule") ?? throw new InvalidDataException("The scenario lacks \"Rule\".");
            ConversionRule rule = new ConversionRule
            {
                Id = Text(json, "Id"),
                SourceFormId = Required(json, "SourceFormId"),
                TargetFormId = Required(json, "TargetFormId"),
                HeadGroupKey = Text(json, "HeadGroupKey"),
                EntryGroupKey = Text(json, "EntryGroupKey"),
                SubEntryGroupKey = Text(json, "SubEntryGroupKey"),
                SourceEntryKey = Text(json, "SourceEntryKey"),
                TargetEntryKey = Text(json, "TargetEntryKey"),
                SourceFields = Strings(Property(json, "SourceFields")).ToList()
            };
            // {"<source field key>": "<target field key>" or ["<target key>", ...]}
            foreach (KeyValuePair<string, object> map in Values(Property(json, "FieldMaps")))
            {
                // Strings treats a lone string as a one-item array, so "A": "B" gives one map and
                // "A": ["B", "C"] gives two maps from the same source key. A non-string item
                // becomes its raw JSON text.
                foreach (string targetKey in Strings((JsonElement)map.Value))
                {
                    rule.FieldMaps.Add(new FieldMapElement { SourceFieldKey = map.Key, TargetFieldKey = targetKey });
                }
            }
            // "<class>" or {"Class": "<class>", "Properties": {...}}
            foreach (JsonElement plugIn in Items(Property(json, "PlugIns")))
            {
                // A bare string names the class and gets an empty property bag. An object needs a
                // non-empty "Class", or Required throws, and the members of its "Properties" stay
                // as JSON elements.
                bool plain = plugIn.ValueKind == JsonValueKind.String;
                rule.PlugIns.Add(new KeyValuePair<string, IDictionary<string, object>>(plain ? plugIn.GetString() : Required(plugIn, "Class"),
                    plain ? new Dictionary<string, object>() : Values(Property(plugIn, "Properties"))));
            }
            // A single object counts as one selected row. Each key is kept as text, so a numeric
            // id such as 1001 becomes "1001".
            List<ListSelectedRow> rows = Items(Property(root, "SelectedRows")).Select(r => new ListSelectedRow
            {
                FormID = Text(r, "FormID"),
                PrimaryKeyValue = Text(r, "PrimaryKeyValue"),
                EntryPrimaryKeyValue = Text(r, "EntryPrimaryKeyValue")
            }).ToList();
            JsonElement? draw = Property(root, "Draw");
            JsonElement? drawTarget = Property(root, "Target");
            // The target bill is read against the target form's metadata, loaded by
            // FormFiles.LoadRequired. Without "Target", null is passed on.
            DynamicObject target = drawTarget == null ? null : BillReader.Read(ctx, FormFiles.LoadRequired(rule.TargetFormId), drawTarget.Value);

            // Only a literal JSON true in "Draw" turns drawing on. False, the string "true" or a
            // missing key all pass false.
            ConversionResult result = Conversion.Run(ctx, rule, rows, draw != null && draw.Value.ValueKind == JsonValueKind.True, target);
            if (result.FieldMappingEvents)
            {
                output.WriteLine("field mapping events: on");
            }
            // Bills are numbered from 1 in the order the result holds them.
            for (int i = 0; i < result.Bills.Count; i++)
            {
                WriteBill(output, result.TargetBusinessInfo, result.Bills[i], i + 1);
            }
            // Errors here come from the operation result, and the method returns 0 whatever they
            // hold.
            List<ValidationErrorInfo> errors = result.OperationResult.ValidationErrors;
            if (errors.Count == 0)
            {
                output.WriteLine("no errors");
            }
            WriteErrors(output, errors);
            return 0;
        }

        // "bill <n>: <fields>", then in the form's entity order "  <sub-head key>: <fields>", "  <entry key> <seq>: <fields>" and under each
        // entry row "    link <SBillId> <SId> <STableName>"; a field as Key=value, a reference as its id, empty ones left out.
        private static void WriteBill(TextWriter output, BusinessInfo info, DynamicObject bill, int number)
        {
            HeadEntity head = FormFiles.HeadOf(info);
            object id = bill.DynamicObjectType.Properties.ContainsKey("Id") ? bill["Id"] : null;
            // A bill type without an Id property, or an Id whose text is "0", prints no suffix.
            // For example, Id 100001 prints "bill 1 (Id 100001):".
            string idText = id == null || Convert.ToString(id, CultureInfo.InvariantCulture) == "0" ? "" : " (Id " + Format(id) + ")";
            output.WriteLine("bill {0}{1}:{2}", number, idText, Fields(head, bill));
            // Only entities whose parent is the head are walked, and link entities are left for
            // the per-row pass below. Entries nested under other entries are therefore not
            // printed.
            foreach (Entity entity in info.Entrys.Where(e => FormFiles.ParentOf(info, e) == head && !(e is LinkEntity)))
            {
                // A property that is null or not a row collection gives no lines for this entity.
                DynamicObjectCollection rows = bill[entity.DynamicProperty] as DynamicObjectCollection;
                for (int r = 0; rows != null && r < rows.Count; r++)
                {
                    DynamicObject row = rows[r];
                    bool seq = row.DynamicObjectType.Properties.ContainsKey("Seq");
                    // A sub-head prints only its key. An entry row prints its Seq when its type
                    // has one, else its 1-based position, so the third row without Seq prints
                    // "<key> 3".
                    string label = entity is SubHeadEntity ? entity.Key : entity.Key + " " + (seq ? Format(row["Seq"]) : (r + 1).ToString(CultureInfo.InvariantCulture));
                    output.WriteLine("  {0}:{1}", label, Fields(entity, row));
                    // Link entities are matched to this entry by parent key without regard to
                    // case.
                    foreach (LinkEntity link in info.Entrys.OfType<LinkEntity>().Where(l => string.Equals(l.ParentEntityKey, entity.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Each matched link property is expected to hold a row collection, printed
                        // row by row.
                        foreach (DynamicObject linkRow in (DynamicObjectCollection)row[link.DynamicProperty])
                        {
                            output.WriteLine("    link {0} {1} {2}", Format(linkRow["SBillId"]), Format(linkRow["SId"]), Format(linkRow["STableName"]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each field that has a dynamic property becomes " Key=value", in the entity's field
        /// order, and the parts are joined with no separator. The result is therefore empty or
        /// starts with a space, which lets callers append it straight after a colon.
        /// </summary>
        private static string Fields(Entity entity, DynamicObject row)
        {
            List<string> parts = new List<string>();
            foreach (Field field in entity.Fields.Where(f => f.DynamicProperty != null))
            {
                BaseDataField baseData = field as BaseDataField;
                object value;
                if (baseData != null && baseData.RefIDDynamicProperty != null)
                {
                    value = row[baseData.RefIDDynamicProperty.Name];
                    // An id of 0 with no loaded reference means no reference, so the field is
                    // dropped. An id of 0 with a loaded object still prints as 0.
                    if (row[field.DynamicProperty.Name] == null && Convert.ToString(value, CultureInfo.InvariantCulture) == "0")
                    {
                        value = null;
                    }
                }
                else if (field.DynamicProperty.PropertyType == typeof(DynamicObjectCollection))
                {
                    // Collection fields hold rows rather than a value, so they never appear in the
                    // field list.
                    continue;
                }
                else
                {
                    value = row[field.DynamicProperty.Name];
                }
                string text = Format(value);
                if (!string.IsNullOrEmpty(text))
                {
                    parts.Add(" " + field.Key + "=" + text);
                }
            }
            return string.Concat(parts);
        }

        /// <summary>
        /// Convert.ToString returns an empty string for null, and Fields leaves empty texts out, so
        /// null values never print.
        /// </summary>
        private static string Format(object value)
        {
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                // A date at midnight drops the time, so 2.5.2024 00:00 prints "2024-05-02", while
                // 14:30 on that day prints "2024-05-02 14:30:00".
                return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is decimal || value is double || value is float)
            {
                // Numbers keep at most ten decimals with trailing zeros removed, so 12.50m prints
                // "12.5" and 3.0 prints "3". A double outside decimal's range makes
                // Convert.ToDecimal throw.
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("0.##########", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
