/*
 * Copies the exchange rate of the upstream bill onto a downstream bill built by a bill conversion,
 * so the downstream bill does not use the current rate. GetExchangeRateFromBillConvert picks the
 * target's entry and link collections from the conversion rule name. It reads the source bill id
 * from the first link row of the first entry and queries FEXCHANGERATE from the source bill's
 * finance table by FID. It then writes that rate into the target's finance row, or into the target
 * header for transfer bills. GetExchangeRateByConvertPara reads the sales system parameter that
 * switches this behaviour on; the two methods share no state, and neither calls the other.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.App;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.SCM.App.ConvertPlugIn
{
    /// <summary>
    /// 公共方法，用于当销售管理系统参数启用了下游单据强制携带上游汇率参数后，处理销售流程汇率从上游单据直接取，不取即时汇率
    /// </summary>
    [Description("公共方法，用于当销售管理系统参数启用了下游单据强制携带上游汇率参数后，处理销售流程汇率从上游单据直接取，不取即时汇率")]
    public class GetExchangeRateByBillConvert
    {
        /// <summary>
        /// 处理销售流程汇率从上游单据直接取
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="convertRule">单据转换规则</param>
        /// <param name="targetBill">目标单据包</param>
        public void GetExchangeRateFromBillConvert(Context ctx, string convertRule, DynamicObject targetBill)
        {
            // These locals are declared once for the whole switch and reused by every case; each
            // case assigns them before reading them.
            DynamicObjectCollection dyEntryCol = null;
            DynamicObject entry = null;
            string sBillTableName = string.Empty;
            DynamicObjectCollection dySourceLinkRows = null;
            DynamicObject dySourceLinkRow = null;
            string strSQL = string.Empty;
            long sBillId = 0;
            // Stays 0 unless a case reaches its query; a rule that breaks early writes nothing to
            // the target at all, not 0.
            decimal exchangeRate = 0;

            // 下游单据转换数据包的处理
            switch (convertRule)
            {
                // 销售合同 -> 销售订单
                case "SaleContractToSaleOrder":
                case "QUOTATION-ORDER":
                    dyEntryCol = targetBill["SaleOrderEntry"] as DynamicObjectCollection;
                    // A missing or empty entry collection ends processing without touching the
                    // target bill.
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    // Only the first entry row is consulted, so the rate of the source bill linked
                    // to that row is applied to the whole bill.
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FSaleOrderEntry_Link"] as DynamicObjectCollection;
                    // Entries created without a source link, such as rows added by hand, have no
                    // link rows and leave the rate unchanged.
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    // SBillID is the source bill's internal id and is matched against FID in the
                    // source finance table.
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    sBillTableName = convertRule == "SaleContractToSaleOrder" ? "T_CRM_CONTRACTFIN" : "T_SAL_QUOTATIONFIN";
                    // For rule QUOTATION-ORDER and SBillID 100045 this builds "select
                    // FEXCHANGERATE from T_SAL_QUOTATIONFIN where FID=100045"; the id is a long,
                    // so only digits are inserted.
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    // ExecuteScalar reads the single FEXCHANGERATE value of that source bill as a
                    // decimal.
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    var targetFin = targetBill["SaleOrderFinance"] as DynamicObjectCollection;
                    // Only row 0 of the finance collection is written, under the property name
                    // ExchangeRate.
                    DynamicObject finRow = targetFin[0];
                    finRow["ExchangeRate"] = exchangeRate;
                    break;
                // 报价 -> 销售合同
                case "QuotationToSaleContract":
                    // Quotation to contract follows the same steps with the contract's entity
                    // names.
                    dyEntryCol = targetBill["FCRMContractEntry"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FCRMContractEntry_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    // Only one source type maps to this rule, so the quotation finance table is
                    // fixed.
                    sBillTableName = "T_SAL_QUOTATIONFIN";
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    // targetFin and finRow were declared in the first case; all switch sections
                    // share one scope, so they are reassigned here rather than redeclared.
                    targetFin = targetBill["CRM_ContractFIN"] as DynamicObjectCollection;
                    finRow = targetFin[0];
                    // The contract finance entity names its rate property FEXCHANGERATE, not
                    // ExchangeRate as in the other targets.
                    finRow["FEXCHANGERATE"] = exchangeRate;
                    break;
                // 销售订单 -> 销售发货通知单
                case "SaleOrder-DeliveryNotice":
                    // Delivery notice targets use the generic link name FEntity_Link, as do the
                    // outstock and return targets below.
                    dyEntryCol = targetBill["SAL_DELIVERYNOTICEENTRY"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FEntity_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    // The only source here is the sales order, so its finance table is used
                    // directly.
                    sBillTableName = "T_SAL_ORDERFIN";
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    targetFin = targetBill["SAL_DELIVERYNOTICEFIN"] as DynamicObjectCollection;//销售发货通知单财务信息
                    finRow = targetFin[0];
                    finRow["ExchangeRate"] = exchangeRate;
                    break;
                // 直接调拨 -> 销售出库单，销售发货通知单 -> 销售出库单，销售订单-> 销售出库单，寄售结算单 -> 销售出库单
                case "TransferDirect-OUTSTOCK":
                case "DeliveryNotice-OutStock":
                case "SaleOrder-OutStock":
                case "ConsignmentSettle-OutStock":
                    dyEntryCol = targetBill["SAL_OUTSTOCKENTRY"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FEntity_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    // Rule to table: TransferDirect-OUTSTOCK gives T_STK_STKTRANSFERIN,
                    // DeliveryNotice-OutStock gives T_SAL_DELIVERYNOTICEFIN, SaleOrder-OutStock
                    // gives T_SAL_ORDERFIN. The last fallback is reached only by
                    // ConsignmentSettle-OutStock, which gives T_SAL_CONSIGSETTLEFIN.
                    sBillTableName = convertRule == "TransferDirect-OUTSTOCK" ? "T_STK_STKTRANSFERIN" :
                        (convertRule == "DeliveryNotice-OutStock" ? "T_SAL_DELIVERYNOTICEFIN" :
                        (convertRule == "SaleOrder-OutStock" ? "T_SAL_ORDERFIN" : "T_SAL_CONSIGSETTLEFIN"));
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    targetFin = targetBill["SAL_OUTSTOCKFIN"] as DynamicObjectCollection;//销售出库单财务信息
                    finRow = targetFin[0];
                    finRow["ExchangeRate"] = exchangeRate;
                    break;
                // 销售订单 -> 销售退货通知单，销售出库单 -> 销售退货通知单
                case "SalOrder-SalReturnNotice":
                case "OutStock-SalReturnNotice":
                    // Return notices can come from a sales order or an outstock bill; both are
                    // handled in this branch.
                    dyEntryCol = targetBill["SAL_RETURNNOTICEENTRY"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FEntity_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    // Any rule other than SalOrder-SalReturnNotice reaching here is
                    // OutStock-SalReturnNotice, which reads the outstock finance table.
                    sBillTableName = convertRule == "SalOrder-SalReturnNotice" ? "T_SAL_ORDERFIN" : "T_SAL_OUTSTOCKFIN";
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    targetFin = targetBill["SAL_RETURNNOTICEFIN"] as DynamicObjectCollection;//销售退货通知单财务信息
                    finRow = targetFin[0];
                    finRow["ExchangeRate"] = exchangeRate;
                    break;
                //销售订单 -> 销售退货单，销售出库单 -> 销售退货单，销售退货通知单 -> 销售退货单，寄售结算单 -> 销售退货单
                case "SaleOrder-SalReturnStock":
                case "OutStock-SalReturnStock":
                case "SalReturnNotice-SalReturnStock":
                case "ConsignmentSettle-ReturnStock":
                    // Four source types of the sales return bill share this branch.
                    dyEntryCol = targetBill["SAL_RETURNSTOCKENTRY"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FEntity_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    // Rule to table: SaleOrder-SalReturnStock gives the order finance table,
                    // OutStock-SalReturnStock the outstock finance table, and
                    // SalReturnNotice-SalReturnStock the return notice finance table. The last
                    // fallback is reached only by ConsignmentSettle-ReturnStock and gives the
                    // consignment settlement finance table.
                    sBillTableName = convertRule == "SaleOrder-SalReturnStock" ? "T_SAL_ORDERFIN" :
                        (convertRule == "OutStock-SalReturnStock" ? "T_SAL_OUTSTOCKFIN" :
                        (convertRule == "SalReturnNotice-SalReturnStock" ? "T_SAL_RETURNNOTICEFIN" : "T_SAL_CONSIGSETTLEFIN"));
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    targetFin = targetBill["SAL_RETURNSTOCKFIN"] as DynamicObjectCollection;//销售退货单财务信息
                    finRow = targetFin[0];
                    finRow["ExchangeRate"] = exchangeRate;
                    break;
                //调拨直接调拨 -> 寄售转销售
                case "TransferDirect-ConsignmentSettle":
                    // The consignment settlement target names its entries SelBillEntity and its
                    // link rows FSelBillEntity_Link.
                    dyEntryCol = targetBill["SelBillEntity"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    dySourceLinkRows = entry["FSelBillEntity_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    // The direct transfer source reads its rate from the transfer table itself,
                    // not from a separate finance table.
                    sBillTableName = "T_STK_STKTRANSFERIN";
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    //寄售转销售
                    var consignFin = targetBill["SaleCconsignSettleFinance"] as DynamicObjectCollection;
                    // The finance collection name SaleCconsignSettleFinance must match the
                    // target's entity name exactly as written, or the lookup finds nothing.
                    DynamicObject consignFinRow = consignFin[0];//寄售转销售财务信息
                    consignFinRow["ExchangeRate"] = exchangeRate;
                    break;
                //销售订单 -> 库存调拨单（直接调拨），销售发货通知单 -> 库存调拨单（直接调拨）
                case "SaleOrder-StkTransferDirect":
                case "DeliveryNotice-StkTransferDirect":
                    dyEntryCol = targetBill["TransferDirectEntry"] as DynamicObjectCollection;
                    if (dyEntryCol == null || dyEntryCol.Count <= 0)
                    {
                        break;
                    }
                    entry = dyEntryCol[0];
                    // The transfer target's link collection is named FBillEntry_Link rather than
                    // FEntity_Link.
                    dySourceLinkRows = entry["FBillEntry_Link"] as DynamicObjectCollection;
                    if (dySourceLinkRows == null || dySourceLinkRows.Count <= 0)
                    {
                        break;
                    }
                    dySourceLinkRow = dySourceLinkRows[0];
                    sBillId = Convert.ToInt64(dySourceLinkRow["SBillID"]);
                    sBillTableName = convertRule == "SaleOrder-StkTransferDirect" ? "T_SAL_ORDERFIN" : "T_SAL_DELIVERYNOTICEFIN";
                    strSQL = string.Format("select FEXCHANGERATE from {0} where FID={1}", sBillTableName, sBillId);
                    exchangeRate = DBUtils.ExecuteScalar<decimal>(ctx, strSQL, 0m);
                    // Unlike every other branch, the rate is written onto the target header object
                    // itself, because this target has no finance collection here.
                    targetBill["ExchangeRate"] = exchangeRate;
                    break;
                // Any unlisted rule leaves the target bill unchanged, so a new conversion needs
                // its own case above to carry the rate.
                default:
                    break;
            }
        }

        /// <summary>
        /// 获取销售管理系统参数：下游单据是否强制携带上游汇率
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="mainOrgId">主业务组织</param>
        /// <returns>启用</returns>
        public bool GetExchangeRateByConvertPara(Context ctx, long mainOrgId)
        {
            // The common service is resolved through the context, so the parameter is read for the
            // current session's data center.
            ICommonService commonService = ServiceFactory.GetService<ICommonService>(ctx);
            // Reads parameter GetExchangeRateByConvert of the SAL_SystemParameter set for the
            // given main business organization.
            object objValue = commonService.GetSystemProfile(ctx, mainOrgId, "SAL_SystemParameter", "GetExchangeRateByConvert", false);
            // A null value, such as a parameter never saved, counts as disabled. Otherwise
            // Convert.ToBoolean applies: a nonzero number gives true, "True" or "False" in any
            // case is parsed, and any other string throws FormatException.
            bool isGetExchangeRateByConvert = objValue != null && Convert.ToBoolean(objValue);
            return isGetExchangeRateByConvert;
        }
    }
}
