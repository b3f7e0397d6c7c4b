// Stand-in for the host platform: condition expressions evaluated with System.Data's expression syntax.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    /// <summary>
    /// Evaluates the host's condition expressions with System.Data. Prepare rewrites ==, !=,
    /// &amp;&amp; and || as =, &lt;&gt;, AND and OR, and puts dotted names in brackets. Verify
    /// builds a one-row DataTable from the head's and the row's field values, reference ids and
    /// Key.RefKey values, then reports whether DataTable.Select matches that row. Verify passes the
    /// expression to Select unchanged, so host-syntax text needs Prepare first. Where two fields
    /// give the same column name, the first one added wins.
    /// </summary>
    public static class Expressions
    {
        // The host's operators turned into System.Data's (== != && ||), and dotted names such as
        // FMaterialId.FNumber put in brackets; quoted text stays as written.
        public static string Prepare(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                throw new SyntaxErrorException("The expression is empty.");
            }
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < expression.Length)
            {
                char c = expression[i];
                if (c == '\'' || c == '[')
                {
                    char close = c == '\'' ? '\'' : ']';
                    int end = expression.IndexOf(close, i + 1);
                    end = end < 0 ? expression.Length - 1 : end;
                    result.Append(expression, i, end - i + 1);
                    i = end + 1;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_' || expression[i] == '.'))
                    {
                        i++;
                    }
                    string name = expression.Substring(start, i - start);
                    result.Append(name.Contains('.') ? "[" + name + "]" : name);
                }
                else if (i + 1 < expression.Length && (c == '=' || c == '!' || c == '&' || c == '|') && expression[i + 1] == (c == '!' ? '=' : c))
                {
                    result.Append(c == '=' ? " = " : c == '!' ? " <> " : c == '&' ? " AND " : " OR ");
                    i += 2;
                }
                else
                {
                    result.Append(c);
                    i++;
                }
            }
            return result.ToString();
        }

        // True when the values of the row (its entity's fields) and of the head (the head's fields) meet
        // the expression. A field is named by its key; a reference field gives the referenced id, and
        // Key.RefKey the referenced object's field.
        public static bool Verify(BusinessInfo info, DynamicObject head, DynamicObject row, string expression)
        {
            DataTable table = new DataTable();
            List<object> values = new List<object>();
            foreach (DynamicObject data in new[] { head, row })
            {
                if (data == null)
                {
                    continue;
                }
                Entity entity = info.Entrys.FirstOrDefault(e => e.DynamicObjectType == data.DynamicObjectType);
                foreach (Field field in entity == null ? Enumerable.Empty<Field>() : entity.Fields)
                {
                    BaseDataField baseData = field as BaseDataField;
                    if (baseData == null || baseData.RefIDDynamicProperty == null)
                    {
                        if (field.DynamicProperty != null && field.DynamicProperty.PropertyType != typeof(DynamicObjectCollection))
                        {
                            Add(table, values, field.Key, field.DynamicProperty.PropertyType, data[field.DynamicProperty.Name]);
                        }
                        continue;
                    }
                    Add(table, values, field.Key, baseData.RefIDDynamicProperty.PropertyType, data[baseData.RefIDDynamicProperty.Name]);
                    FormMetadata refForm = baseData.LookUpObject == null ? null : FormFiles.Load(baseData.LookUpObject.FormId);
                    DynamicObject reference = data[field.DynamicProperty.Name] as DynamicObject;
                    foreach (Field refField in refForm == null ? Enumerable.Empty<Field>() : FormFiles.HeadOf(refForm.BusinessInfo).Fields)
                    {
                        if (refField.DynamicProperty != null && !(refField is BaseDataField)
                            && refField.DynamicProperty.PropertyType != typeof(DynamicObjectCollection))
                        {
                            Add(table, values, field.Key + "." + refField.Key, refField.DynamicProperty.PropertyType,
                                reference == null ? null : reference[refField.DynamicProperty.Name]);
                        }
                    }
                }
            }
            table.Rows.Add(values.ToArray());
            return table.Select(expression).Length > 0;
        }

        private static void Add(DataTable table, List<object> values, string name, Type type, object value)
        {
            if (table.Columns.Contains(name))
            {
                return;
            }
            Type columnType = Nullable.GetUnderlyingType(type) ?? type;
            table.Columns.Add(name, columnType == typeof(object) ? typeof(string) : columnType);
            values.Add(value ?? DBNull.Value);
        }
    }
}
