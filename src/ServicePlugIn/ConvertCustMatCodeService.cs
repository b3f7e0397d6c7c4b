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
            ICommonService commonService = ServiceHelper.GetService<ICommonService>();
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            string text5 = "";
            string text6 = "";
            string formId = e.TargetBusinessInfo.GetForm().Id;
            // Each supported target form maps to its entry key, the customer-material field key
            // (text2), its property name (text3), and the material, customer and organisation
            // property names; other forms leave these empty.
            string text7 = formId.ToUpperInvariant();
            switch (text7)
            {
                case "SAL_SALEORDER":
                    text = "SALEORDERENTRY";
                    text2 = "FMapId";
                    text3 = "MapId";
                    text4 = "MaterialId_Id";
                    text5 = "CustId_Id";
                    text6 = "SaleOrgId_Id";
                    break;
                case "SAL_OUTSTOCK":
                    text = "SAL_OUTSTOCKENTRY";
                    text2 = "FCustMatID";
                    text3 = "CustMatID";
                    text4 = "MaterialId_Id";
                    text5 = "CustomerId_Id";
                    text6 = "StockOrgId_Id";
                    break;
                case "SAL_DELIVERYNOTICE":
                    text = "SAL_DELIVERYNOTICEENTRY";
                    text2 = "FCustMatID";
                    text3 = "CustMatID";
                    text4 = "MaterialId_Id";
                    text5 = "CustomerId_Id";
                    text6 = "DeliveryOrgId_Id";
                    break;
                case "SAL_RETURNSTOCK":
                    text = "SAL_RETURNSTOCKENTRY";
                    text2 = "FMapId";
                    text3 = "MapId";
                    text4 = "MaterialId_Id";
                    text5 = "RetcustId_Id";
                    text6 = "StockOrgId_Id";
                    break;
                case "SAL_RETURNNOTICE":
                    text = "SAL_RETURNNOTICEENTRY";
                    text2 = "FMapId";
                    text3 = "MapId";
                    text4 = "MaterialId_Id";
                    text5 = "RetcustId_Id";
                    text6 = "RetOrgId_Id";
                    break;
                case "STK_TRANSFERDIRECT":
                    text = "TransferDirectEntry";
                    text2 = "FCustMatId";
                    text3 = "CustMatId";
                    text4 = "MaterialId_Id";
                    text5 = "KeeperTypeId_Id";
                    text6 = "StockOutOrgId_Id";
                    break;
                case "CRM_CONTRACT":
                    text = "FCRMContractEntry";
                    text2 = "FMapId";
                    text3 = "MapId";
                    text4 = "MaterialId_Id";
                    text5 = "FCUSTID_Id";
                    text6 = "FSALEORGID_Id";
                    break;
                case "AR_RECEIVABLE":
                    // The receivable form uses an entry key, and property and field names that
                    // differ in style from the other forms.
                    text = "AP_PAYABLEENTRY";
                    text2 = "FCustMatID";
                    text3 = "FCustMatID";
                    text4 = "MaterialId_Id";
                    text5 = "CUSTOMERID_Id";
                    text6 = "SALEORGID_Id";
                    break;
                case "SAL_CONSIGNMENTSETTLE":
                    text = "SelBillEntity";
                    text2 = "FMapIdRow";
                    text3 = "MapId";
                    text4 = "MaterialId_Id";
                    text5 = "CustId_Id";
                    text6 = "SaleOrgId_Id";
                    break;
                case "STK_MISDELIVERY":
                    text = "BillEntry";
                    text2 = "FCustMatID";
                    text3 = "CustMatID";
                    text4 = "MaterialId_Id";
                    text5 = "CustId_Id";
                    text6 = "StockOrgId_Id";
                    break;
            }
            DynamicObjectCollection dynamicObjectCollection = null;
            long num = 0L;
            if (e.Result.FindByEntityKey("FBillHead") != null)
            {
                ExtendedDataEntity[] array = e.Result.FindByEntityKey("FBillHead");
                for (int i = 0; i < array.Length; i++)
                {
                    ExtendedDataEntity extendedDataEntity = array[i];
                    // The main organisation of each target bill decides whether customer material
                    // mapping is enabled.
                    num = Convert.ToInt64(extendedDataEntity.DataEntity[e.TargetBusinessInfo.MainOrgField.PropertyName + "_Id"]);
                    bool flag = false;
                    object obj;
                    // Receivables read their own AR parameter; every other form reads the sales
                    // parameter.
                    if (StringUtils.EqualsIgnoreCase(formId, "AR_RECEIVABLE"))
                    {
                        obj = commonService.GetSystemProfile(base.Context, num, "AR_SystemParameter", "FUseCustMatMapping", false);
                    }
                    else
                    {
                        obj = commonService.GetSystemProfile(base.Context, num, "SAL_SystemParameter", "UseCustMatMapping", false);
                    }
                    // A missing parameter counts as disabled.
                    flag = (obj != null && Convert.ToBoolean(obj));
                    if (flag)
                    {
                        dynamicObjectCollection = (extendedDataEntity.DataEntity[text] as DynamicObjectCollection);
                        long orgId = 0L;
                        long num2 = 0L;
                        // Bills without entry rows are skipped.
                        if (dynamicObjectCollection != null && dynamicObjectCollection.Count > 0)
                        {
                            orgId = Convert.ToInt64(extendedDataEntity.DataEntity[text6]);
                            List<long> list = new List<long>();
                            List<long> list2 = new List<long>();
                            string text8 = formId.ToUpperInvariant();
                            switch (text8)
                            {
                                case "SAL_SALEORDER":
                                case "SAL_OUTSTOCK":
                                case "SAL_DELIVERYNOTICE":
                                case "SAL_RETURNSTOCK":
                                case "SAL_RETURNNOTICE":
                                case "SAL_CONSIGNMENTSETTLE":
                                case "AR_RECEIVABLE":
                                case "STK_MISDELIVERY":
                                    orgId = Convert.ToInt64(extendedDataEntity.DataEntity[text6]);
                                    num2 = Convert.ToInt64(extendedDataEntity.DataEntity[text5]);
                                    list2.Add(num2);
                                    list = this.GetAllMaterialAndCust(dynamicObjectCollection, formId, text4);
                                    break;
                                case "CRM_CONTRACT":
                                    {
                                        orgId = Convert.ToInt64(extendedDataEntity.DataEntity[text6]);
                                        DynamicObject dynamicObject = extendedDataEntity.DataEntity["FCUSTID"] as DynamicObject;
                                        DynamicObject dynamicObject2 = extendedDataEntity.DataEntity["FBDCUSTID"] as DynamicObject;
                                        // The contract prefers FBDCUSTID and falls back to FCUSTID
                                        // when that is absent; 0 when both are missing.
                                        long num3 = (dynamicObject2 != null) ? Convert.ToInt64(dynamicObject2["Id"].ToString()) : 0L;
                                        num2 = num3;
                                        long num4 = (dynamicObject == null) ? 0L : Convert.ToInt64(dynamicObject["Id"].ToString());
                                        num2 = ((num2 == 0L) ? num4 : num2);
                                        list2.Add(num2);
                                        list = this.GetAllMaterialAndCust(dynamicObjectCollection, formId, text4);
                                        break;
                                    }
                                case "STK_TRANSFERDIRECT":
                                    {
                                        orgId = Convert.ToInt64(extendedDataEntity.DataEntity[text6]);
                                        // Transfers take customers from each row's keeper, so the
                                        // customer list may hold several ids, including 0 for rows
                                        // whose keeper is not a customer.
                                        Tuple<List<long>, List<long>> allMaterialAndCust = this.GetAllMaterialAndCust(dynamicObjectCollection);
                                        list = allMaterialAndCust.Item1;
                                        list2 = allMaterialAndCust.Item2;
                                        break;
                                    }
                                default:
                                    break;
                            }
                            List<CustomerMaterialResult> list3 = new List<CustomerMaterialResult>();
                            if (StringUtils.EqualsIgnoreCase(formId, "AR_RECEIVABLE"))
                            {
                                // Receivable rows carry material master ids, so each is converted
                                // to the material record used by this organisation before codes
                                // are looked up.
                                DynamicObjectCollection materialByMainOrg = this.GetMaterialByMainOrg(base.Context, list);
                                List<long> list4 = new List<long>();
                                foreach (long i2 in list)
                                {
                                    // FirstOrDefault returns null when the master has no material
                                    // in this organisation, which gives the id 0 and so no code.
                                    DynamicObject dynamicObject3 = materialByMainOrg.Where((DynamicObject n) => Convert.ToInt64(n["FMASTERID"]) == i2 && Convert.ToInt64(n["FUSEORGID"]) == orgId).FirstOrDefault<DynamicObject>();
                                    list4.Add(Convert.ToInt64(dynamicObject3?["FMATERIALID"]));
                                }
                                list3 = commonService.GetRelativeCodeByBatchMaterialAndCust(base.Context, list4, list2, orgId);
                                foreach (DynamicObject dynamicObject4 in dynamicObjectCollection)
                                {
                                    // Receivable and transfer rows only get a code when the row
                                    // has none yet.
                                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dynamicObject4[text3 + "_Id"]))
                                    {
                                        DynamicObject dynamicObject5 = dynamicObject4["MaterialId"] as DynamicObject;
                                        long masterId = Convert.ToInt64(dynamicObject5?["msterID"]);
                                        DynamicObject dynamicObject6 = materialByMainOrg.Where((DynamicObject n) => Convert.ToInt64(n["FMASTERID"]) == masterId && Convert.ToInt64(n["FUSEORGID"]) == orgId).FirstOrDefault<DynamicObject>();
                                        long convertMId = Convert.ToInt64(dynamicObject6?["FMATERIALID"]);
                                        List<CustomerMaterialResult> listCustomerMaterialResult = (from n in list3
                                                                                                   where n.FMaterialId == convertMId
                                                                                                   select n).ToList<CustomerMaterialResult>();
                                        this.SetDefaultCustMatCode(e, listCustomerMaterialResult, dynamicObject4, text2);
                                    }
                                }
                            }
                            else if (StringUtils.EqualsIgnoreCase(formId, "STK_TRANSFERDIRECT"))
                            {
                                list3 = commonService.GetRelativeCodeByBatchMaterialAndCust(base.Context, list, list2, orgId);
                                foreach (DynamicObject dynamicObject7 in dynamicObjectCollection)
                                {
                                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dynamicObject7[text3 + "_Id"]))
                                    {
                                        // This converts the keeper id but does not use the result;
                                        // the customer used for lookup came from
                                        // GetAllMaterialAndCust.
                                        string text9 = Convert.ToString(dynamicObject7["KeeperTypeId"]);
                                        if (StringUtils.EqualsIgnoreCase(text9, "BD_Customer"))
                                        {
                                            Convert.ToInt64(dynamicObject7["KeeperId_Id"]);
                                        }
                                        long materialId = Convert.ToInt64(dynamicObject7[text4]);
                                        List<CustomerMaterialResult> listCustomerMaterialResult = (from n in list3
                                                                                                   where n.FMaterialId == materialId
                                                                                                   select n).ToList<CustomerMaterialResult>();
                                        this.SetDefaultCustMatCode(e, listCustomerMaterialResult, dynamicObject7, text2);
                                    }
                                }
                            }
                            else
                            {
                                DynamicObject dynamicObject8 = null;
                                string text10 = "";
                                list3 = commonService.GetRelativeCodeByBatchMaterialAndCust(base.Context, list, list2, orgId);
                                foreach (DynamicObject dynamicObject9 in dynamicObjectCollection)
                                {
                                    bool flag2 = false;
                                    // An existing code id is compared by its first two '&' parts,
                                    // and on a match it is rebuilt with the third part replaced by
                                    // this organisation.
                                    dynamicObject8 = (dynamicObject9[text3] as DynamicObject);
                                    text10 = ((dynamicObject8 == null) ? "" : Convert.ToString(dynamicObject8["Id"]));
                                    DynamicObject dynamicObject10 = dynamicObject9["MaterialID"] as DynamicObject;
                                    string text11 = (dynamicObject10 == null) ? "" : Convert.ToString(dynamicObject10["Id"]);
                                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(text10))
                                    {
                                        // Example: an existing id "5&9&100&X" matching a result
                                        // "5&9&200" becomes "5&9&<orgId>&X"; a three-part id
                                        // simply becomes "5&9&<orgId>".
                                        string[] array2 = text10.Split(new char[]
                                        {
                                            '&'
                                        });
                                        if (list3.Count > 0)
                                        {
                                            foreach (CustomerMaterialResult current in list3)
                                            {
                                                string text12 = current.Fid.ToString();
                                                string[] array3 = text12.Split(new char[]
                                                {
                                                    '&'
                                                });
                                                // Assumes both ids contain at least two
                                                // '&'-separated parts; fewer throws
                                                // IndexOutOfRangeException.
                                                if (array3[0] == array2[0] && array3[1] == array2[1])
                                                {
                                                    text10 = array2[0] + "&" + array2[1] + "&" + orgId.ToString();
                                                    if (array2.Length >= 4)
                                                    {
                                                        for (int j = 3; j < array2.Length; j++)
                                                        {
                                                            text10 = text10 + "&" + array2[j];
                                                        }
                                                    }
                                                    dynamicObject9[text3 + "_Id"] = text10;
                                                    flag2 = true;
                                                }
                                            }
                                        }
                                    }
                                    // Rows with no code, or whose code matched nothing, get a
                                    // default code for their material.
                                    if (!flag2)
                                    {
                                        long materialId = Convert.ToInt64(dynamicObject9[text4]);
                                        List<CustomerMaterialResult> listCustomerMaterialResult = (from n in list3
                                                                                                   where n.FMaterialId == materialId
                                                                                                   select n).ToList<CustomerMaterialResult>();
                                        this.SetDefaultCustMatCode(e, listCustomerMaterialResult, dynamicObject9, text2);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        private void SetDefaultCustMatCode(AfterConvertEventArgs e, List<CustomerMaterialResult> listCustomerMaterialResult, DynamicObject dyRow, string custMapIdKey)
        {
            // When nothing matches, the row is left unchanged.
            if (listCustomerMaterialResult.Count > 0)
            {
                // Preference order: a record flagged for default carry, then one bound to a
                // customer (FCustId > 0), then the first record.
                CustomerMaterialResult customerMaterialResult = listCustomerMaterialResult.FirstOrDefault((CustomerMaterialResult item) => item.FDefCarry);
                CustomerMaterialResult customerMaterialResult2 = customerMaterialResult ?? listCustomerMaterialResult.FirstOrDefault((CustomerMaterialResult item) => item.FCustId > 0L);
                string value = (customerMaterialResult2 == null) ? listCustomerMaterialResult[0].Fid : customerMaterialResult2.Fid;
                BaseDataField targetField = e.TargetBusinessInfo.GetField(custMapIdKey) as BaseDataField;
                FieldUtils.SetBaseDataFieldValue(base.Context, targetField, dyRow, value);
            }
        }
        private DynamicObjectCollection GetMaterialByMainOrg(Context ctx, List<long> listMasterIds)
        {
            // An empty list produces "IN ()", which is invalid SQL; the ids are numbers, so
            // joining them is enough to build the list.
            string arg = string.Join<long>(",", listMasterIds);
            string strSql = string.Format("SELECT FMATERIALID,FUSEORGID,FMASTERID FROM T_BD_MATERIAL WHERE FMASTERID IN ({0})", arg);
            return DBUtils.ExecuteDynamicObject(ctx, strSql, null, null, CommandType.Text, new SqlParam[0]);
        }
        /// <summary>
        /// Returns distinct material ids and distinct keeper customer ids over all rows.
        /// </summary>
        private Tuple<List<long>, List<long>> GetAllMaterialAndCust(DynamicObjectCollection dycEntryDatas)
        {
            List<long> list = new List<long>();
            List<long> list2 = new List<long>();
            long num = 0L;
            long num2 = 0L;
            foreach (DynamicObject dynamicObject in dycEntryDatas)
            {
                string text = Convert.ToString(dynamicObject["KeeperTypeId"]);
                if (StringUtils.EqualsIgnoreCase(text, "BD_Customer"))
                {
                    // num2 is not reset per row, so a non-customer row after a customer row
                    // repeats the previous customer id.
                    num2 = Convert.ToInt64(dynamicObject["KeeperId_Id"]);
                }
                num = Convert.ToInt64(dynamicObject["MaterialId_Id"]);
                list.Add(num);
                list2.Add(num2);
            }
            return Tuple.Create<List<long>, List<long>>(list.Distinct<long>().ToList<long>(), list2.Distinct<long>().ToList<long>());
        }
        /// <summary>
        /// For receivables returns material master ids; for other forms, the material property
        /// value, or the previous row's value when the property is absent.
        /// </summary>
        private List<long> GetAllMaterialAndCust(DynamicObjectCollection dycEntryDatas, string billTypeId, string materialPropName)
        {
            List<long> list = new List<long>();
            long num = 0L;
            foreach (DynamicObject dynamicObject in dycEntryDatas)
            {
                if (StringUtils.EqualsIgnoreCase(billTypeId.ToUpperInvariant(), "AR_RECEIVABLE"))
                {
                    DynamicObject dynamicObject2 = dynamicObject["MaterialId"] as DynamicObject;
                    num = Convert.ToInt64(dynamicObject2?["msterID"]);
                }
                else if (dynamicObject.DynamicObjectType.Properties.Contains(materialPropName))
                {
                    num = Convert.ToInt64(dynamicObject[materialPropName]);
                }
                list.Add(num);
            }
            return list.Distinct<long>().ToList<long>();
        }
    }
}
