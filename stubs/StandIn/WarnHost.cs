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
    // under the filter of the parameters (SQL over the table's columns).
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
            if (!string.IsNullOrWhiteSpace(filter))
            {
                sql += " WHERE " + filter;
            }
            DataTable table = Database.Query(ctx, sql, null);
            table.TableName = form.Id;
            return table;
        }
    }
}
