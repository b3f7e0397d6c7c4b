using Xunit;

namespace Enterprise.Tests
{
    public class SuiteCommonConvertServiceTests
    {
        [Fact]
        public void TheParentOfPushedSonsIsInsertedBeforeThemWithItsQuantityOnlyOnce()
        {
            // Sons r2 (stock A) and r3 (stock B) and a standard row are pushed, grouped by stock; their
            // parent r1 was not selected.
            Assert.Equal(new[]
            {
                "field mapping events: on",
                "bill 1: FSaleOrgId=1",
                "  FEntity 1: FRowType=Parent FMaterial=K1 FStock=A FRealQty=2",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "  FEntity 2: FRowType=Son FParentRowId=r1 FMaterial=M1 FStock=A FRealQty=2",
                "    link 1001 2 T_SAL_ORDERENTRY",
                "  FEntity 3: FRowType=Standard FMaterial=M3 FStock=A FRealQty=1",
                "    link 1001 4 T_SAL_ORDERENTRY",
                "bill 2: FSaleOrgId=1",
                "  FEntity 1: FRowType=Parent FMaterial=K1 FStock=B FRealQty=0",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "  FEntity 2: FRowType=Son FParentRowId=r1 FMaterial=M2 FStock=B FRealQty=4",
                "    link 1001 3 T_SAL_ORDERENTRY",
                "no errors"
            }, TestScenario.Run("SuiteCommonConvertService"));
        }

        [Fact]
        public void WithoutBringParentWhenOutStockTheSonsGoAlone()
        {
            string[] lines = TestScenario.RunFile("SuiteCommonConvertService", "SuiteCommonConvertServiceOff.json");
            Assert.Equal(new[]
            {
                "bill 1:",
                "  FEntity 1: FRowType=Son FParentRowId=r1 FMaterial=M1 FRealQty=2",
                "    link 1001 2 T_SAL_ORDERENTRY",
                "no errors"
            }, lines);
        }
    }
}
