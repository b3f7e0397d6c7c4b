using Xunit;

namespace Enterprise.Tests
{
    public class StockBillDateRangeValidatorForMultOrgTests
    {
        [Fact]
        public void ADateOutsideTheRangeOfEitherControllingOrganizationOrAMissingDateHasAnError()
        {
            string[] lines = TestScenario.Run("StockBillDateRangeValidatorForMultOrg");
            // Both organizations of TD001-TD003 control dates (the tighter limits win: 2 days after, 3 before); TD004's
            // organizations control none; TD007 and TD008 take the limits of their one controlling organization; TD009
            // takes its out organization's limits, its in organization's being unset (-1).
            Assert.Equal(new[]
            {
                "StockBillDateRangeValidator Error bill 951 row 0: 业务日期05/14/2024需满足：05/08/2024（创建日期05/10/2024-事后补录期限天数2）<=业务日期<=05/13/2024（创建日期05/10/2024+提前录单期限天数3）",
                "StockBillDateRangeValidator Error bill 952 row 0: 业务日期05/07/2024需满足：05/08/2024（创建日期05/10/2024-事后补录期限天数2）<=业务日期<=05/13/2024（创建日期05/10/2024+提前录单期限天数3）",
                "StockBillDateRangeValidator Error bill 955 row 0: 未获取到单据头的业务日期！",
                "StockBillDateRangeValidator Error bill 956 row 0: 未获取到单据头的创建日期！",
                "StockBillDateRangeValidator Error bill 957 row 0: 业务日期05/16/2024需满足：04/30/2024（创建日期05/10/2024-事后补录期限天数10）<=业务日期<=05/15/2024（创建日期05/10/2024+提前录单期限天数5）"
            }, lines);
        }
    }
}
