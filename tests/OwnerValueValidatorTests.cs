/*
 * Runs the OwnerValueValidator scenario. Bills 1001 and 1002 break StockOwner001, where head and
 * line owners must match when the owner type is a business organization, and bill 1003 breaks
 * StockOwner002 with a line whose owner type differs.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class OwnerValueValidatorTests
    {
        [Fact]
        public void SeveralOwnersOrAnotherOwnerOrAnotherOwnerTypeOnTheLinesAreErrors()
        {
            string[] lines = TestScenario.RunFile("OwnerValueValidator", "OwnerValueValidator.json");
            Assert.Equal(new[]
            {
                "StockOwner001 Error bill 1001 row 0: 货主类型=业务组织时，表头和表体的货主需要相同，否则不允许保存。",
                "StockOwner001 Error bill 1002 row 0: 货主类型=业务组织时，表头和表体的货主需要相同，否则不允许保存。",
                "StockOwner002 Error bill 1003 row 0: 第2行的货主类型“供应商”与表头的货主类型“业务组织”不一致，保存不成功。"
            }, lines);
        }
    }
}
