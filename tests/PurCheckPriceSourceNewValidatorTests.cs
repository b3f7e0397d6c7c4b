using System;
using System.IO;
using Enterprise.Example;
using Kingdee.BOS;
using Xunit;

namespace Enterprise.Tests
{
    public class PurCheckPriceSourceNewValidatorTests
    {
        private static string Scenario(string file)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", "PurCheckPriceSourceNewValidator", file);
        }

        [Fact]
        public void LinesWithoutPriceListThatAForcingRuleMatchesRaiseTheInteraction()
        {
            StringWriter output = new StringWriter();

            int exitCode = Enterprise.Example.Scenario.Run(Scenario("PurCheckPriceSourceNewValidator.json"), output);

            Assert.Equal(0, exitCode);
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "interaction: Kingdee.K3.SCM.App.Validator.PurCheckPriceSourceNewValidator_PUR_PurchaseOrder: 单据不符合采购价格来源检查策略的控制要求！" }, lines);
        }

        [Fact]
        public void WithRewriteAForcingFindingStopsWithEachFlaggedLine()
        {
            // Line 1 of PO001 (its organization's FORTHFROMPRICRLIST rule) and line 1 of PO003 (the default rule of organization 0).
            KDException ex = Assert.Throws<KDException>(() => Enterprise.Example.Scenario.Run(Scenario("PurCheckPriceSourceNewValidator.REWRITE.json"), new StringWriter()));
            Assert.Equal(new[] { "单据第1行不符合采购价格来源检查策略的控制要求！", "单据第1行不符合采购价格来源检查策略的控制要求！" },
                ex.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
