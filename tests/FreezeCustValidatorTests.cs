/*
 * Runs the freeze-customer validator example scenario. The only error is for bill 100001, the
 * draft bill of the frozen customer.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class FreezeCustValidatorTests
    {
        [Fact]
        public void OnlyTheDraftBillOfTheFrozenCustomerHasAnError()
        {
            // The shipped example's scenario.
            string[] lines = TestScenario.RunFile("example", "scenarios", "FreezeCustValidator.json");
            Assert.Equal(new[] { "ScmFreezeCustValidator SerioursError bill 100001 row 0: 客户已被冻结，不能操作！" }, lines);
        }
    }
}
