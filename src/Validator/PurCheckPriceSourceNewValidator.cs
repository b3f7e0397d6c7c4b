/*
 * Enforces a per-organisation purchase price source policy on a bill's entry rows. Validate loads
 * the settings for the configured bill form from T_PUR_PRICESYSPARAM, grouped by organisation
 * through AddDictinaryListItem, and includes organisation 0 as the shared fallback. It sends each
 * non-gift row to ProcessCheckItem, which tests the row against its organisation's settings and
 * records a PurCheckPriceSourceResult when a matching setting applies and the row has no price
 * list. When results exist, the bill is stopped with a KDException in quota or rewrite mode, or
 * otherwise with a KDInteractionException that shows the results and sets InteractionFlag, so a
 * confirmed retry passes.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.BOS.Core.DependencyRules.RowModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.SCM.PUR;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Kingdee.K3.SCM.App.Validator
{
    //升级的提示语言与原校验器不同，因此使用配置名字区分
    public class PurCheckPriceSourceNewValidator
    {
        /// <summary>
        /// Carries the operation variables read here (IsReqSorM, IsQuota, REWRITE) and the
        /// interaction flags. It is dereferenced whenever there are bills to check, so it must be
        /// assigned before Validate.
        /// </summary>
        public OperateOption Option { get; set; }

        public string InteractionFlag
        {
            get
            {
                // The flag includes the bill form id, so a confirmation given for one form does
                // not bypass the check on another.
                return "Kingdee.K3.SCM.App.Validator.PurCheckPriceSourceNewValidator_" + BillFormId;
            }
        }

        public string BillFormId = string.Empty;

        //需要提供的参数
        public string BillNoKey = "BillNo";
        /// <summary>
        /// Field on each entry row that marks a gift. When this key is blank, no row is treated as
        /// a gift.
        /// </summary>
        public string IsFreeKey = "GiveAway";
        /// <summary>
        /// Row sequence field, stored as Row in each result and printed in the rewrite-mode
        /// message.
        /// </summary>
        public string RowKey = "seq";
        public string MaterialKey = "MaterialId";
        /// <summary>
        /// Price list reference on the row. A result is only recorded when its "_id" value is 0,
        /// and a blank key makes Validate return without checking anything.
        /// </summary>
        public string EntryPriceListKey = "PriceListEntry";

        /// <summary>
        /// Property name of the entry collection whose rows are checked.
        /// </summary>
        public string MainEntityProName;
        /// <summary>
        /// Set by the constructor to "F" plus the entry property name, and used as the entity key
        /// of the DynamicRowModel that filter expressions run against.
        /// </summary>
        public string MainEntityKeyName;
        public string MainOrgKey;
        /// <summary>
        /// When set, org ids come from each row's MainOrgKey plus "_id" instead of from the header,
        /// both for the settings query and for each row's check.
        /// </summary>
        public string MainOrgEntityProKey; //子单据体组织字段key,目前只有寄售结算单调拨入场的组织字段在分录上
        /// <summary>
        /// When true, a bill is skipped if its IOSFlag_Entity_Key collection is missing or empty,
        /// or if the first row of that collection has IOSFlag_Key set to true.
        /// </summary>
        public bool IsRelatedIOSbill = false;
        public string IOSFlag_Key = string.Empty;
        public string IOSFlag_Entity_Key = string.Empty;

        public PurCheckPriceSourceNewValidator(string billFormId, string mainEntityProName, string mainOrgKey)
        {
            this.MainEntityProName = mainEntityProName;
            this.BillFormId = billFormId;
            this.MainOrgKey = mainOrgKey;
            // For example, a mainEntityProName of "Entry" gives the row model key "FEntry".
            this.MainEntityKeyName = "F" + mainEntityProName;
        }

        public void Validate(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataEntities, IOperationResult OperationResult)
        {
            // Once the user has confirmed the interaction for this form, the check is skipped
            // entirely so that the operation can proceed.
            if (Kingdee.BOS.Core.Interaction.OperateOptionExt.HasInteractionFlag(Option, InteractionFlag))
            {
                return;
            }
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(this.EntryPriceListKey))
            {
                return;
            }

            bool isReqSorM = false;
            Option.TryGetVariableValue("IsReqSorM", ref isReqSorM);
            // When the IsReqSorM option variable is true, the whole check is skipped.
            if (isReqSorM)//工单不检查
            {
                return;
            }

            //获取组织字段    满足条件  只查询SCP模块，只有SCP模块需要单据体组织检查采购价格来源
            List<long> orgIds = new List<long>();
            if (string.IsNullOrWhiteSpace(this.MainOrgEntityProKey))
            {
                // With no row-level org key, one org per bill is read from the header.
                orgIds = dataEntities.Select(p => Convert.ToInt64(p[this.MainOrgKey + "_id"])).ToList();
            }
            else
            {
                foreach (var item in dataEntities)
                {
                    orgIds.AddRange((item[this.MainOrgEntityProKey] as DynamicObjectCollection).Select(p => Convert.ToInt64(p[this.MainOrgKey + "_id"])).ToList());
                }
            }
            // With no org ids there is nothing to query, so the check stops.
            if (orgIds == null || orgIds.Count <= 0)
            {
                return;
            }
            // Org 0 is added so that the shared settings load alongside the bills' own orgs, and
            // Distinct then removes repeats; for example, orgs [1, 1, 5] become [1, 5, 0].
            orgIds.Add(0L);
            orgIds = orgIds.Distinct().ToList();

            // The numeric ids are joined into the IN list and the form id is passed as a
            // parameter. Rows come back ordered by org descending, and that order sets the order
            // in which each org's settings are tried.
            string queSql = string.Format(@"select Distinct forgid,fpricechecksource,FFILTER from T_PUR_PRICESYSPARAM where fbillformid=@FBillFormId and forgid in ({0}) order by forgid desc ", string.Join(",", orgIds));
            Dictionary<Int64, List<PurCheckPriceSourceParam>> purCheckPriceSourceParams = new Dictionary<long, List<PurCheckPriceSourceParam>>();
            using (IDataReader rdr = DBUtils.ExecuteReader(ctx, queSql, new SqlParam("@FBillFormId", KDDbType.String, BillFormId)))
            {
                while (rdr.Read())
                {
                    Int64 forgid = Convert.ToInt64(rdr["forgid"]);
                    string fpricechecksource = Convert.ToString(rdr["fpricechecksource"]);
                    string fFilter = Convert.ToString(rdr["FFILTER"]);
                    // Each setting row is appended to its org's list, so one org can hold several
                    // settings, each with a check type and an optional filter expression.
                    this.AddDictinaryListItem(purCheckPriceSourceParams, forgid, new Kingdee.K3.Core.SCM.PUR.PurCheckPriceSourceParam()
                    {
                        OrgId = forgid,
                        PriceCheckSourceType = fpricechecksource,
                        Filter = fFilter
                    });
                }
            }
            // If no setting exists for these orgs or for org 0, nothing is controlled.
            if (purCheckPriceSourceParams == null || purCheckPriceSourceParams.Count == 0)
            {
                return;
            }

            List<PurCheckPriceSourceResult> checkPriceSourceResults = new List<PurCheckPriceSourceResult>();
            // Passed down as null; ProcessCheckItem builds a new parameter for each filter it
            // evaluates.
            VerifyExpressionParameter verifyParam = null;
            // A single model proxy, row model and function library are shared by all rows, and
            // each evaluation resets the active row and the head data object before it runs.
            DynamicFormModelProxy dynamicFormModelProxy = DynamicFormModelHelper.CreateModelProxy(ctx, businessInfo, null);
            DynamicRowModel rowModel = new DynamicRowModel(MainEntityKeyName, dynamicFormModelProxy);
            FunctionService functionService = new FunctionService();
            FunctionManage funcLib = functionService.GetFunctionLib(ctx);

            foreach (DynamicObject dataEntity in dataEntities)
            {
                DynamicObjectCollection items = dataEntity[MainEntityProName] as DynamicObjectCollection;
                if (items == null || items.Count == 0)
                {
                    continue;
                }
                //当转换选单独关联发货通知单时,如果发货通知单的关联库存为没有选中，则不进行采购价格控制检查
                if (this.IsRelatedIOSbill)
                {
                    DynamicObjectCollection details = dataEntity[this.IOSFlag_Entity_Key] as DynamicObjectCollection;
                    // A bill is skipped when the related flag collection is empty or its first
                    // row's flag is true.
                    if (details == null || details.Count == 0 || Convert.ToBoolean(details[0][IOSFlag_Key]))
                    {
                        continue;
                    }
                }
                // Without a row-level org key, the header org applies to every row, and a header
                // org of 0 skips the whole bill.
                long mainOrgId = 0;
                if (string.IsNullOrWhiteSpace(this.MainOrgEntityProKey))
                {
                    mainOrgId = Convert.ToInt64(dataEntity[this.MainOrgKey + "_id"]);
                    if (mainOrgId == 0)
                    {
                        continue;
                    }
                }
                string billNo = Convert.ToString(dataEntity[this.BillNoKey]);
                foreach (DynamicObject entryItem in items)
                {
                    if (!string.IsNullOrWhiteSpace(this.MainOrgEntityProKey))
                    {
                        // With a row-level org key, each row uses its own org, and a row with org
                        // 0 is skipped.
                        mainOrgId = Convert.ToInt64(entryItem[this.MainOrgKey + "_id"]);
                        if (mainOrgId == 0)
                        {
                            continue;
                        }
                    }
                    // Gift rows are excluded unless IsFreeKey is blank.
                    if (string.IsNullOrWhiteSpace(IsFreeKey) || !(Convert.ToBoolean(entryItem[IsFreeKey])) /*过滤赠品明细*/)
                    {
                        bool isProcess = ProcessCheckItem(purCheckPriceSourceParams, checkPriceSourceResults, mainOrgId, dataEntity, billNo, entryItem, verifyParam, rowModel, funcLib);
                        // false means the row's org has no settings, so the same row is checked
                        // again against org 0's shared settings.
                        if (!isProcess)
                        {
                            ProcessCheckItem(purCheckPriceSourceParams, checkPriceSourceResults, 0, dataEntity, billNo, entryItem, verifyParam, rowModel, funcLib);//当前组织不存在检查条件则使用公共的条件
                        }
                    }
                }
            }
            // With no failing row, the bill passes without any message.
            if (checkPriceSourceResults == null || checkPriceSourceResults.Count < 1)
            {
                return;
            }
            //检查出错信息
            string messageKeyAll = ResManager.LoadKDString("单据不符合采购价格来源检查策略的控制要求！", "004075030009011", SubSystemType.SCM), messageKey = ResManager.LoadKDString("单据第{0}行不符合采购价格来源检查策略的控制要求！", "004075030009012", SubSystemType.SCM);
            StringBuilder messge = new StringBuilder();
            // In quota mode, one line per result (so a bill with several failing rows repeats)
            // lists the bill number with the whole-bill message, and a KDException stops the
            // operation.
            bool tmpIsQuota = false;
            Option.TryGetVariableValue("IsQuota", ref tmpIsQuota);
            if (tmpIsQuota)
            {
                foreach (PurCheckPriceSourceResult item in checkPriceSourceResults)
                {
                    messge.AppendLine(string.Format(ResManager.LoadKDString("单据{0}将被暂存,{1}", "004075000033250", SubSystemType.SCM), item.BillNo, messageKeyAll));
                }
                throw new KDException("", messge.ToString());
            }

            bool isReWrite = false;
            Option.TryGetVariableValue("REWRITE", ref isReWrite);
            // In rewrite mode, the operation is blocked only when some result has type
            // FORTHFROMPRICRLIST, and the exception then lists the row number of every result.
            // Otherwise the method returns with no error.
            if (isReWrite)
            {
                if (this.HasForbitCheckPriceSourceType(checkPriceSourceResults))
                {
                    foreach (PurCheckPriceSourceResult item in checkPriceSourceResults)
                    {
                        messge.AppendLine(string.Format(messageKey, item.Row));
                    }
                    throw new KDException("", messge.ToString());
                }
                return;
            }
            else
            {
                // Outside those modes, the interaction opens the PUR_CheckPriceSource form with
                // the results stored in the PriceDatas option variable, and the flag it carries is
                // what lets the retry through the early return.
                KDInteractionException interaction = new KDInteractionException(Option, InteractionFlag);
                interaction.InteractionContext.Context = ctx;
                interaction.InteractionContext.IsInteractive = true;
                interaction.InteractionContext.InteractionFormId = "PUR_CheckPriceSource";
                interaction.InteractionContext.Option = Option;
                interaction.InteractionContext.SimpleMessage = messageKeyAll;
                interaction.InteractionContext.Option.SetVariableValue("PriceDatas", checkPriceSourceResults);
                throw interaction;
            }
        }

        /// <summary>
        /// 按组织的检查条件处理分录行，返回该组织是否存在检查策略
        /// </summary>
        /// <param name="purCheckPriceSourceParams"></param>
        /// <param name="checkPriceSourceResults"></param>
        /// <param name="mainOrgId"></param>
        /// <param name="dataEntity"></param>
        /// <param name="billNo"></param>
        /// <param name="entryItem"></param>
        /// <param name="verifyParam"></param>
        /// <param name="rowModel"></param>
        /// <param name="funcLib"></param>
        /// <returns></returns>
        private bool ProcessCheckItem(Dictionary<Int64, List<Kingdee.K3.Core.SCM.PUR.PurCheckPriceSourceParam>> purCheckPriceSourceParams, List<PurCheckPriceSourceResult> checkPriceSourceResults, Int64 mainOrgId, DynamicObject dataEntity, string billNo, DynamicObject entryItem, VerifyExpressionParameter verifyParam, DynamicRowModel rowModel, FunctionManage funcLib)
        {
            // A row without material counts as handled, so it never falls back to org 0.
            DynamicObject material = entryItem[this.MaterialKey] as DynamicObject;
            if (material == null)
            {
                return true;
            }
            // Returning false is the only way to trigger the org 0 retry, and it happens only when
            // this org has no settings at all.
            if (!purCheckPriceSourceParams.ContainsKey(mainOrgId))  //规则里面没有处理此组织的采购价格来源检查策略   不存在
            {
                return false;
            }

            int row = Convert.ToInt32(entryItem[this.RowKey]);

            List<PurCheckPriceSourceParam> purCheckPriceSourceParamList = purCheckPriceSourceParams[mainOrgId];
            //优先处理，无需检查
            var forbitCheckParams = purCheckPriceSourceParamList.Where(p => p.PriceCheckSourceType == "NONE").ToList();
            if (forbitCheckParams != null && forbitCheckParams.Count > 0) //存在无需检查的控制
            {
                bool isProcess = false;
                foreach (var forbitCheckParam in forbitCheckParams)  //遍历检查
                {
                    if (string.IsNullOrWhiteSpace(forbitCheckParam.Filter))   //没有规则，默认满足
                    {
                        isProcess = true;
                        break;
                    }
                    else
                    {
                        try
                        {
                            // The filter is parsed and evaluated against this row as the active
                            // row, with the bill header as the model data. Any parse or evaluation
                            // failure is rethrown as a settings error with the original message
                            // appended.
                            verifyParam = new VerifyExpressionParameter(((IDynamicRowModel)(rowModel)), ConditionParser.PrepareExpression(forbitCheckParam.Filter), funcLib);
                            verifyParam.RowModel = rowModel;
                            verifyParam.ActiveRow = entryItem;
                            verifyParam.RowModel.Model.DataObject = DynamicFormModelHelper.GetHeadDataObject(dataEntity);
                            if (ConditionParser.VerifyExpression(verifyParam))
                            {
                                isProcess = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ResManager.LoadKDString("采购管理系统参数价格来源检查条件设置有误，请检查！详细：", "004075000038141", SubSystemType.SCM) + ex.Message);  //采购管理系统参数价格来源检查条件设置有误，请检查！详细：
                        }
                    }
                }
                if (isProcess)
                {
                    return true;
                }
            }

            // The remaining settings are tried in query order. The first one with a blank filter,
            // or with a filter the row satisfies, records one result carrying that setting's type,
            // but only while the row's price list id is 0.
            var checkParams = purCheckPriceSourceParamList.Where(p => p.PriceCheckSourceType != "NONE").ToList();
            if (checkParams != null && checkParams.Count > 0)
            {
                foreach (var checkParam in checkParams)  //遍历检查
                {
                    if (string.IsNullOrWhiteSpace(checkParam.Filter))   //没有规则，默认满足
                    {
                        var materialNumber = Convert.ToString(material["number"]);
                        var materialName = Convert.ToString(material["name"]);
                        // When the filter is blank and the row already has a price list, the loop
                        // moves on to the next setting.
                        if (Convert.ToInt64(entryItem[this.EntryPriceListKey + "_id"]) != 0)
                        {
                            continue;
                        }
                        checkPriceSourceResults.Add(new PurCheckPriceSourceResult { PriceCtrlType = checkParam.PriceCheckSourceType, BillNo = billNo, Row = row, MaterialNumber = materialNumber, MaterialName = materialName });
                        return true;
                    }
                    else
                    {
                        try
                        {
                            verifyParam = new VerifyExpressionParameter(((IDynamicRowModel)(rowModel)), ConditionParser.PrepareExpression(checkParam.Filter), funcLib);
                            verifyParam.RowModel = rowModel;
                            verifyParam.ActiveRow = entryItem;
                            verifyParam.RowModel.Model.DataObject = DynamicFormModelHelper.GetHeadDataObject(dataEntity);
                            if (ConditionParser.VerifyExpression(verifyParam))
                            {
                                var materialNumber = Convert.ToString(material["number"]);
                                var materialName = Convert.ToString(material["name"]);
                                if (Convert.ToInt64(entryItem[this.EntryPriceListKey + "_id"]) == 0)
                                {
                                    checkPriceSourceResults.Add(new PurCheckPriceSourceResult { PriceCtrlType = checkParam.PriceCheckSourceType, BillNo = billNo, Row = row, MaterialNumber = materialNumber, MaterialName = materialName });
                                    return true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ResManager.LoadKDString("采购管理系统参数价格来源检查条件设置有误，请检查！详细：", "004075000038141", SubSystemType.SCM) + ex.Message);  //采购管理系统参数价格来源检查条件设置有误，请检查！详细：
                        }
                    }
                }
                //没有匹配到检检查条件隐藏处理掉
                return true;
            }
            //无需检查
            return true;
        }

        /// <summary>
        /// 判断采购单检查结果是否存在强制走价目单
        /// </summary>
        /// <param name="checkPriceSourceResults"></param>
        /// <returns></returns>
        private bool HasForbitCheckPriceSourceType(List<PurCheckPriceSourceResult> checkPriceSourceResults)
        {

            // A null or empty list counts as having no blocking result.
            if (checkPriceSourceResults == null || checkPriceSourceResults.Count <= 0)
            {
                return false;
            }
            // Only results whose type is FORTHFROMPRICRLIST make rewrite mode throw.
            var rets = checkPriceSourceResults.Where(p => p.PriceCtrlType == "FORTHFROMPRICRLIST");
            if (rets != null && rets.Count() > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Groups values by key and creates the list on first use; for example, adding a and b
        /// under org 5 and c under org 0 gives {5: [a, b], 0: [c]}.
        /// </summary>
        public void AddDictinaryListItem<K, V>(Dictionary<K, List<V>> dicList, K key, V value)
        {
            if (dicList.ContainsKey(key))
            {
                dicList[key].Add(value);
            }
            else
            {
                dicList[key] = new List<V>();
                dicList[key].Add(value);
            }
        }
    }
}
