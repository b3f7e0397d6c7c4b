using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class StockBillOwnerKeeperValidatorTests
    {
        [Fact]
        public void ALineWhoseOwnerAndKeeperAreBothAnotherOrganizationHasAnError()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "StockBillOwnerKeeperValidator", "StockBillOwnerKeeperValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "StockBillTemplate004 SuccessStopOp bill 2 row 1: 单据MD1货主和保管者必须至少有一项与库存组织一致" }, lines);
        }
    }
}
