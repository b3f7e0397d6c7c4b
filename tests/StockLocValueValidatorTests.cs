using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class StockLocValueValidatorTests
    {
        [Fact]
        public void RowsOnAStockWithLocationsNameTheMissingDimensions()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "StockLocValueValidator", "StockLocValueValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "StockLoc001 SysError bill 1 row 0: Details第1行物料【M11】【Cable】的仓位维度【Rack】【Bin】不能为空",
                "StockLoc001 SysError bill 2 row 1: Details第2行物料【M11】【Cable】的仓位维度【Bin】不能为空"
            }, lines);
        }
    }
}
