using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class IsDrawValidatorTests
    {
        [Fact]
        public void LinesWithoutASourceAreErrorsOnlyWhenTheBillTypeMustDraw()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "IsDrawValidator", "IsDrawValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "SCMValid010 Error bill 601 row 0: 单据类型控制了必须关联生成！"
            }, lines);
        }
    }
}
