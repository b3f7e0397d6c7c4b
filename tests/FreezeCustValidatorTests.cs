using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class FreezeCustValidatorTests
    {
        [Fact]
        public void OnlyTheDraftBillOfTheFrozenCustomerHasAnError()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "FreezeCustValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "ScmFreezeCustValidator SerioursError bill 502 row 0: 客户已被冻结，不能操作！" }, lines);
        }
    }
}
