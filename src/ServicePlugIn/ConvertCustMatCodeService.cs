/*
 * Fills the customer-material code on entry rows after a bill is converted to one of the listed
 * target forms. For each converted bill head, the code reads the main organisation and checks a
 * system parameter that turns mapping on. It then gathers the material and customer ids from the
 * head and rows, fetches the candidate codes in one batch through ICommonService, and sets each
 * row's code. Receivables first translate material master ids into the organisation's material
 * ids. Direct transfers take customers from rows whose keeper is a customer. Sales-type forms
 * re-scope an existing code to the organisation before falling back to a default.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.SCM.SAL;
using Kingdee.K3.SCM.App.Utils;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.ServicePlugIn
{
    /// <summary>
    /// 下推客户存货插件
    /// </summary>
    [Description("下推下游单据时根据目标单客户、物料等信息自动带出对应的客户物料编码(公共独立单据转换插件)")]
    public class ConvertCustMatCodeService : AbstractConvertPlugIn
    {
        /// <summary>
        /// 单据转换后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterConvert(AfterConvertEventArgs e)
        {
            // Resolved once and reused for every bill head in the result.
            ICommonService commonService = ServiceHelper.GetService<ICommonService>();
            string entryKey = "";
            string custMatFieldKey = "";
            string custMatPropName = "";
            string materialPropName = "";
            string custPropName = "";
            string orgPropName = "";
            // The form id is upper-cased before the switches, so its case does not matter. For a
            // form not listed, all the names stay empty.
            string formId = e.TargetBusinessInfo.GetForm().Id;
            // Each supported target form maps to its entry key, the customer-material field key
            // (custMatFieldKey), its property name (custMatPropName), and the material, customer
            // and organisation property names; other forms leave these empty.
            switch (formId.ToUpperInvariant())
            {
                case "SAL_SALEORDER":
                    entryKey = "SALEORDERENTRY";
                    custMatFieldKey = "FMapId";
                    custMatPropName = "MapId";
                    materialPropName = "MaterialId_Id";
                    custPropName = "CustId_Id";
                    orgPropName = "SaleOrgId_Id";
                    break;
                case "SAL_OUTSTOCK":
                    entryKey = "SAL_OUTSTOCKENTRY";
                    custMatFieldKey = "FCustMatID";
                    custMatPropName = "CustMatID";
                    materialPropName = "MaterialId_Id";
                    custPropName = "CustomerId_Id";
                    orgPropName = "StockOrgId_Id";
                    break;
                case "SAL_DELIVERYNOTICE":
                    entryKey = "SAL_DELIVERYNOTICEENTRY";
                    custMatFieldKey = "FCustMatID";
                    custMatPropName = "CustMatID";
                    materialPropName = "MaterialId_Id";
                    custPropName = "CustomerId_Id";
                    orgPropName = "DeliveryOrgId_Id";
                    break;
                case "SAL_RETURNSTOCK":
                    entryKey = "SAL_RETURNSTOCKENTRY";
                    custMatFieldKey = "FMapId";
                    custMatPropName = "MapId";
                    materialPropName = "MaterialId_Id";
                    custPropName = "RetcustId_Id";
                    orgPropName = "StockOrgId_Id";
                    break;
                case "SAL_RETURNNOTICE":
                    entryKey = "SAL_RETURNNOTICEENTRY";
                    custMatFieldKey = "FMapId";
                    custMatPropName = "MapId";
                    materialPropName = "MaterialId_Id";
                    custPropName = "RetcustId_Id";
                    orgPropName = "RetOrgId_Id";
                    break;
                case "STK_TRANSFERDIRECT":
                    entryKey = "TransferDirectEntry";
                    custMatFieldKey = "FCustMatId";
                    custMatPropName = "CustMatId";
                    materialPropName = "MaterialId_Id";
                    custPropName = "KeeperTypeId_Id";
                    orgPropName = "StockOutOrgId_Id";
                    break;
                case "CRM_CONTRACT":
                    entryKey = "FCRMContractEntry";
                    custMatFieldKey = "FMapId";
                    custMatPropName = "MapId";
                    materialPropName = "MaterialId_Id";
                    custPropName = "FCUSTID_Id";
                    orgPropName = "FSALEORGID_Id";
                    break;
                case "AR_RECEIVABLE":
                    entryKey = "AP_PAYABLEENTRY";
                    custMatFieldKey = "FCustMatID";
                    custMatPropName = "FCustMatID";
                    materialPropName = "MaterialId_Id";
                    custPropName = "CUSTOMERID_Id";
                    orgPropName = "SALEORGID_Id";
                    break;
                case "SAL_CONSIGNMENTSETTLE":
                    entryKey = "SelBillEntity";
                    custMatFieldKey = "FMapIdRow";
                    custMatPropName = "MapId";
                    materialPropName = "MaterialId_Id";
                    custPropName = "CustId_Id";
                    orgPropName = "SaleOrgId_Id";
                    break;
                case "STK_MISDELIVERY":
                    entryKey = "BillEntry";
                    custMatFieldKey = "FCustMatID";
                    custMatPropName = "CustMatID";
                    materialPropName = "MaterialId_Id";
                    custPropName = "CustId_Id";
                    orgPropName = "StockOrgId_Id";
                    break;
            }
            DynamicObjectCollection entryRows = null;
            long mainOrgId = 0L;
            // Each converted target bill is handled on its own. When the result holds no FBillHead
            // entities, nothing is changed.
            if (e.Result.FindByEntityKey("FBillHead") != null)
            {
                ExtendedDataEntity[] billHeads = e.Result.FindByEntityKey("FBillHead");
                for (int i = 0; i < billHeads.Length; i++)
                {
                    ExtendedDataEntity extendedDataEntity = billHeads[i];
                    // The main organisation field's property name plus "_Id" gives its id column;
                    // for example, "SaleOrgId" becomes "SaleOrgId_Id". This id only selects which
                    // organisation's system parameter is read.
                    mainOrgId = Convert.ToInt64(extendedDataEntity.DataEntity[e.TargetBusinessInfo.MainOrgField.PropertyName + "_Id"]);
                    object useMapping;
                    // Receivables read FUseCustMatMapping from the AR parameters, and every other
                    // form reads UseCustMatMapping from the SAL parameters. A null or false value
                    // skips the whole bill.
                    if (StringUtils.EqualsIgnoreCase(formId, "AR_RECEIVABLE"))
                    {
                        useMapping = commonService.GetSystemProfile(base.Context, mainOrgId, "AR_SystemParameter", "FUseCustMatMapping", false);
                    }
                    else
                    {
                        useMapping = commonService.GetSystemProfile(base.Context, mainOrgId, "SAL_SystemParameter", "UseCustMatMapping", false);
                    }
                    if (useMapping != null && Convert.ToBoolean(useMapping))
                    {
                        // A bill whose entry collection is missing or empty is left untouched.
                        entryRows = (extendedDataEntity.DataEntity[entryKey] as DynamicObjectCollection);
                        long orgId = 0L;
                        long custId = 0L;
                        if (entryRows != null && entryRows.Count > 0)
                        {
                            // This organisation comes from the form-specific property, not the
                            // main organisation field. It is the organisation passed to the code
                            // lookup.
                            orgId = Convert.ToInt64(extendedDataEntity.DataEntity[orgPropName]);
                            List<long> materialIds = new List<long>();
                            List<long> custIds = new List<long>();
                            switch (formId.ToUpperInvariant())
                            {
                                // These forms have one customer on the head, so custIds holds a
                                // single id while the materials are gathered from every row.
                                case "SAL_SALEORDER":
                                case "SAL_OUTSTOCK":
                                case "SAL_DELIVERYNOTICE":
                                case "SAL_RETURNSTOCK":
                                case "SAL_RETURNNOTICE":
                                case "SAL_CONSIGNMENTSETTLE":
                                case "AR_RECEIVABLE":
                                case "STK_MISDELIVERY":
                                    orgId = Convert.ToInt64(extendedDataEntity.DataEntity[orgPropName]);
                                    custId = Convert.ToInt64(extendedDataEntity.DataEntity[custPropName]);
                                    custIds.Add(custId);
                                    materialIds = this.GetAllMaterialAndCust(entryRows, formId, materialPropName);
                                    break;
                                case "CRM_CONTRACT":
                                    {
                                        orgId = Convert.ToInt64(extendedDataEntity.DataEntity[orgPropName]);
                                        // The contract prefers the FBDCUSTID customer and falls
                                        // back to FCUSTID, giving 0 when both are missing. For
                                        // example, if FBDCUSTID is null and FCUSTID has Id 500,
                                        // custId is 500.
                                        DynamicObject fCust = extendedDataEntity.DataEntity["FCUSTID"] as DynamicObject;
                                        DynamicObject fBdCust = extendedDataEntity.DataEntity["FBDCUSTID"] as DynamicObject;
                                        custId = (fBdCust != null) ? Convert.ToInt64(fBdCust["Id"].ToString()) : 0L;
                                        long fCustId = (fCust == null) ? 0L : Convert.ToInt64(fCust["Id"].ToString());
                                        custId = ((custId == 0L) ? fCustId : custId);
                                        custIds.Add(custId);
                                        materialIds = this.GetAllMaterialAndCust(entryRows, formId, materialPropName);
                                        break;
                                    }
                                case "STK_TRANSFERDIRECT":
                                    {
                                        orgId = Convert.ToInt64(extendedDataEntity.DataEntity[orgPropName]);
                                        // Direct transfers have no head customer, so both the
                                        // materials and the customers are gathered from the rows.
                                        Tuple<List<long>, List<long>> allMaterialAndCust = this.GetAllMaterialAndCust(entryRows);
                                        materialIds = allMaterialAndCust.Item1;
                                        custIds = allMaterialAndCust.Item2;
                                        break;
                                    }
                                // Reached only by a form absent from both switches; materialIds
                                // and custIds then stay empty.
                                default:
                                    break;
                            }
                            List<CustomerMaterialResult> custMatResults = new List<CustomerMaterialResult>();
                            // For receivables, materialIds holds master ids (see the
                            // three-argument GetAllMaterialAndCust). Each is mapped to the
                            // material row whose use organisation is orgId before the lookup.
                            // orgMaterialIds keeps the same order as materialIds.
                            if (StringUtils.EqualsIgnoreCase(formId, "AR_RECEIVABLE"))
                            {
                                DynamicObjectCollection materialByMainOrg = this.GetMaterialByMainOrg(base.Context, materialIds);
                                List<long> orgMaterialIds = new List<long>();
                                foreach (long masterId in materialIds)
                                {
                                    // FirstOrDefault returns null when the master has no material
                                    // in this organisation, which gives the id 0 and so no code.
                                    DynamicObject orgMaterial = materialByMainOrg.Where((DynamicObject n) => Convert.ToInt64(n["FMASTERID"]) == masterId && Convert.ToInt64(n["FUSEORGID"]) == orgId).FirstOrDefault();
                                    orgMaterialIds.Add(Convert.ToInt64(orgMaterial?["FMATERIALID"]));
                                }
                                // The lookup uses organisation-level material ids, so results are
                                // filtered against convertMId below rather than against the row's
                                // own material id.
                                custMatResults = commonService.GetRelativeCodeByBatchMaterialAndCust(base.Context, orgMaterialIds, custIds, orgId);
                                foreach (DynamicObject entryRow in entryRows)
                                {
                                    // Only rows with an empty code are filled. A code already
                                    // carried over from the source stays as it is.
                                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryRow[custMatPropName + "_Id"]))
                                    {
                                        DynamicObject material = entryRow["MaterialId"] as DynamicObject;
                                        long masterId = Convert.ToInt64(material?["msterID"]);
                                        // The row's master id is mapped to the organisation's
                                        // material id in the same way as above, so it can be
                                        // compared with the FMaterialId of the lookup results.
                                        DynamicObject orgMaterial = materialByMainOrg.Where((DynamicObject n) => Convert.ToInt64(n["FMASTERID"]) == masterId && Convert.ToInt64(n["FUSEORGID"]) == orgId).FirstOrDefault();
                                        long convertMId = Convert.ToInt64(orgMaterial?["FMATERIALID"]);
                                        List<CustomerMaterialResult> listCustomerMaterialResult = (from n in custMatResults
                                                                                                   where n.FMaterialId == convertMId
                                                                                                   select n).ToList();
                                        this.SetDefaultCustMatCode(e, listCustomerMaterialResult, entryRow, custMatFieldKey);
                                    }
                                }
                            }
                            else if (StringUtils.EqualsIgnoreCase(formId, "STK_TRANSFERDIRECT"))
                            {
                                // A single lookup covers every material and customer-keeper id on
                                // the bill.
                                custMatResults = commonService.GetRelativeCodeByBatchMaterialAndCust(base.Context, materialIds, custIds, orgId);
                                foreach (DynamicObject entryRow in entryRows)
                                {
                                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryRow[custMatPropName + "_Id"]))
                                    {
                                        string keeperType = Convert.ToString(entryRow["KeeperTypeId"]);
                                        if (StringUtils.EqualsIgnoreCase(keeperType, "BD_Customer"))
                                        {
                                            Convert.ToInt64(entryRow["KeeperId_Id"]);
                                        }
                                        // Results are filtered by material id only. A code found
                                        // for any of the collected customers can therefore be
                                        // chosen for this row.
                                        long materialId = Convert.ToInt64(entryRow[materialPropName]);
                                        List<CustomerMaterialResult> listCustomerMaterialResult = (from n in custMatResults
                                                                                                   where n.FMaterialId == materialId
                                                                                                   select n).ToList();
                                        this.SetDefaultCustMatCode(e, listCustomerMaterialResult, entryRow, custMatFieldKey);
                                    }
                                }
                            }
                            else
                            {
                                // In the remaining forms, a row with an existing code keeps it,
                                // re-scoped to orgId, when the lookup returned a result with the
                                // same leading key. Other rows get a default.
                                DynamicObject custMat = null;
                                string custMatId = "";
                                custMatResults = commonService.GetRelativeCodeByBatchMaterialAndCust(base.Context, materialIds, custIds, orgId);
                                foreach (DynamicObject entryRow in entryRows)
                                {
                                    bool matched = false;
                                    // The code's Id is a '&'-separated string, taken from the
                                    // referenced object rather than from the "_Id" column.
                                    custMat = (entryRow[custMatPropName] as DynamicObject);
                                    custMatId = ((custMat == null) ? "" : Convert.ToString(custMat["Id"]));
                                    DynamicObject material = entryRow["MaterialID"] as DynamicObject;
                                    string materialIdText = (material == null) ? "" : Convert.ToString(material["Id"]);
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(custMatId))
                                    {
                                        string[] custMatIdParts = custMatId.Split(new char[]
                                        {
                                            '&'
                                        });
                                        // With no lookup results, an existing code cannot match,
                                        // so the row falls through to the default below, which
                                        // then also finds nothing.
                                        if (custMatResults.Count > 0)
                                        {
                                            foreach (CustomerMaterialResult custMatResult in custMatResults)
                                            {
                                                string resultId = custMatResult.Fid.ToString();
                                                string[] resultIdParts = resultId.Split(new char[]
                                                {
                                                    '&'
                                                });
                                                // A result matches when its first two '&' segments
                                                // equal those of the row's code. The loop keeps
                                                // going after a match, so a later match rewrites the
                                                // same value.
                                                if (resultIdParts[0] == custMatIdParts[0] && resultIdParts[1] == custMatIdParts[1])
                                                {
                                                    // The third segment is replaced by orgId, and
                                                    // segments from the fourth on are kept. For example,
                                                    // "A&B&X&Y" with orgId 100 becomes "A&B&100&Y", and
                                                    // "A&B&X" becomes "A&B&100".
                                                    custMatId = custMatIdParts[0] + "&" + custMatIdParts[1] + "&" + orgId.ToString();
                                                    if (custMatIdParts.Length >= 4)
                                                    {
                                                        for (int j = 3; j < custMatIdParts.Length; j++)
                                                        {
                                                            custMatId = custMatId + "&" + custMatIdParts[j];
                                                        }
                                                    }
                                                    // The rebuilt string goes straight into the "_Id"
                                                    // column, and matched stops the default lookup from
                                                    // overwriting it.
                                                    entryRow[custMatPropName + "_Id"] = custMatId;
                                                    matched = true;
                                                }
                                            }
                                        }
                                    }
                                    // This covers a row with no code, and a row whose code matched
                                    // no lookup result; either one gets the default for its
                                    // material.
                                    if (!matched)
                                    {
                                        long materialId = Convert.ToInt64(entryRow[materialPropName]);
                                        List<CustomerMaterialResult> listCustomerMaterialResult = (from n in custMatResults
                                                                                                   where n.FMaterialId == materialId
                                                                                                   select n).ToList();
                                        this.SetDefaultCustMatCode(e, listCustomerMaterialResult, entryRow, custMatFieldKey);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Picks one code from the candidates for a row and writes it through the platform's
        /// base-data setter. The first candidate marked FDefCarry wins; otherwise the first with a
        /// positive FCustId; otherwise the first in the list. For example, with [FCustId 0],
        /// [FCustId 7] and [FDefCarry true], the third is chosen. An empty list leaves the row
        /// unchanged.
        /// </summary>
        private void SetDefaultCustMatCode(AfterConvertEventArgs e, List<CustomerMaterialResult> listCustomerMaterialResult, DynamicObject dyRow, string custMapIdKey)
        {
            if (listCustomerMaterialResult.Count > 0)
            {
                CustomerMaterialResult defCarryResult = listCustomerMaterialResult.FirstOrDefault((CustomerMaterialResult item) => item.FDefCarry);
                CustomerMaterialResult preferredResult = defCarryResult ?? listCustomerMaterialResult.FirstOrDefault((CustomerMaterialResult item) => item.FCustId > 0L);
                string value = (preferredResult == null) ? listCustomerMaterialResult[0].Fid : preferredResult.Fid;
                // The field is looked up by its field key, such as FMapId or FCustMatID, not by
                // the property name used to read the row.
                BaseDataField targetField = e.TargetBusinessInfo.GetField(custMapIdKey) as BaseDataField;
                FieldUtils.SetBaseDataFieldValue(base.Context, targetField, dyRow, value);
            }
        }
        /// <summary>
        /// Returns one row per material, in every organisation, for the given master ids; callers
        /// filter on FUSEORGID themselves. The ids are joined with commas, so [10, 20] gives "IN
        /// (10,20)".
        /// </summary>
        private DynamicObjectCollection GetMaterialByMainOrg(Context ctx, List<long> listMasterIds)
        {
            string masterIdList = string.Join(",", listMasterIds);
            string strSql = string.Format("SELECT FMATERIALID,FUSEORGID,FMASTERID FROM T_BD_MATERIAL WHERE FMASTERID IN ({0})", masterIdList);
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, new SqlParam[0]);
        }
        /// <summary>
        /// Gathers the direct-transfer material ids and the customer-keeper ids from the rows. Rows
        /// that come before the first customer-kept row add customer id 0. The two lists are
        /// de-duplicated separately, so their positions no longer pair up.
        /// </summary>
        private Tuple<List<long>, List<long>> GetAllMaterialAndCust(DynamicObjectCollection dycEntryDatas)
        {
            List<long> materialIds = new List<long>();
            List<long> custIds = new List<long>();
            long custId = 0L;
            foreach (DynamicObject entryRow in dycEntryDatas)
            {
                string keeperType = Convert.ToString(entryRow["KeeperTypeId"]);
                if (StringUtils.EqualsIgnoreCase(keeperType, "BD_Customer"))
                {
                    // custId is not reset per row, so a non-customer row after a customer row
                    // repeats the previous customer id.
                    custId = Convert.ToInt64(entryRow["KeeperId_Id"]);
                }
                materialIds.Add(Convert.ToInt64(entryRow["MaterialId_Id"]));
                custIds.Add(custId);
            }
            return Tuple.Create(materialIds.Distinct().ToList(), custIds.Distinct().ToList());
        }
        /// <summary>
        /// Gathers one distinct material id per row. Receivables take the referenced material's
        /// "msterID" (the master id); other forms read materialPropName when the row type has that
        /// property. A row lacking it repeats the previous row's id, or 0 if it is the first row.
        /// </summary>
        private List<long> GetAllMaterialAndCust(DynamicObjectCollection dycEntryDatas, string billTypeId, string materialPropName)
        {
            List<long> materialIds = new List<long>();
            long materialId = 0L;
            foreach (DynamicObject entryRow in dycEntryDatas)
            {
                if (StringUtils.EqualsIgnoreCase(billTypeId.ToUpperInvariant(), "AR_RECEIVABLE"))
                {
                    DynamicObject material = entryRow["MaterialId"] as DynamicObject;
                    materialId = Convert.ToInt64(material?["msterID"]);
                }
                else if (entryRow.DynamicObjectType.Properties.Contains(materialPropName))
                {
                    materialId = Convert.ToInt64(entryRow[materialPropName]);
                }
                materialIds.Add(materialId);
            }
            return materialIds.Distinct().ToList();
        }
    }
}
