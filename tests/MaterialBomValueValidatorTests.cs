using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class MaterialBomValueValidatorTests
    {
        [Fact]
        public void OnlyTheRowWhoseMaterialNeedsABomAndHasNoneHasAnError()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "MaterialBomValueValidator", "MaterialBomValueValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "BOM001 Error bill 2 row 1: 其他入库单Details第2行物料【M11】【Bike】的BOM版本维度不能为空" }, lines);
        }
    }
}
