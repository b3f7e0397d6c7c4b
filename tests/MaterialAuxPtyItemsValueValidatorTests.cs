using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class MaterialAuxPtyItemsValueValidatorTests
    {
        [Fact]
        public void EachRowNamesTheEnabledAuxiliaryPropertiesItLacks()
        {
            StringWriter output = new StringWriter();

            int exitCode = Scenario.Run(Path.Combine(AppContext.BaseDirectory, "data", "MaterialAuxPtyItemsValueValidator", "MaterialAuxPtyItemsValueValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "AUX001 Error bill 1 row 0: Details第1行物料【M41】【Shirt】的辅助属性维度【Size】不能为空",
                "AUX001 Error bill 2 row 1: Details第2行物料【M41】【Shirt】的辅助属性维度【Colour】【Size】不能为空"
            }, lines);
        }
    }
}
