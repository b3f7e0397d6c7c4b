// Stand-in for the host platform: runs a warning plug-in the way the host's warning engine does, and the report service.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Warn.PlugIn;
using Kingdee.BOS.Core.Warn.PlugIn.Args;

namespace StandIn
{
    public static class WarnHost
    {
        // Creates the plug-in by class name, sets Context, the warning's data source (the report form) and the
        // given properties, and calls ExcuteWarnParse with the warning condition's filter.
        public static WarnMessage Run(Context ctx, BusinessInfo dataSource, string plugInClass, IDictionary<string, object> properties, string filterString)
        {
            AbstractWarnServicePlugIn plugIn = ValidationHost.CreatePlugIn<AbstractWarnServicePlugIn>(plugInClass, "warning plug-in");
            plugIn.Context = ctx;
            plugIn.WarnDataSourceBusinessInfo = dataSource;
            ValidationHost.SetProperties(plugIn, properties, dataSource);
            ExcuteWarnParseEventArgs e = new ExcuteWarnParseEventArgs { WarnCondition = new WarnCondition { FilterString = filterString } };
            plugIn.ExcuteWarnParse(e);
            return e.WarnMessage;
        }
    }

    // The report's rows from the table of its head entity, one column per head field named by the field's key,
    // under the filter (SQL over the table's columns) and sort of the parameters.
    public class SysReportService : ISysReportService
    {
        public DataTable GetData(Context ctx, BusinessInfo info, RptParams rptParams, bool loadAll)
        {
            Form form = info.GetForm();
            // The parameters' type follows the report's sub-type: 901 a tree report, 902 a move report.
            Type expected = form.ModeTypeSubId == 901 ? typeof(TreeRptParams) : form.ModeTypeSubId == 902 ? typeof(MoveRptParams) : typeof(RptParams);
            if (rptParams.GetType() != expected)
            {
                throw new KDException("", "Report " + form.Id + " of sub-type " + form.ModeTypeSubId + " takes " + expected.Name + ", not " + rptParams.GetType().Name + ".");
            }
            HeadEntity head = FormFiles.HeadOf(info);
            if (string.IsNullOrEmpty(head.TableName))
            {
                throw new InvalidDataException("Report " + form.Id + " names no table.");
            }
            List<Field> fields = head.Fields.Where(f => !string.IsNullOrEmpty(f.FieldName)).ToList();
            string columns = fields.Count == 0 ? "*" : string.Join(", ", fields.Select(f => Database.Quote(f.FieldName) + " AS " + Database.Quote(f.Key)));
            string sql = "SELECT " + columns + " FROM " + Database.Quote(head.TableName);
            string filter = rptParams.FilterParameter == null ? null : rptParams.FilterParameter.FilterString;
            string sort = rptParams.FilterParameter == null ? null : rptParams.FilterParameter.SortString;
            if (!string.IsNullOrWhiteSpace(filter))
            {
                sql += " WHERE " + filter;
            }
            string pk = head.EntryPkFieldName ?? form.PkFieldName;
            if (!string.IsNullOrWhiteSpace(sort) || !string.IsNullOrEmpty(pk))
            {
                sql += " ORDER BY " + (string.IsNullOrWhiteSpace(sort) ? Database.Quote(pk) : sort);
            }
            List<SqlParam> parameters = new List<SqlParam>();
            // One page (rows StartRow to EndRow, from 0) unless all rows are asked for.
            if (!loadAll && rptParams.EndRow >= rptParams.StartRow)
            {
                sql += " LIMIT @Count OFFSET @Start";
                parameters.Add(new SqlParam("@Count", KDDbType.Int32, rptParams.EndRow - rptParams.StartRow + 1));
                parameters.Add(new SqlParam("@Start", KDDbType.Int32, rptParams.StartRow));
            }
            DataTable table = Database.Query(ctx, sql, parameters);
            table.TableName = form.Id;
            return table;
        }
    }
}
