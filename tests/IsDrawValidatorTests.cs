/*
 * Runs the IsDrawValidator scenario and checks that SCMValid010 flags only bill 601, where the
 * bill type requires lines drawn from a source.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class IsDrawValidatorTests
    {
        [Fact]
        public void LinesWithoutASourceAreErrorsOnlyWhenTheBillTypeMustDraw()
        {
            string[] lines = TestScenario.RunFile("IsDrawValidator", "IsDrawValidator.json");
            Assert.Equal(new[]
            {
                "SCMValid010 Error bill 601 row 0: 单据类型控制了必须关联生成！"
            }, lines);
        }
    }
}
