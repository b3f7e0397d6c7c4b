using Xunit;

namespace Enterprise.Tests
{
    public class ShelfLifeValidatorTests
    {
        [Fact]
        public void TheLinePastItsShelfLifeBlocksTheBillOfTheOrganizationThatChecks()
        {
            string[] lines = TestScenario.RunFile("ShelfLifeValidator", "ShelfLifeValidator.json");
            Assert.Equal(new[]
            {
                "interaction: Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Enterprise: 部分分录到货超出在架寿命期，单据保存失败！",
                "interaction: Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Enterprise: 第2条分录到货超出在架寿命期"
            }, lines);
        }
    }
}
