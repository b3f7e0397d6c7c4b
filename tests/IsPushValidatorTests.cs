/*
 * Runs the IsPushValidator scenarios and checks that SCMValid011 rejects bills with downstream
 * links outside the settlement forms, and a purchase return that a sales return links to.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class IsPushValidatorTests
    {
        [Fact]
        public void BillsWithDownstreamLinksOutsideTheSettlementFormsHaveAnError()
        {
            string[] lines = TestScenario.RunFile("IsPushValidator", "IsPushValidator.json");
            // The expected order, 1103 before 1101, is part of the assertion.
            Assert.Equal(new[]
            {
                "SCMValid011 Error bill 1103 row 0: 该单据已经下推了其他单据！",
                "SCMValid011 Error bill 1101 row 0: 该单据已经下推了其他单据！"
            }, lines);
        }

        [Fact]
        public void APurchaseReturnThatASalesReturnLinksToHasAnError()
        {
            string[] lines = TestScenario.RunFile("IsPushValidator", "IsPushValidatorMrb.json");
            Assert.Equal(new[]
            {
                "SCMValid011 Error bill 1201 row 0: 单据编号为【CGTL201】的订单已有下游关联的单据，不允许反审核！"
            }, lines);
        }
    }
}
