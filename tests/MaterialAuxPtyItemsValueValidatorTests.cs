/*
 * Runs the MaterialAuxPtyItemsValueValidator scenario and checks that each row names every enabled
 * auxiliary property it leaves empty.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class MaterialAuxPtyItemsValueValidatorTests
    {
        [Fact]
        public void EachRowNamesTheEnabledAuxiliaryPropertiesItLacks()
        {
            string[] lines = TestScenario.RunFile("MaterialAuxPtyItemsValueValidator", "MaterialAuxPtyItemsValueValidator.json");
            // Row 1 of bill 2 lacks two properties, and they are listed in one message.
            Assert.Equal(new[]
            {
                "AUX001 Error bill 1 row 0: Details第1行物料【M41】【Shirt】的辅助属性维度【Size】不能为空",
                "AUX001 Error bill 2 row 1: Details第2行物料【M41】【Shirt】的辅助属性维度【Colour】【Size】不能为空"
            }, lines);
        }
    }
}
