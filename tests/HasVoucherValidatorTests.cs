using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class HasVoucherValidatorTests
    {
        [Fact]
        public void OnlyTheBillWhoseVoucherBlocksUnAuditHasAnError()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "HasVoucherValidator", "HasVoucherValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "SCMValid019 SerioursError bill 701 row 0: 单据“XSCKD001”已生成凭证，不允许反审核！" }, lines);
        }
    }
}
