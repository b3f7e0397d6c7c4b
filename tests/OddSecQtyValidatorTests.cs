/*
 * Runs the OddSecQtyValidator scenario and checks that row 1 of bill 801 gets two errors. Its
 * material M21 has no auxiliary unit management, so OddAUXUnit001 flags the secondary unit and
 * OddAUXUnit002 flags the secondary quantity.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class OddSecQtyValidatorTests
    {
        [Fact]
        public void ASecondaryUnitAndQuantityOnAMaterialWithoutAuxiliaryUnitAreErrors()
        {
            string[] lines = TestScenario.RunFile("OddSecQtyValidator", "OddSecQtyValidator.json");
            Assert.Equal(new[]
            {
                "OddAUXUnit001 Error bill 801 row 1: Transfer Details第2行分录，物料【M21】【Screw】没有启用辅助单位管理，不允许录入辅单位。",
                "OddAUXUnit002 Error bill 801 row 1: Transfer Details第2行分录，物料【M21】【Screw】没有启用辅助单位管理，不允许录入辅单位数量。"
            }, lines);
        }
    }
}
