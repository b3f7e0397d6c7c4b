using System;
using System.Linq;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Validator;
using Xunit;

namespace Enterprise.Tests
{
    // A caller's subclass: each material list of the keys that is not in one of the allowed states is an error.
    public class PPBomStatusValidator : BasePPBomValidator
    {
        protected override void ValidateStatus()
        {
            foreach (DynamicObject bom in GetPPBomDocStatus(Ctx, IsFromMoEntityId, lstKeyId, BillStatus).OrderBy(b => Convert.ToInt64(b["FID"])))
            {
                vContext.AddError(null, new ValidationErrorInfo("", Convert.ToString(bom["FID"]), 0, 0, "PPBOM001",
                    string.Format("{0} ({1}) is not {2}", bom["FBILLNO"], bom["FDOCUMENTSTATUS"], string.Join(",", BillStatusMsg)), "", ErrorLevel.Error));
            }
        }
    }

    public class BasePPBomValidatorTests
    {
        private static string[] Run(string file)
        {
            return TestScenario.RunFile("BasePPBomValidator", file);
        }

        [Fact]
        public void OnSaveOnlyNewBillsAndDirtyRowsAreCheckedAgainstTheDefaultApprovedState()
        {
            // BOM102 is approved; BOM104's row is neither in a new bill nor dirty.
            Assert.Equal(new[]
            {
                "PPBOM001 Error bill 101 row 0: BOM101 (A) is not 审核",
                "PPBOM001 Error bill 103 row 0: BOM103 (B) is not 审核"
            }, Run("BasePPBomValidator.json"));
        }

        [Fact]
        public void OnOtherOperationsEveryRowIsCheckedByEntryId()
        {
            // Keys are the entry ids (FSUBREQENTRYID); BOM102 and BOM103 are in the listed states.
            Assert.Equal(new[]
            {
                "PPBOM001 Error bill 101 row 0: BOM101 (A) is not 审核中,审核",
                "PPBOM001 Error bill 104 row 0: BOM104 (A) is not 审核中,审核"
            }, Run("BasePPBomValidator.UnAudit.json"));
        }
    }
}
