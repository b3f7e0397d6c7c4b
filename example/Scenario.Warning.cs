using System;
using System.IO;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.Core.Warn.PlugIn.Args;
using StandIn;

namespace Enterprise.Example
{
    public static partial class Scenario
    {
        // A warning plug-in on the report form "FormId" with the warning condition's "Filter"; prints the
        // warning message's report data as "report <FormId>: <n> rows" and a "row: <column>=<value>, ..." line each.
        private static int RunWarning(Context ctx, JsonElement root, TextWriter output)
        {
            string formId = Required(root, "FormId");
            WarnMessage message;
            try
            {
                message = WarnHost.Run(ctx, FormFiles.LoadRequired(formId), Required(root, "PlugIn"), Values(Property(root, "Properties")), Text(root, "Filter"));
            }
            catch (KDException ex)
            {
                output.WriteLine("exception: {0}", ex.Message);
                return 0;
            }
            if (message.WarnObjectSysReportData == null)
            {
                output.WriteLine("report {0}: no data", formId);
                return 0;
            }
            output.WriteLine("report {0}: {1} rows", formId, message.WarnObjectSysReportData.Rows.Count);
            WriteRows(output, "row", message.WarnObjectSysReportData);
            return 0;
        }
    }
}
