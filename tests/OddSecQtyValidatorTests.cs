using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class OddSecQtyValidatorTests
    {
        [Fact]
        public void ASecondaryUnitAndQuantityOnAMaterialWithoutAuxiliaryUnitAreErrors()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "OddSecQtyValidator", "OddSecQtyValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "OddAUXUnit001 Error bill 801 row 1: Transfer Details第2行分录，物料【M21】【Screw】没有启用辅助单位管理，不允许录入辅单位。",
                "OddAUXUnit002 Error bill 801 row 1: Transfer Details第2行分录，物料【M21】【Screw】没有启用辅助单位管理，不允许录入辅单位数量。"
            }, lines);
        }
    }
}
