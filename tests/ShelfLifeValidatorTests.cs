using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class ShelfLifeValidatorTests
    {
        [Fact]
        public void TheLinePastItsShelfLifeBlocksTheBillOfTheOrganizationThatChecks()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "ShelfLifeValidator", "ShelfLifeValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "interaction: Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Enterprise: 部分分录到货超出在架寿命期，单据保存失败！",
                "interaction: Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Enterprise: 第2条分录到货超出在架寿命期"
            }, lines);
        }
    }
}
