/*
 * Tests PurCheckPriceSourceNewValidator in three ways: on the older validator's data, with the
 * rewrite mode that throws at each flagged line, and with a filter expression that the parser
 * rejects.
 */
using System;
using System.IO;
using Enterprise.Example;
using Xunit;

namespace Enterprise.Tests
{
    public class PurCheckPriceSourceNewValidatorTests
    {
        /// <summary>
        /// Resolves the file name inside the PurCheckPriceSourceNewValidator scenario folder.
        /// </summary>
        private static string[] Run(string file)
        {
            return TestScenario.RunFile("PurCheckPriceSourceNewValidator", file);
        }

        [Fact]
        public void LinesWithoutPriceListThatAForcingRuleMatchesRaiseTheInteraction()
        {
            // PurCheckPriceSourceValidator's scenario, given this class.
            Assert.Equal(new[] { "interaction: Kingdee.K3.SCM.App.Validator.PurCheckPriceSourceNewValidator_PUR_PurchaseOrder: 单据不符合采购价格来源检查策略的控制要求！" },
                TestScenario.RunChanged("PurCheckPriceSourceValidator", "PurCheckPriceSourceValidator.json",
                    "Validator.PurCheckPriceSourceValidator\"", "Validator.PurCheckPriceSourceNewValidator\""));
        }

        [Fact]
        public void WithRewriteAForcingFindingStopsWithEachFlaggedLine()
        {
            // Line 1 of PO001 (its organization's FORTHFROMPRICRLIST rule) and line 1 of PO003 (the default rule of organization 0).
            Assert.Equal(new[] { "exception: 单据第1行不符合采购价格来源检查策略的控制要求！", "exception: 单据第1行不符合采购价格来源检查策略的控制要求！" },
                Run("PurCheckPriceSourceNewValidator.REWRITE.json"));
        }

        [Fact]
        public void ABadFilterExpressionStopsWithTheParsersMessage()
        {
            // Scenario.Run is called directly, with its output sent to a StringWriter that is
            // never read, so the exception reaches Assert.Throws. Its message is the fixed
            // settings prefix followed by the parser's own syntax error.
            Exception ex = Assert.Throws<Exception>(() => Scenario.Run(TestScenario.Path("PurCheckPriceSourceNewValidator", "PurCheckPriceSourceNewValidator.BadFilter.json"), new StringWriter()));
            Assert.Equal("采购管理系统参数价格来源检查条件设置有误，请检查！详细：Syntax error: Missing operand after '<' operator.", ex.Message);
        }
    }
}
