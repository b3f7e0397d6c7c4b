/*
 * Checks GetExchangeRateByBillConvert through a convert plug-in. For each target bill whose main
 * organization has the sales parameter switched on, the plug-in takes the exchange rate from the
 * source order. The rule id saved at initialisation tells GetExchangeRateFromBillConvert which
 * conversion rule produced the bill. A delivery notice stores the rate on its sub-head entity,
 * while a direct transfer stores it on its head.
 */
using System;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.K3.SCM.App.ConvertPlugIn;
using Xunit;

namespace Enterprise.Tests
{
    // Nothing in the project calls GetExchangeRateByBillConvert; a convert plug-in would, after the
    // conversion, for each target bill whose main organization has the sales parameter on.
    public class ExchangeRateFromSourcePlugIn : AbstractConvertPlugIn
    {
        /// <summary>
        /// Set in OnInitVariable, which must run before AfterConvert reads it.
        /// </summary>
        private string ruleId;

        public override void OnInitVariable(InitVariableEventArgs e)
        {
            this.ruleId = e.Rule.Id;
        }

        public override void AfterConvert(AfterConvertEventArgs e)
        {
            GetExchangeRateByBillConvert service = new GetExchangeRateByBillConvert();
            foreach (ExtendedDataEntity bill in e.Result.FindByEntityKey("FBillHead"))
            {
                // The main organization field's property name plus "_Id" gives the stored
                // organization id, so this works for any target form without naming its
                // organization field.
                long orgId = Convert.ToInt64(bill.DataEntity[e.TargetBusinessInfo.MainOrgField.PropertyName + "_Id"]);
                // Only an organization with the parameter on gets a rate; the others are left
                // untouched.
                if (service.GetExchangeRateByConvertPara(this.Context, orgId))
                {
                    service.GetExchangeRateFromBillConvert(this.Context, this.ruleId, bill.DataEntity);
                }
            }
        }
    }

    public class GetExchangeRateByBillConvertTests
    {
        [Fact]
        public void TheDeliveryNoticeOfTheOrganizationWithTheParameterTakesItsSourceOrdersRate()
        {
            // Bill 1 of organization 1 takes 6.5 from its source order, and bill 2 of organization
            // 2 keeps 0.
            Assert.Equal(new[]
            {
                "bill 1: FDeliveryOrgId=1",
                "  SubHeadEntity: FExchangeRate=6.5",
                "  FEntity 1: FQty=5",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "bill 2: FDeliveryOrgId=2",
                "  SubHeadEntity: FExchangeRate=0",
                "  FEntity 1: FQty=3",
                "    link 1002 2 T_SAL_ORDERENTRY",
                "no errors"
            }, Lines("GetExchangeRateByBillConvert.json"));
        }

        [Fact]
        public void TheDirectTransferTakesTheRateOnItsHead()
        {
            // Here FExchangeRate sits on the head line rather than on a SubHeadEntity.
            Assert.Equal(new[]
            {
                "bill 1: FStockOutOrgId=1 FExchangeRate=6.5",
                "  FBillEntry 1: FQty=5",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "no errors"
            }, Lines("GetExchangeRateByBillConvert.Transfer.json"));
        }

        /// <summary>
        /// Each file is a variant of the GetExchangeRateByBillConvert scenario.
        /// </summary>
        private static string[] Lines(string file)
        {
            return TestScenario.RunFile("GetExchangeRateByBillConvert", file);
        }
    }
}
