using Xunit;

namespace Enterprise.Tests
{
    public class PurCheckPriceSourceValidatorTests
    {
        private static string[] Run(string file)
        {
            return TestScenario.RunFile("PurCheckPriceSourceValidator", file);
        }

        [Fact]
        public void LinesWithoutPriceListThatAForcingRuleMatchesRaiseTheInteraction()
        {
            Assert.Equal(new[] { "interaction: Kingdee.K3.SCM.App.Validator.PurCheckPriceSourceValidator_PUR_PurchaseOrder: 单据不符合采购价格来源检查策略的控制要求！" },
                Run("PurCheckPriceSourceValidator.json"));
        }

        [Fact]
        public void WithIsQuotaEachFlaggedLineIsAnError()
        {
            // PO001: line 1 only (line 2 exempted by the NONE rule, 3 has a price list, 4 fails the filter, 5 is a gift);
            // PO002 has a price list; PO003's organization has no rules, so the default rule of organization 0 flags it.
            Assert.Equal(new[]
            {
                "purcheckquote001 NonBusinessLogicError bill  row 0: 单据PO001将被暂存,单据不符合采购价格来源检查策略的控制要求！",
                "purcheckquote001 NonBusinessLogicError bill  row 0: 单据PO003将被暂存,单据不符合采购价格来源检查策略的控制要求！"
            }, Run("PurCheckPriceSourceValidator.IsQuota.json"));
        }
    }
}
