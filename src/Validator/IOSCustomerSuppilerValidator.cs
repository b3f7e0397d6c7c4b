/*
 * Checks each bill for the base data needed by settlement between organizations, and adds one
 * combined warning per bill when any is missing. The customer check takes every distinct use
 * organization in the entry rows and asks for a customer whose corresponding organization is the
 * bill's corresponding organization. The supplier check asks, for the settlement organization, for
 * a supplier for each distinct corresponding organization in the rows. Both checks run only when
 * the owner type is BD_OwnerOrg and both query ICommonService.GetCustomOrSupplier. Each returns
 * its messages joined by newlines, and Validate merges them.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Validator
{
    public class IOSCustomerSuppilerValidator : AbstractValidator
    {

        /// <summary>
        /// 客户使用组织key
        /// </summary>
        public string CustomerUseOrg_Key { get; set; }
        /// <summary>
        /// 客户对应组织key
        /// </summary>
        public string CustomerCorrOrg_Key { get; set; }
        /// <summary>
        /// 客户权利/所有者类型标记
        /// </summary>
        public string CustomerHiddenField_Key { get; set; }
        /// <summary>
        /// 供应商使用组织key
        /// </summary>
        public string SuppilerUseOrg_Key { get; set; }
        /// <summary>
        /// 供应商对应组织key
        /// </summary>
        public string SuppilerCorrOrg_Key { get; set; }
        /// <summary>
        /// 供应商权利/所有者类型标记
        /// </summary>
        public string SuppilerHiddenField_Key { get; set; }
        /// <summary>
        /// Owner type field, in the same key format as the other keys: either a header field name,
        /// or an entry name and field name joined by a semicolon. Both checks compare its string
        /// value with BD_OwnerOrg, ignoring case.
        /// </summary>
        public string OwnerTypeField_Key { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        /// <summary>
        /// Receives an interaction flag named after the warning code whenever a bill produces a
        /// warning.
        /// </summary>
        public OperateOption option { get; set; }
        public override void Validate(ExtendedDataEntity[]
            dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            string result = string.Empty;
            // Resolved once and shared by both checks for every bill in the batch.
            ICommonService service = ServiceHelper.GetService<ICommonService>();

            foreach (ExtendedDataEntity item in dataEntities)
            {
                result = HandlerCustomer(service, item);
                string suppilerResult = HandlerSuppliers(service, item);
                // Customer messages come first, with a newline before the supplier messages. If
                // only customer messages exist, a trailing newline is still added, which is why
                // the test below trims before checking the length.
                result = result.Length > 0 ? result + "\n" + suppilerResult : suppilerResult;
                if (result.Trim().Length > 0)
                {
                    string BillID = Convert.ToString(item["Id"]);

                    // Recorded at warning level with the bill id, entity index and row index, so
                    // the whole combined text appears once per bill.
                    validateContext.AddError(null, new ValidationErrorInfo("", BillID, item.DataEntityIndex, item.RowIndex, "IOSCustomerSuppilerValidator001", result, "", ErrorLevel.Warning));

                    // The flag carries the same code as the warning, so the option records that
                    // this validator warned.
                    OperateOptionExt.AddInteractionFlag(option, "IOSCustomerSuppilerValidator001");
                }



            }


        }

        /// <summary>
        /// 客户
        /// </summary>
        /// <param name="service"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        private string HandlerCustomer(ICommonService service, ExtendedDataEntity item)
        {
            string result = string.Empty;
            string[] arrKey = new String[2];

            List<DynamicObject> totalUseOrgList = new List<DynamicObject>();
            List<long> totalUseOrgIdList = new List<long>();

            // Chooses below between reporting missing customers per use organization and reporting
            // only when no customer exists at all.
            bool isBaseDataShare = IsBaseDataShare(Context, "BD_Customer");
            //使用组织
            arrKey = CustomerUseOrg_Key.Split(';');
            // With an entry;field key this is the entry collection. The loop below reads use
            // organizations row by row, so this key is expected in entry;field form.
            DynamicObjectCollection entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            for (int i = 0; i < entryRows.Count; i++)
            {
                DynamicObject useOrg = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows[i][arrKey[1]]) as DynamicObject;
                // Deduplicates by Id so that rows sharing an organization count once and the
                // object list stays parallel to the id list.
                if (useOrg != null
                    &&
                    totalUseOrgList.Where(x => Convert.ToInt64(x["Id"]) == Convert.ToInt64(useOrg["Id"])).Count() == 0
                    )
                {
                    totalUseOrgList.Add(useOrg);
                    totalUseOrgIdList.Add(Convert.ToInt64(useOrg["Id"]));
                }
            }

            //对应组织
            arrKey = CustomerCorrOrg_Key.Split(';');
            entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            // Only the first row supplies the corresponding organization, so every row is assumed
            // to share it; an entry with no rows supplies none.
            DynamicObject corresponOrg = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows.FirstOrDefault()?[arrKey[1]]) as DynamicObject;

            //权利/所有者
            arrKey = CustomerHiddenField_Key.Split(';');
            entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            DynamicObject ownerOrg = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows.FirstOrDefault()?[arrKey[1]]) as DynamicObject;

            //权利/所有者类型标记
            arrKey = OwnerTypeField_Key.Split(';');
            entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            // A value that is not a string becomes null, which skips the whole check.
            string ownerType = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows.FirstOrDefault()?[arrKey[1]]) as string;
            
            if (corresponOrg != null)
            {
                long corresponOrgId = Convert.ToInt64(corresponOrg["Id"]);
                if (ownerType != null
                    && ownerType.EqualsIgnoreCase("BD_OwnerOrg"))
                {
                    // A use organization that is itself the corresponding organization is not
                    // checked. For example, with use organizations 1, 2 and 3 and corresponding
                    // organization 2, only 1 and 3 remain.
                    if (totalUseOrgIdList.Contains(corresponOrgId))
                    {
                        totalUseOrgIdList.Remove(corresponOrgId);
                        totalUseOrgList.Remove(totalUseOrgList.Where(x => Convert.ToInt64(x["Id"]) == corresponOrgId).FirstOrDefault());
                    }

                    //只验证【对应组织】
                    if (totalUseOrgIdList.Count > 0)
                    {
                        // Passes the remaining use organizations with the one corresponding
                        // organization; the flag is false here and true in the supplier check.
                        DynamicObjectCollection customers = service.GetCustomOrSupplier(Context, totalUseOrgIdList, new List<long>() { corresponOrgId }, false);
                        if (!isBaseDataShare)
                        {
                            if (customers != null)
                            {
                                List<long> resultUseOrgId = new List<long>();
                                foreach (DynamicObject customer in customers)
                                {
                                    resultUseOrgId.Add(Convert.ToInt64(customer["FUseOrgId"]));
                                }
                                // Each remaining use organization with no returned row gets its
                                // own message. For example, if organizations 1 and 3 are checked
                                // and rows come back only for FUseOrgId 1, only organization 3 is
                                // reported.
                                foreach (DynamicObject useOrg in totalUseOrgList.Where(x => !resultUseOrgId.Contains(Convert.ToInt64(x["Id"]))))
                                {
                                    string error = string.Format(
                           ResManager.LoadKDString("【{0}】组织下找不到对应组织是【{1}】的任何客户资料（未设置或未分配），如果不正确设置相关基础资料继续保存，后续组织间结算创建结算清单时将不会成功。"
                                                , "004075030006524", SubSystemType.SCM)
                           , useOrg["Name"], corresponOrg["Name"]);

                                    result = result.Length > 0 ? result + "\n" + error : error;

                                }
                            }
                        }
                        else if (ObjectUtils.IsNullOrEmpty(customers) || customers.Count == 0)
                        {
                            // For shared customer data a single message names only the
                            // corresponding organization, and it is produced only when the query
                            // returns no rows.
                            result = string.Format(
                            ResManager.LoadKDString("找不到对应组织是【{0}】的任何客户资料，如果不正确设置相关基础资料继续保存，后续组织间结算创建结算清单时将不会成功。"
                                               , "004075000021361", SubSystemType.SCM)
                            , corresponOrg["Name"]);
                        }
                    }



                }
            }

            return result;
        }

        /// <summary>
        /// 供应商
        /// </summary>
        /// <param name="service"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        private string HandlerSuppliers(ICommonService service, ExtendedDataEntity item)
        {
            string result = string.Empty;
            string[] arrKey = new String[2];

            List<DynamicObject> totalCorresponOrgList = new List<DynamicObject>();
            List<long> totalCorresponOrgIdList = new List<long>();
            arrKey = SuppilerUseOrg_Key.Split(';');
            DynamicObjectCollection entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            // The settlement organization comes from the first entry row, or from the header field
            // when the key has no semicolon.
            DynamicObject settleOrg = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows.FirstOrDefault()?[arrKey[1]]) as DynamicObject;

            //对应组织
            arrKey = SuppilerCorrOrg_Key.Split(';');
            entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            // Collects each distinct corresponding organization across all rows, matched by Id.
            for (int i = 0; i < entryRows.Count; i++)
            {
                DynamicObject corresponOrg = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows[i][arrKey[1]]) as DynamicObject;
                if (corresponOrg != null
                    && totalCorresponOrgList.Where(x => Convert.ToInt64(x["Id"]) == Convert.ToInt64(corresponOrg["Id"])).Count() == 0
                    )
                {
                    totalCorresponOrgList.Add(corresponOrg);
                    totalCorresponOrgIdList.Add(Convert.ToInt64(corresponOrg["Id"]));

                }
            }

            //权利/所有者
            arrKey = SuppilerHiddenField_Key.Split(';');
            entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            DynamicObject ownerOrg = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows.FirstOrDefault()?[arrKey[1]]) as DynamicObject;

            //权利/所有者类型标记
            arrKey = OwnerTypeField_Key.Split(';');
            entryRows = (arrKey.Length > 1 ? item.DataEntity[arrKey[0]] : null) as DynamicObjectCollection;
            string ownerType = (entryRows == null ? item.DataEntity[arrKey[0]] : entryRows.FirstOrDefault()?[arrKey[1]]) as string;

            if (settleOrg != null)
            {
                long settleOrgID = Convert.ToInt64(settleOrg["Id"]);
                if (ownerType != null
                    &&
                    ownerType.EqualsIgnoreCase("BD_OwnerOrg"))
                {
                    // A corresponding organization equal to the settlement organization is not
                    // checked.
                    if (totalCorresponOrgIdList.Contains(settleOrgID))
                    {
                        totalCorresponOrgIdList.Remove(settleOrgID);
                        totalCorresponOrgList.Remove(totalCorresponOrgList.Where(x => Convert.ToInt64(x["Id"]) == settleOrgID).FirstOrDefault());
                    }

                    //只验证【使用组织】
                    if (totalCorresponOrgIdList.Count > 0)
                    {
                        // The query runs in the opposite direction to the customer check: one use
                        // organization, the settlement organization, against many corresponding
                        // organizations.
                        DynamicObjectCollection suppliers = service.GetCustomOrSupplier(Context
                            , new List<long>() { settleOrgID }
                            , totalCorresponOrgIdList, true
                            );
                        if (suppliers != null)
                        {
                            List<long> resultcorresponOrgId = new List<long>();
                            foreach (DynamicObject supplier in suppliers)
                            {
                                resultcorresponOrgId.Add(Convert.ToInt64(supplier["FCorrespondOrgId"]));
                            }
                            // Reports each corresponding organization missing from the returned
                            // FCorrespondOrgId values. For example, if organizations 4 and 5 are
                            // checked and only 4 comes back, the message names the settlement
                            // organization and organization 5.
                            foreach (DynamicObject corresponOrg in totalCorresponOrgList.Where(x => !resultcorresponOrgId.Contains(Convert.ToInt64(x["Id"]))))
                            {
                                string error = string.Format(
                      ResManager.LoadKDString("【{0}】组织下找不到对应组织是【{1}】的任何供应商资料（未设置或未分配），如果不正确设置相关基础资料继续保存，后续组织间结算创建结算清单时将不会成功。"
                                          , "004075030006525", SubSystemType.SCM)
                      , settleOrg["Name"], corresponOrg["Name"]);

                                result = result.Length > 0 ? result + "\n" + error : error;

                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when T_META_BASEDATATYPE has at least one row for the given base data type
        /// id with strategy type 1. Both values are passed as SQL parameters.
        /// </summary>
        private bool IsBaseDataShare(Context ctx, string baseDataTypeId)
        {
            int strategyType = 1;
            string sql = "SELECT COUNT(1) FROM T_META_BASEDATATYPE WHERE FBASEDATATYPEID= @BaseDataType AND FSTRATEGYTYPE= @StrategyType ";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@BaseDataType", KDDbType.String, baseDataTypeId));
            paramList.Add(new SqlParam("@StrategyType", KDDbType.Int32, strategyType));
            return DBUtils.ExecuteScalar<int>(ctx, sql, 0, paramList.ToArray()) > 0;
        }
    }


}
