/*
 * Runs the SecQtyValidator scenario and checks the single interaction. It opens with a summary
 * line and then names each line that has a secondary unit but a secondary quantity of 0, here row
 * 2 of QTCK001.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class SecQtyValidatorTests
    {
        [Fact]
        public void TheLineWithASecondaryUnitAndZeroSecondaryQtyIsListedInTheInteraction()
        {
            string[] lines = TestScenario.RunFile("SecQtyValidator", "SecQtyValidator.json");
            Assert.Equal(new[]
            {
                "interaction: Kingdee.K3.SCM.App.Validator.SecQtyValidator;Kingdee.K3.SCM.App.Validator: Other issue部分分录辅助单位数量为0。",
                "interaction: Kingdee.K3.SCM.App.Validator.SecQtyValidator;Kingdee.K3.SCM.App.Validator: 单据QTCK001第2行分录，物料[M22]Nut的Secondary qty为0。"
            }, lines);
        }
    }
}
