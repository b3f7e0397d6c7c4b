using System.Linq;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Validation;
using Xunit;

namespace Enterprise.Tests
{
    // Notes the materials of the target entry rows in the order of the conversion's result, which the host's later
    // steps follow.
    public class EntryOrderPlugIn : AbstractConvertPlugIn
    {
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            string order = string.Join(",", e.Result.FindByEntityKey("FEntity").Select(r => r.DataEntity["Material"]));
            this.OperationResult.ValidationErrors.Add(new ValidationErrorInfo("", "", 0, 0, "ORDER", order, "", ErrorLevel.Warning));
        }
    }

    public class SuiteCommonConvertServiceTests
    {
        [Fact]
        public void TheParentOfPushedSonsIsInsertedBeforeThemWithItsQuantityOnlyOnce()
        {
            // Sons r2 (stock A), r3 (stock B) and r5 (stock C) and a standard row are pushed, grouped by stock; their
            // parent r1 was not selected. The result lists each parent before its sons.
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
                "bill 3: FSaleOrgId=1",
                "  FEntity 1: FRowType=Parent FMaterial=K1 FStock=C FRealQty=0",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "  FEntity 2: FRowType=Son FParentRowId=r1 FMaterial=M4 FStock=C FRealQty=3",
                "    link 1001 5 T_SAL_ORDERENTRY",
                "ORDER Warning bill  row 0: K1,M1,M3,K1,M2,K1,M4"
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
