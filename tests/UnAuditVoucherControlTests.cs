/*
 * Runs the UnAuditVoucherControl scenarios with the plug-in's validator removed, then checks which
 * bills are un-audited and which voucher links remain. Without a transaction, the blocked bill is
 * reported and the others go ahead. With one, the blocked bill throws and every link is kept.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.K3.SCM.App.ServicePlugIn.VoucherControl;
using Xunit;

namespace Enterprise.Tests
{
    // The plug-in's transaction without its validator, which would stop the blocked bill first.
    public class UnAuditWithoutValidator : UnAuditVoucherControl
    {
        /// <summary>
        /// Left empty so that no validator is added, and the blocked bill 701 reaches the plug-in's
        /// own check.
        /// </summary>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
        }
    }

    public class UnAuditVoucherControlTests
    {
        [Fact]
        public void TheBlockedBillIsStoppedAndTheOthersLoseTheirVoucherLinks()
        {
            string[] lines = TestScenario.Run("UnAuditVoucherControl");

            // Bills 702 and 704 are un-audited, and 702's links 9002 and 9003 are gone. Bill 701
            // keeps 9001, and 703 keeps 9004.
            Assert.Equal(new[]
            {
                "SCMValid019 SerioursError bill 701 row 0: 单据“XSCKD001”已生成凭证，不允许反审核！",
                "UnAudit bill 702",
                "UnAudit bill 704",
                "query: FBILLID=701, FVOUCHERID=9001",
                "query: FBILLID=703, FVOUCHERID=9004"
            }, lines);
        }

        [Fact]
        public void ABlockedBillInTheTransactionStopsTheBatchAndKeepsEveryLink()
        {
            string[] lines = TestScenario.Run("UnAuditVoucherControl.Transaction");

            // No bill is un-audited, and all four links from 701, 702 and 703 are still there.
            Assert.Equal(new[]
            {
                "exception: 如下单据存在不能删除的业务凭证：XSCKD001",
                "query: FBILLID=701, FVOUCHERID=9001",
                "query: FBILLID=702, FVOUCHERID=9002",
                "query: FBILLID=702, FVOUCHERID=9003",
                "query: FBILLID=703, FVOUCHERID=9004"
            }, lines);
        }
    }
}
