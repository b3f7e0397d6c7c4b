using Xunit;

namespace Enterprise.Tests
{
    public class StockBillDateValidatorTests
    {
        [Fact]
        public void ADateOnOrBeforeTheLatestCloseOrWithoutAStartDateHasAnError()
        {
            string[] lines = TestScenario.Run("StockBillDateValidator");
            // MD001: the owner's accounting close (03-31) is the latest; MD003: the owner is no organization, so the
            // close under way (03-15) is; MD002 and MD004 are later; organization 3 of MD005 has no start date;
            // MD006 is before its start date (allowed on it), MD007 on its stock close.
            Assert.Equal(new[]
            {
                "StockBillTemplate002 Error bill 701 row 0: 单据MD001日期03/31/2024必须大于货主组织在核算系统最后关账日期03/31/2024",
                "StockBillTemplate002 Error bill 703 row 0: 单据MD003日期03/15/2024必须大于库存组织正在进行的库存关账日期03/15/2024",
                "StockBillTemplate000 Error bill 705 row 0: 库存组织还未设置启用日期",
                "StockBillTemplate002 Error bill 706 row 0: 单据MD006日期04/30/2024必须大于或等于库存组织启用日期05/01/2024",
                "StockBillTemplate002 Error bill 707 row 0: 单据MD007日期04/30/2024必须大于库存组织最后关账日期04/30/2024"
            }, lines);
        }
    }
}
