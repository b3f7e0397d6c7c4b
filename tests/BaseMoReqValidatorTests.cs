using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.SCM.App.Validator;
using Xunit;
using Enu_BillStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_BillStatus;

namespace Enterprise.Tests
{
    // A caller's subclass: the bill status is checked for bills whose type's parameters ask for it;
    // the other checks only say that they ran, with their labels and the entry ids.
    public class MoReqStatusValidator : BaseMoReqValidator
    {
        public override void ValidateBillStatus()
        {
            Dictionary<string, DynamicObject> types = CreateBillTypeDicCache(
                curDataEntities.Select(e => Convert.ToString(GetBillDataObject(e)["BillType_Id"])).Distinct().ToList());
            AddErrorInfo(vContext, curDataEntities.Where(e =>
            {
                DynamicObject head = GetBillDataObject(e);
                DynamicObject para = types[Convert.ToString(head["BillType_Id"])];
                return para != null && Convert.ToBoolean(para["CheckStatus"])
                    && !MoStatus.Contains((Enu_BillStatus)head.GetDynamicObjectItemValue<char>("DocumentStatus", ' '));
            }), new List<string> { "FDocumentStatus" }, e => GetBillDataObject(e)["BillNo"] + " is not " + string.Join(",", MoStatusMsg));
        }

        public override void ValidateCancelStatus()
        {
            Ran(string.Join(",", MoCancelStatusMsg));
        }

        public override void ValidateEntityStatus()
        {
            Ran(string.Join(",", MoEntityStatusMsg));
        }

        public override void ValidateEntitySuspendStatus()
        {
            Ran(SuspendMsg);
        }

        private void Ran(string labels)
        {
            vContext.AddError(null, new ValidationErrorInfo("", "", 0, 0, "MOREQ", labels + ": entries " + string.Join(",", lstMoEntityId), "", ErrorLevel.Warning));
        }
    }

    public class BaseMoReqValidatorTests
    {
        [Fact]
        public void EachCheckRunsWhenItsListIsSetAndBillTypesComeFromTheirParameters()
        {
            // MoCancelStatus is not set, so its check does not run; MO002's type does not check the status.
            Assert.Equal(new[]
            {
                "Kingdee.K3.SCM.App.Validator.AbstractServiceValidator SerioursError bill 11 row 0: MO001 is not 审核",
                "MOREQ Warning bill  row 0: 计划,下达: entries 11,21,31",
                "MOREQ Warning bill  row 0: 非挂起: entries 11,21,31"
            }, TestScenario.Run("BaseMoReqValidator"));
            // A caller that sets no Suspend leaves the suspend check off.
            Assert.DoesNotContain(TestScenario.RunChanged("BaseMoReqValidator", "BaseMoReqValidator.json", ", \"Suspend\": 1", ""), l => l.Contains("挂起"));
        }
    }
}
