/*
 * Checks that a conversion plug-in runs each push business service it is handed once the target
 * bills exist. ServiceConvertPlugIn passes its Services list to DoCustomBusinessService in
 * AfterConvert, and NoteService records every run as a warning in the operation result. The test
 * reads the scenario's printed bills and warnings and compares them line by line. The count of
 * warnings per service shows how many times each one ran.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.App.ConvertPlugIn;
using Xunit;

namespace Enterprise.Tests
{
    // Runs the push business services it is given after the conversion.
    public class ServiceConvertPlugIn : AbstractSCMConvertPlugIn
    {
        /// <summary>
        /// Passed unchanged to DoCustomBusinessService, so the scenario that builds this plug-in
        /// decides which services run and in what order.
        /// </summary>
        public List<FormBusinessService> Services { get; set; }

        public override void AfterConvert(AfterConvertEventArgs e)
        {
            // Called from AfterConvert so that e.Result already holds the converted target bills
            // the services loop over.
            this.DoCustomBusinessService(e, this.Services);
        }
    }

    // Notes each run in the operation result it was given, with the organization of its context.
    public class NoteService : AbstractPushBusinessService
    {
        public override void DoAction(PushBusinessServiceArgs e)
        {
            // The row count covers the loop entity across the whole result, not the current row.
            // Every run on FEntity therefore reports 3 (two rows of bill 1 plus one of bill 2),
            // and every run on FBillHead reports 2.
            string message = e.FormBusinessService.ActionId + " on " + e.LoopEntity.Key + " of " + e.Result.FindByEntityKey(e.LoopEntity.Key).Length
                + " rows, organization " + this.Context.CurrentOrganizationInfo.ID;
            // The empty keys and zero indexes are why each expected line reads "bill  row 0".
            this.OperationResult.ValidationErrors.Add(new ValidationErrorInfo("", "", 0, 0, "SVC", message, "", ErrorLevel.Warning));
        }
    }

    public class AbstractSCMConvertPlugInTests
    {
        [Fact]
        public void EachServiceRunsOncePerRowOfItsLoopEntityWhenItsConditionHoldsAndOneWithoutRowsOrClassIsSkipped()
        {
            string[] lines = TestScenario.Run("AbstractSCMConvertPlugIn");

            // Rows appears three times, once per FEntity row. Heads and Later appear twice each,
            // once per bill head. The name says a service without rows or class is skipped, and no
            // line appears for one.
            Assert.Equal(new[]
            {
                "bill 1:",
                "  FEntity 1: FRealQty=5",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "  FEntity 2: FRealQty=2",
                "    link 1001 2 T_SAL_ORDERENTRY",
                "bill 2:",
                "  FEntity 1: FRealQty=7",
                "    link 1002 3 T_SAL_ORDERENTRY",
                "SVC Warning bill  row 0: Rows on FEntity of 3 rows, organization 7",
                "SVC Warning bill  row 0: Rows on FEntity of 3 rows, organization 7",
                "SVC Warning bill  row 0: Rows on FEntity of 3 rows, organization 7",
                "SVC Warning bill  row 0: Heads on FBillHead of 2 rows, organization 7",
                "SVC Warning bill  row 0: Heads on FBillHead of 2 rows, organization 7",
                "SVC Warning bill  row 0: Later on FBillHead of 2 rows, organization 7",
                "SVC Warning bill  row 0: Later on FBillHead of 2 rows, organization 7"
            }, lines);
        }
    }
}
