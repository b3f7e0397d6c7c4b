/*
 * Shows how a subclass of AbstractServiceValidator reports row errors that are judged by the state
 * of their bill. MoStatusValidator flags each data entity whose bill status is not listed. It then
 * builds the message from the base class's form and operation names, the bill's primary key and
 * the label lists for the allowed statuses. The test checks that both entry rows of one bill are
 * reported with their own row numbers but the same bill.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.SCM.App.Validator;
using Xunit;
using Enu_BillStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_BillStatus;
using Enu_CancelStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_CancelStatus;

namespace Enterprise.Tests
{
    // A caller's subclass: each entry row of a bill whose status is not among Status is an error.
    public class MoStatusValidator : AbstractServiceValidator
    {
        public List<Enu_BillStatus> Status { get; set; }

        public List<Enu_CancelStatus> CancelStatus { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            base.Validate(dataEntities, validateContext, ctx);
            // The status is taken from the bill, not the row: GetBillDataObject reaches the row's
            // bill, and DocumentStatus is read as a char, with ' ' when absent, then cast to
            // Enu_BillStatus. Both rows of bill MO002 are therefore flagged together.
            IEnumerable<ExtendedDataEntity> wrong = dataEntities.Where(e => !Status.Contains(
                (Enu_BillStatus)GetBillDataObject(e).GetDynamicObjectItemValue<char>("DocumentStatus", ' ')));
            // The errors are tied to FQty and FBillNo. CancelStatus appears only in the message
            // text here and takes no part in choosing the rows.
            AddErrorInfo(validateContext, wrong, new List<string> { "FQty", "FBillNo" }, e => string.Format("{0} {1} {2} (bill {3}): {4}; {5}",
                BillName, GetBillDataObject(e)["BillNo"], OperationName, GetPkValue(e, 0L),
                string.Join(",", GetBillStatusMsg(Status)), string.Join(",", GetBillCancelStatusMsg(CancelStatus))));
        }
    }

    public class AbstractServiceValidatorTests
    {
        [Fact]
        public void RowsFindTheirBillAndErrorsNameTheFormOperationAndStateLabels()
        {
            // Both rows name bill MO002 with primary key 2, followed by the Status labels and then
            // the CancelStatus labels, each joined by commas.
            Assert.Equal(new[]
            {
                "Kingdee.K3.SCM.App.Validator.AbstractServiceValidator SerioursError bill 21 row 0: Production order MO002 Audit (bill 2): 暂存,审核; 未作废,已作废",
                "Kingdee.K3.SCM.App.Validator.AbstractServiceValidator SerioursError bill 22 row 1: Production order MO002 Audit (bill 2): 暂存,审核; 未作废,已作废"
            }, TestScenario.Run("AbstractServiceValidator"));
        }
    }
}
