/*
 * Runs the MaterialBomValueValidator scenario and checks that only row 1 of bill 2 is flagged,
 * because material M11 needs a BOM version there and has none.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class MaterialBomValueValidatorTests
    {
        [Fact]
        public void OnlyTheRowWhoseMaterialNeedsABomAndHasNoneHasAnError()
        {
            string[] lines = TestScenario.RunFile("MaterialBomValueValidator", "MaterialBomValueValidator.json");
            Assert.Equal(new[] { "BOM001 Error bill 2 row 1: 其他入库单Details第2行物料【M11】【Bike】的BOM版本维度不能为空" }, lines);
        }
    }
}
