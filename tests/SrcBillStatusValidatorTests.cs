using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class SrcBillStatusValidatorTests
    {
        [Fact]
        public void OnlyTheBillLinkedToAnUnauditedSourceHasAnError()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "SrcBillStatusValidator", "SrcBillStatusValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "SCMValid031 Error bill 1202 row 0: 上游单据存在未审核状态，当前单据（下游）不允许执行操作！"
            }, lines);
        }
    }
}
