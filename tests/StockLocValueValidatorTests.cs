/*
 * Checks that the location validator names each empty location dimension of every row on a stock
 * with locations.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class StockLocValueValidatorTests
    {
        [Fact]
        public void RowsOnAStockWithLocationsNameTheMissingDimensions()
        {
            string[] lines = TestScenario.RunFile("StockLocValueValidator", "StockLocValueValidator.json");
            // The first row lacks Rack and Bin, the second only Bin.
            Assert.Equal(new[]
            {
                "StockLoc001 SysError bill 1 row 0: Details第1行物料【M11】【Cable】的仓位维度【Rack】【Bin】不能为空",
                "StockLoc001 SysError bill 2 row 1: Details第2行物料【M11】【Cable】的仓位维度【Bin】不能为空"
            }, lines);
        }
    }
}
