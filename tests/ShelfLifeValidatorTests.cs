using Xunit;

namespace Enterprise.Tests
{
    public class ShelfLifeValidatorTests
    {
        [Fact]
        public void TheLinePastItsShelfLifeBlocksTheBillOfTheOrganizationThatChecksAndAConfirmedWarningLetsItGoOn()
        {
            // Block mode stops even when the option carries the validator's flag.
            string[] lines = TestScenario.RunFile("ShelfLifeValidator", "ShelfLifeValidator.json");
            Assert.Equal(new[]
            {
                "interaction: Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Enterprise: 部分分录到货超出在架寿命期，单据保存失败！",
                "interaction: Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Enterprise: 第2条分录到货超出在架寿命期"
            }, lines);
            // Warn mode (no DateCheck setting) with the user's yes in the option: the run goes on.
            Assert.Equal(new[] { "no errors" }, TestScenario.RunFile("ShelfLifeValidator", "ShelfLifeValidatorConfirmed.json"));
        }
    }
}
