using Xunit;

namespace Enterprise.Tests
{
    public class SrcBillStatusValidatorTests
    {
        [Fact]
        public void OnlyTheBillLinkedToAnUnauditedSourceHasAnError()
        {
            string[] lines = TestScenario.RunFile("SrcBillStatusValidator", "SrcBillStatusValidator.json");
            Assert.Equal(new[]
            {
                "SCMValid031 Error bill 1202 row 0: 上游单据存在未审核状态，当前单据（下游）不允许执行操作！"
            }, lines);
        }
    }
}
