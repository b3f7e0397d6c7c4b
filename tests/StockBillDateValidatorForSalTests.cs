using Xunit;

namespace Enterprise.Tests
{
    public class StockBillDateValidatorForSalTests
    {
        [Fact]
        public void EachDateRuleGivesItsCodeAndALaterDateNone()
        {
            string[] lines = TestScenario.Run("StockBillDateValidatorForSal");
            // OS002 is later than every date; OS006 and OS007 are stored audited bills whose date was changed on save; OS008
            // is dated on the date of a stock closing that is running.
            Assert.Equal(new[]
            {
                "StockBillDateValidatorForSal003 SuccessStopOp bill 901 row 0: 单据OS001日期03/31/2024必须大于表体第 2 行货主组织在核算系统最后关账日期03/31/2024",
                "StockBillDateValidatorForSal000 SuccessStopOp bill 903 row 0: 库存组织还未设置启用日期",
                "StockBillDateValidatorForSal001 SuccessStopOp bill 904 row 0: 单据OS004日期04/30/2024必须大于或等于库存组织启用日期05/01/2024",
                "StockBillDateValidatorForSal002 SuccessStopOp bill 905 row 0: 单据OS005日期01/31/2024必须大于库存组织最后关账日期01/31/2024",
                "StockBillDateValidatorForSal004 SuccessStopOp bill 906 row 0: 单据OS006表体第1行货主组织在核算系统最后关账日期为03/31/2024，不允许修改此日期及以前单据的日期！",
                "StockBillTemplate002 SuccessStopOp bill 907 row 0: 单据OS007库存组织最后关账日期为01/31/2024 00:00:00，不允许修改此日期及以前单据的日期！",
                "StockBillDateValidatorForSal002 SuccessStopOp bill 908 row 0: 单据OS008日期02/29/2024必须大于库存组织正在进行的库存关账日期02/29/2024"
            }, lines);
        }
    }
}
