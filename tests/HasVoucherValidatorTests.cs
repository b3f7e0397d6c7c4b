/*
 * Runs the HasVoucherValidator scenario file and checks that only bill 701 is rejected, because
 * its bill XSCKD001 already has a voucher and so may not be un-audited.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class HasVoucherValidatorTests
    {
        [Fact]
        public void OnlyTheBillWhoseVoucherBlocksUnAuditHasAnError()
        {
            string[] lines = TestScenario.RunFile("HasVoucherValidator", "HasVoucherValidator.json");
            Assert.Equal(new[] { "SCMValid019 SerioursError bill 701 row 0: 单据“XSCKD001”已生成凭证，不允许反审核！" }, lines);
        }
    }
}
