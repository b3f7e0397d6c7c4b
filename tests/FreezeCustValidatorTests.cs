using Xunit;

namespace Enterprise.Tests
{
    public class FreezeCustValidatorTests
    {
        [Fact]
        public void OnlyTheDraftBillOfTheFrozenCustomerHasAnError()
        {
            string[] lines = TestScenario.RunFile("FreezeCustValidator.json");
            Assert.Equal(new[] { "ScmFreezeCustValidator SerioursError bill 502 row 0: 客户已被冻结，不能操作！" }, lines);
        }
    }
}
