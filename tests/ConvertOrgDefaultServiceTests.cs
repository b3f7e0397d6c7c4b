using Xunit;

namespace Enterprise.Tests
{
    public class ConvertOrgDefaultServiceTests
    {
        [Fact]
        public void MultiOrgFillsTheRelatedOrgsFromTheMainOrgAndCascadesOnlyToOrgsWithTheFunction()
        {
            // Stock org by relation 112 (1 -> 2), settle org by the reverse relation 113 (3 for 1), out org by
            // 114 from the stock org; bill 2 keeps its stock org 6 (out org falls back to it) and its settle
            // org 4 lacks function 102. The head's receiving org follows the out org of the entry.
            Assert.Equal(new[]
            {
                "bill 1: FSaleOrgId=1 FStockOrgId=2 FRecOrgId=6",
                "  FSubHeadEntity: FSettleOrgId=3",
                "  FEntity 1: FQty=5 FOutOrgId=6",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "  FEntity 2: FQty=7 FOutOrgId=6",
                "    link 1001 2 T_SAL_ORDERENTRY",
                "bill 2: FSaleOrgId=5 FStockOrgId=6 FRecOrgId=6",
                "  FSubHeadEntity:",
                "  FEntity 1: FQty=3 FOutOrgId=6",
                "    link 1002 3 T_SAL_ORDERENTRY",
                "no errors"
            }, TestScenario.Run("ConvertOrgDefaultService"));
        }

        [Fact]
        public void SingleOrgPutsTheCurrentOrgIntoEveryOrgField()
        {
            string[] lines = TestScenario.RunFile("ConvertOrgDefaultService", "ConvertOrgDefaultServiceSingleOrg.json");
            Assert.Equal(new[]
            {
                "bill 1: FSaleOrgId=1 FStockOrgId=1 FRecOrgId=1",
                "  FSubHeadEntity: FSettleOrgId=1",
                "  FEntity 1: FQty=5 FOutOrgId=1",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "no errors"
            }, lines);
        }
    }
}
