/*
 * Checks the owner-keeper validator's scenario output against one expected line.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class StockBillOwnerKeeperValidatorTests
    {
        [Fact]
        public void ALineWhoseOwnerAndKeeperAreBothAnotherOrganizationHasAnError()
        {
            string[] lines = TestScenario.RunFile("StockBillOwnerKeeperValidator", "StockBillOwnerKeeperValidator.json");
            // Only bill 2's row 1 has neither owner nor keeper matching its stock organization.
            Assert.Equal(new[] { "StockBillTemplate004 SuccessStopOp bill 2 row 1: 单据MD1货主和保管者必须至少有一项与库存组织一致" }, lines);
        }
    }
}
