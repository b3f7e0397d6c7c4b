using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;

namespace Enterprise.Example
{
    public static partial class Scenario
    {
        // An operation service plug-in on the bills, "Runs" times (default 1; each run from the bills as given,
        // under "run <n>:" when more than one), then the rows of the optional "Query" SQL after each run.
        // Prints each error, "exception: <message>" for a KDException, else "<operation> bill <Id>" per bill left.
        private static int RunOperation(Context ctx, JsonElement root, TextWriter output)
        {
            BusinessInfo info = FormFiles.LoadRequired(Required(root, "FormId"));
            string operation = Text(root, "OperationNumber");
            string query = Text(root, "Query");
            string runsText = Text(root, "Runs");
            int runs = runsText == null ? 1 : int.Parse(runsText, CultureInfo.InvariantCulture);
            for (int run = 1; run <= runs; run++)
            {
                if (runs > 1)
                {
                    output.WriteLine("run {0}:", run);
                }
                DynamicObject[] bills = Items(Property(root, "Bills")).Select(b => BillReader.Read(ctx, info, b)).ToArray();
                OperationOutcome outcome = null;
                string failure = null;
                try
                {
                    outcome = OperationHost.Run(ctx, info, bills, Required(root, "PlugIn"), Values(Property(root, "Properties")),
                        operation, CreateOption(Property(root, "Option")));
                }
                catch (KDException ex)
                {
                    failure = ex.Message;
                }
                if (outcome != null)
                {
                    WriteErrors(output, outcome.Errors);
                    foreach (DynamicObject bill in outcome.Bills)
                    {
                        output.WriteLine("{0} bill {1}", operation, bill["Id"]);
                    }
                }
                else
                {
                    output.WriteLine("exception: {0}", failure);
                }
                if (query != null)
                {
                    DataTable table = new DataTable();
                    using (IDataReader reader = DBUtils.ExecuteReader(ctx, query))
                    {
                        table.Load(reader);
                    }
                    WriteRows(output, "query", table);
                }
            }
            return 0;
        }

        // "<label>: <column>=<value>, ..." per row, "<label>: no rows" when there is none.
        private static void WriteRows(TextWriter output, string label, DataTable table)
        {
            if (table.Rows.Count == 0)
            {
                output.WriteLine("{0}: no rows", label);
            }
            foreach (DataRow row in table.Rows)
            {
                output.WriteLine("{0}: {1}", label, string.Join(", ", table.Columns.Cast<DataColumn>()
                    .Select(c => c.ColumnName + "=" + Convert.ToString(row[c], CultureInfo.InvariantCulture))));
            }
        }
    }
}
