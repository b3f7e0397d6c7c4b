using Xunit;

namespace Enterprise.Tests
{
    public class SrcBillStatusValidatorTests
    {
        [Fact]
        public void OnlyTheBillLinkedToAnUnauditedSourceHasAnError()
        {
            // PO3 follows PO2 but links an audited source; PO4's source type is exempt and PO5's source form has no status.
            string[] lines = TestScenario.RunFile("SrcBillStatusValidator", "SrcBillStatusValidator.json");
            Assert.Equal(new[]
            {
                "SCMValid031 Error bill 1202 row 0: 上游单据存在未审核状态，当前单据（下游）不允许执行操作！",
                "SCMValid031 Error bill 1206 row 0: 上游单据存在未审核状态，当前单据（下游）不允许执行操作！"
            }, lines);
        }
    }
}
