using Xunit;

namespace Enterprise.Tests
{
    public class StockHSBillDateValidatorTests
    {
        [Fact]
        public void ADateOnOrBeforeTheAccountingCloseOfTheSettlementOrOwnerOrganizationHasAnError()
        {
            string[] lines = TestScenario.Run("StockHSBillDateValidator");
            // IN001 fails the settlement organization's close only, IN002 both; IN003 is later; IN004's settlement
            // organization has only a stock close and its owner is no organization.
            Assert.Equal(new[]
            {
                "StockBillTemplate002 SysError bill 901 row 0: 单据IN001日期03/31/2024必须大于货主组织在核算系统最后关账日期03/31/2024",
                "StockBillTemplate002 SysError bill 902 row 0: 单据IN002日期02/29/2024必须大于货主组织在核算系统最后关账日期03/31/2024",
                "StockBillTemplate002 SysError bill 902 row 0: 单据IN002日期02/29/2024必须大于货主组织在核算系统最后关账日期02/29/2024"
            }, lines);
        }
    }
}
