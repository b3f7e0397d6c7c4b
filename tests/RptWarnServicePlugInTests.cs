/*
 * Runs the RptWarnServicePlugIn scenarios and checks that the warning message gives the report's
 * id and row count and then one line per row. Only rows that pass the conditions filter appear,
 * for the safe-stock report and for a move report.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class RptWarnServicePlugInTests
    {
        [Fact]
        public void TheWarningMessageHoldsTheReportRowsUnderTheConditionsFilter()
        {
            Assert.Equal(new[]
            {
                "report STK_SafeStockRpt: 2 rows",
                "row: FMaterialName=Bolt, FQty=5, FSafeQty=20",
                "row: FMaterialName=Washer, FQty=0, FSafeQty=10"
            }, TestScenario.Run("RptWarnServicePlugIn"));

            // A move report (sub-type 902) with a filter form of its own.
            Assert.Equal(new[] { "report STK_StockMoveRpt: 1 rows", "row: FMaterialName=Bolt, FOutQty=120" },
                TestScenario.RunFile("RptWarnServicePlugIn", "RptWarnServicePlugIn.Move.json"));
        }
    }
}
