/*
 * Rejects bills whose date does not fall after the last costing close date of the organizations
 * tied to each bill. Validate first picks the org fields to read from BillFormId. It then gathers
 * every bill's org ids through GetBillOrgIds, fetches all their close dates in one service call,
 * and checks each bill against each of its own orgs. BillFormId and info must be set before
 * Validate runs, because the field list is chosen by form id and every field key is resolved
 * through info. CheckOrgFieldKeyList is shared state: Validate fills it and GetBillOrgIds reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.App.Data;
using Kingdee.K3.SCM.Contracts;


namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 核算关账日期校验器：校验单据日期是否大于相关组织在核算系统的最后关账日期
    /// </summary>
    [Description("签名时间校验器")]
    public class StockHSBillDateValidator : AbstractValidator
    {
        /// <summary>
        /// 业务字段：创建日期字段
        /// </summary>
        private const string keyFieldKey = "FDate";
        /// <summary>
        /// Exposes the date field key, but Validate reads the date through the "Date" property, not
        /// through this key.
        /// </summary>
        public static string KeyFieldKey { get { return keyFieldKey; } }


        /// <summary>
        /// 单据单据标识
        /// </summary>
        public string BillFormId;
        /// <summary>
        /// Org field key pairs for the current form. Validate rebuilds them on each call and
        /// GetBillOrgIds reads them, so they are only meaningful after Validate has set them.
        /// </summary>
        public List<OwnerOrgVal> CheckOrgFieldKeyList;
        /// <summary>
        /// Business metadata used to resolve the keys in CheckOrgFieldKeyList into fields;
        /// GetBillOrgIds calls GetField on it for every non-blank key.
        /// </summary>
        public BusinessInfo info;

        /// <summary>
        /// 校验实现
        /// </summary>
        /// <param name="dataEntities">单据数据集合</param>
        /// <param name="validateContext">校验设置信息</param>
        /// <param name="ctx">上下文状态</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            // Form ids not listed in GetCheckOrgFieldKeyVal yield an empty list, so bills of those
            // forms pass without any check.
            CheckOrgFieldKeyList = GetCheckOrgFieldKeyVal();
            if (ObjectUtils.IsNullOrEmpty(CheckOrgFieldKeyList) || CheckOrgFieldKeyList.Count == 0)
            {
                return;
            }

            DateTime allowDateMax = KDTimeZone.MinSystemDateTime;
            string billNo = "";

            //取得单据体中所有组织信息
            List<long> orgIds = this.GetOrgIds(dataEntities.ToArray());
            if (orgIds.Count() <= 0)
            {
                return;
            }
            //批量获取组织的最大关账日期时间
            ICommonService commonService = ServiceFactory.GetCommonService(ctx);
            // Close dates are requested for the "HS" subsystem; an org missing from the result is
            // treated below as having no close date.
            IEnumerable<KeyValuePair<long, DateTime>> lstMaxCloseDate = commonService.GetMaxCloseDateByOrgId(ctx, orgIds, "HS");
            //逐行代检查
            foreach (ExtendedDataEntity tmpBillDataEntity in dataEntities)
            {
                billNo = Convert.ToString(tmpBillDataEntity.DataEntity["BillNo"]);
                DateTime docDate = Convert.ToDateTime(tmpBillDataEntity["Date"]);
                string documentstatus = Convert.ToString(tmpBillDataEntity["DocumentStatus"]);
                // A bill already in status "C" is not checked again when it is merely saved; for
                // any other operation or status the date check still runs.
                if (StringUtils.EqualsIgnoreCase(validateContext.OperationNumber, "Save")
                    && StringUtils.EqualsIgnoreCase(documentstatus, "C"))
                {
                    continue;
                }
                #region 检验核算系统关账日期错误时的处理
                //单据日期校验核算系统关账日期，先取业务组织和货主
                List<long> orgIdList = this.GetBillOrgIds(tmpBillDataEntity.DataEntity);
                foreach (long orgId in orgIdList)
                {
                    //取得组织的关账日期
                    allowDateMax = KDTimeZone.MinSystemDateTime;
                    if (orgId > 0)
                    {
                        // FirstOrDefault returns a default pair when the org is missing. Its
                        // DateTime.MinValue is never greater than MinSystemDateTime, so
                        // allowDateMax keeps the minimum.
                        var item = lstMaxCloseDate.FirstOrDefault(p => p.Key == orgId);
                        if (item.Value > KDTimeZone.MinSystemDateTime)
                        {
                            allowDateMax = item.Value;
                        }
                    }

                    bool inClosedPeriod = false;
                    string message = string.Empty;
                    string strCheckDim = "";
                    // The dimension label is the same text for every org checked, whether the id
                    // came from a settle org field or an owner field.
                    strCheckDim = ResManager.LoadKDString("货主组织在核算系统最后关账日期", "004075030003874", SubSystemType.SCM);
                    // Adding one day makes the whole close day count as closed. With a close date
                    // at midnight of day D, a bill dated at any time on day D is earlier than D+1
                    // and fails, while a bill dated D+1 passes. With no close date the limit is
                    // one day past the system minimum, which ordinary bill dates pass.
                    inClosedPeriod = docDate < allowDateMax.AddDays(1);
                    message = ResManager.LoadKDString("单据{0}日期{1}必须大于{2}{3}", "004075030003871", SubSystemType.SCM);
                    if (inClosedPeriod)
                    {
                        // A bill-level error with row index 0; the message is filled with bill
                        // number, bill date, label and close date, in that order.
                        ValidationErrorInfo error = new ValidationErrorInfo(
                            "",
                            tmpBillDataEntity.DataEntity["Id"].ToString(),
                            tmpBillDataEntity.DataEntityIndex,
                            0,
                            "StockBillTemplate002",
                            string.Format(message, new object[]{
                                billNo,
                                docDate.ToShortDateString(),
                                strCheckDim,
                                allowDateMax.ToShortDateString()
                            }),
                            "",
                            ErrorLevel.SysError);
                        validateContext.AddError(tmpBillDataEntity.DataEntity, error);
                    }
                }
                #endregion
            }
        }
        /// <summary>
        /// 获取所有单据中的组织Ids
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <returns></returns>
        private List<long> GetOrgIds(ExtendedDataEntity[] dataEntities)
        {
            List<long> orgIds = new List<long>();

            foreach (ExtendedDataEntity tmpBillDataEntity in dataEntities)
            {
                List<long> orgIdList = this.GetBillOrgIds(tmpBillDataEntity.DataEntity);
                orgIds.AddRange(orgIdList);
            }
            // The same org can appear on many bills; Distinct keeps one entry per org in the
            // service request.
            return orgIds.Distinct().ToList();
        }
        /// <summary>
        /// 取得单据中所有组织信息
        /// </summary>
        /// <param name="billdata"></param>
        /// <returns></returns>
        private List<long> GetBillOrgIds(DynamicObject billdata)
        {
            // Gathers org ids for one bill from the configured header or sub-header fields, and
            // for SAL_OUTSTOCK and SAL_RETURNSTOCK bills also from each detail row's owner. An id
            // is kept only when it is positive, and only once, in first-seen order.
            List<long> orgIds = new List<long>();
            long orgId = 0;
            string OwnerTypeID = "";
            Field fieldOwnerType;
            Field fieldOwnerId;
            DynamicObject ownerTypeSubHeadRow;
            DynamicObject orgSubHeadRow;
            DynamicObject ownerSubHeadRow;
            foreach (OwnerOrgVal ownerOrgV in CheckOrgFieldKeyList)
            {
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(ownerOrgV.OwnerIdFieldKey))
                {
                    // With no type key, the id field is taken as an org without any check, as for
                    // the FSettleOrgId entries.
                    if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ownerOrgV.OwnerTypeFieldKey))
                    {//不存在货主类型
                        fieldOwnerId = info.GetField(ownerOrgV.OwnerIdFieldKey);
                        if (fieldOwnerId.Entity is SubHeadEntity)
                        {
                            // A sub-header entity is stored as a collection, so the value is taken
                            // from its first row; the referenced id sits in the property name plus
                            // "_Id".
                            orgSubHeadRow = (billdata[fieldOwnerId.Entity.EntryName] as DynamicObjectCollection)[0];
                            orgId = Convert.ToInt64(orgSubHeadRow[fieldOwnerId.PropertyName + "_Id"]);
                        }
                        else if (fieldOwnerId.Entity is HeadEntity)
                        {
                            orgId = Convert.ToInt64(billdata[fieldOwnerId.PropertyName + "_Id"]);
                        }
                        if (orgId > 0 && orgIds.Contains(orgId) == false)
                            orgIds.Add(orgId);
                    }
                    else
                    {
                        // With a type key, the id counts as an org only when the type field holds
                        // "BD_OwnerOrg"; an owner of any other type is left out.
                        fieldOwnerType = info.GetField(ownerOrgV.OwnerTypeFieldKey);
                        fieldOwnerId = info.GetField(ownerOrgV.OwnerIdFieldKey);
                        if (fieldOwnerType.Entity is SubHeadEntity)
                        {
                            ownerTypeSubHeadRow = (billdata[fieldOwnerType.Entity.EntryName] as DynamicObjectCollection)[0];
                            OwnerTypeID = Convert.ToString(ownerTypeSubHeadRow[fieldOwnerType.PropertyName]);
                        }
                        else if (fieldOwnerType.Entity is HeadEntity)
                        {
                            OwnerTypeID = Convert.ToString(billdata[fieldOwnerType.PropertyName]);
                        }
                        if (fieldOwnerId.Entity is SubHeadEntity)
                        {
                            ownerSubHeadRow = (billdata[fieldOwnerId.Entity.EntryName] as DynamicObjectCollection)[0];
                            orgId = Convert.ToInt64(ownerSubHeadRow[fieldOwnerId.PropertyName + "_Id"]);
                        }
                        else if (fieldOwnerId.Entity is HeadEntity)
                        {
                            orgId = Convert.ToInt64(billdata[fieldOwnerId.PropertyName + "_Id"]);
                        }
                        if (OwnerTypeID.Equals("BD_OwnerOrg")
                            && orgId > 0 && orgIds.Contains(orgId) == false)
                            orgIds.Add(orgId);
                    }
                }
            }
            //明细货主层面检查关账日期
            if (StringUtils.EqualsIgnoreCase(this.BillFormId, "SAL_OUTSTOCK")
                || StringUtils.EqualsIgnoreCase(this.BillFormId, "SAL_RETURNSTOCK"))
            {
                string entityKey = StringUtils.EqualsIgnoreCase(this.BillFormId, "SAL_OUTSTOCK") ? "SAL_OUTSTOCKENTRY" : "SAL_RETURNSTOCKENTRY";
                DynamicObjectCollection billitemdatas = billdata[entityKey] as DynamicObjectCollection;
                foreach (DynamicObject drItemData in billitemdatas)
                {
                    //明细项目货主关账日期检查  货主
                    orgId = Convert.ToInt64(drItemData["OwnerID_Id"]);
                    OwnerTypeID = drItemData["OwnerTypeID"].ToString();
                    if (OwnerTypeID.Equals("BD_OwnerOrg")
                        && orgId > 0 && orgIds.Contains(orgId) == false)
                        orgIds.Add(orgId);
                }
            }

            return orgIds;
        }
        /// <summary>
        /// 取得单据要检查的组织信息
        /// </summary>
        /// <returns></returns>
        private List<OwnerOrgVal> GetCheckOrgFieldKeyVal()
        {
            // Maps the upper-cased form id to the field key pairs to read; a blank type key means
            // the id field is taken without a type check. Form ids that are not listed give an
            // empty list, which makes Validate skip the batch.
            List<OwnerOrgVal> tmpOwnerOrgVal = new List<OwnerOrgVal>();
            OwnerOrgVal ownerOrgVal;

            // BillFormId must not be null here, since it is upper-cased directly.
            switch (this.BillFormId.ToUpperInvariant())
            {
                case "SAL_OUTSTOCK":
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "";
                    ownerOrgVal.OwnerIdFieldKey = "FSettleOrgId";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    break;
                case "STK_INSTOCK":
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "";
                    ownerOrgVal.OwnerIdFieldKey = "FSettleOrgId";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "FOwnerTypeIdHead";
                    ownerOrgVal.OwnerIdFieldKey = "FOwnerIdHead";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    break;
                // STK_TRANSFEROUT reads the FOwnerInIdHead pair alongside FOwnerIdHead, while
                // STK_TRANSFERIN reads the FOwnerOutIdHead pair instead.
                case "STK_TRANSFEROUT":
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "FOwnerTypeInIdHead";
                    ownerOrgVal.OwnerIdFieldKey = "FOwnerInIdHead";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "FOwnerTypeIdHead";
                    ownerOrgVal.OwnerIdFieldKey = "FOwnerIdHead";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    break;
                case "STK_TRANSFERIN":
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "FOwnerTypeOutIdHead";
                    ownerOrgVal.OwnerIdFieldKey = "FOwnerOutIdHead";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "FOwnerTypeIdHead";
                    ownerOrgVal.OwnerIdFieldKey = "FOwnerIdHead";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    break;
                case "SAL_RETURNSTOCK":
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "";
                    ownerOrgVal.OwnerIdFieldKey = "FSettleOrgId";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    break;
                case "PUR_MRB":
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "";
                    ownerOrgVal.OwnerIdFieldKey = "FSettleOrgId";
                    tmpOwnerOrgVal.Add(ownerOrgVal);
                    ownerOrgVal = new OwnerOrgVal();
                    ownerOrgVal.OwnerTypeFieldKey = "FOwnerTypeIdHead";
                    ownerOrgVal.OwnerIdFieldKey = "FOwnerIdHead";
                    tmpOwnerOrgVal.Add(ownerOrgVal);

                    break;

                default:
                    break;
            }
            return tmpOwnerOrgVal;
        }
    }
    /// <summary>
    /// A pair of field keys. OwnerIdFieldKey holds the org reference, and OwnerTypeFieldKey names
    /// the field whose value must be "BD_OwnerOrg" for that reference to count. Leave the type key
    /// blank to take the id without a type check; a blank id key makes GetBillOrgIds ignore the
    /// pair.
    /// </summary>
    public class OwnerOrgVal
    {
        public string OwnerTypeFieldKey;
        public string OwnerIdFieldKey;
    }
}
