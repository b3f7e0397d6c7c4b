/*
 * Checks purchase bill entry rows against price source rules that are stored per organization in
 * T_PUR_PRICESYSPARAM for this bill form, and reports rows that have no price list entry when a
 * rule requires one. Validate collects the organizations on the bills, adds organization 0 as the
 * default, and loads the rules grouped by organization. Each entry row then goes to
 * ProcessCheckItem, which adds at most one result per row to a shared list. The results become
 * validation errors or an interaction prompt, depending on option variables the caller sets.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DependencyRules.RowModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.Core.SCM.PUR;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 采购检查价格来源校验器
    /// </summary>
    [Description("采购检查价格来源校验器")]
    public class PurCheckPriceSourceValidator : AbstractServiceValidator
    {
        // 检查交互标识
        public string InteractionFlag
        {
            // The form id is appended, so each bill form gets its own flag. Validate returns at
            // once when the option already carries this flag, and the interaction thrown at the
            // end of Validate uses the same flag.
            get { return typeof(PurCheckPriceSourceValidator).FullName + "_" + BillFormId; }
        }
        // 单据标识
        public string BillFormId = string.Empty;
        // 编码字段
        public string BillNoKey = "BillNo";
        // 赠品字段
        public string IsFreeKey = "GiveAway";
        // 分录号字段
        public string RowKey = "seq";
        // 物料字段
        public string MaterialKey = "MaterialId";
        // 主业务组织属性名
        public string MainEntityProName;
        // 主业务组织键
        public string MainEntityKeyName;
        // 价目表字段
        public string EntryPriceListKey = "PriceListEntry";
        // 业务组织
        public string MainOrgKey;
        // 是否关联IOS标识
        public bool IsRelatedIOSbill;
        // IOS是否已关联的标识
        public string IOSFlag_Key;
        // IOS关联子单据体
        public string IOSFlag_Entity_Key;
        // 单据业务组织子单据体
        public string MainOrgEntityProKey;

        /// <summary>
        /// PurCheckPriceSourceValidator
        /// </summary>
        /// <param name="billFormId"></param>
        /// <param name="mainEntityProName"></param>
        /// <param name="mainOrgKey"></param>
        public PurCheckPriceSourceValidator(string billFormId, string mainEntityProName, string mainOrgKey)
        {
            this.MainEntityProName = mainEntityProName;
            this.BillFormId = billFormId;
            this.MainOrgKey = mainOrgKey;
            // The entry key is the property name with an "F" prefix. For example, "X" gives "FX".
            // It names the entity that the shared DynamicRowModel binds to for filter evaluation.
            this.MainEntityKeyName = "F" + mainEntityProName;
        }

        /// <summary>
        /// 校验单据数据
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // 交互效验通过标识
            if (base.Option.HasInteractionFlag(this.InteractionFlag))
            {
                return;
            }
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }
            // A blank price list key turns the check off, because every rule ends in reading this
            // key on the entry row.
            if (string.IsNullOrWhiteSpace(this.EntryPriceListKey))
            {
                return; // 不校验
            }

            // 接收了供应商回函冲突价格的控制
            bool base_IsReqSorM = false;
            // TryGetVariableValue leaves the flag false when the caller never set the variable, so
            // the check only stops when the caller asks for that.
            base.Option.TryGetVariableValue("IsReqSorM", out base_IsReqSorM);
            if (base_IsReqSorM)
            {
                return;
            }
            List<long> org = new List<long>();
            // With no entry-level organization collection, each bill contributes its header
            // organization. Otherwise every row of that collection contributes one.
            if (string.IsNullOrWhiteSpace(this.MainOrgEntityProKey)) // 没有业务组织的单据头
            {
                org = dataEntities.Select(p => Convert.ToInt64(p.DataEntity[this.MainOrgKey + "_id"])).ToList();
            }
            else // 有业务组织的单据头
            {
                foreach (var item in dataEntities)
                {
                    // This reads the collection named by MainOrgEntityProKey. The per-row loop
                    // further down reads the organization from the rows of MainEntityProName
                    // instead.
                    org.AddRange((item.DataEntity[this.MainOrgEntityProKey] as DynamicObjectCollection).Select(p => Convert.ToInt64(p[this.MainOrgKey + "_id"])).ToList());
                }
            }
            if (org == null || org.Count <= 0)
            {
                return;
            }
            // Organization 0 holds the default rules. It is always queried, so rows of an
            // organization with no rules of its own can fall back to it.
            org.Add(0); // 增加单据上不存在的组织，去拿默认的设置
            org = org.Distinct().ToList();

            // 取出本次校验相关的组织对应的采购管控参数
            string sql = string.Format("select Distinct forgid,fpricechecksource,FFILTER from T_PUR_PRICESYSPARAM where fbillformid=@FBILLFORMID and forgid in ({0}) order by forgid desc ", string.Join(",", org));  // 按照组织降序排
            Dictionary<long, List<PurCheckPriceSourceParam>> purCheckPriceSourceParams = new Dictionary<long, List<PurCheckPriceSourceParam>>();
            using (var rdr = DBUtils.ExecuteReader(ctx, sql, new SqlParam("@FBILLFORMID", KDDbType.String, this.BillFormId)))
            {
                while (rdr.Read())
                {
                    long orgID = Convert.ToInt64(rdr["forgid"]);
                    string _priceCheckSourceType = Convert.ToString(rdr["fpricechecksource"]);
                    string _filter = Convert.ToString(rdr["FFILTER"]);
                    // Rules are grouped by organization id. Within one organization they keep the
                    // order the reader returns them in, and ProcessCheckItem tries them in that
                    // order.
                    AddDictinaryListItem(purCheckPriceSourceParams, orgID, new PurCheckPriceSourceParam()
                    {
                        OrgId = orgID,
                        PriceCheckSourceType = _priceCheckSourceType,
                        Filter = _filter,
                    });
                }
            }
            // The dictionary is never null here, so this only returns when no organization, not
            // even 0, has rules for this form.
            if (purCheckPriceSourceParams == null || purCheckPriceSourceParams.Count == 0)
            {
                return;
            }

            List<PurCheckPriceSourceResult> checkPriceSourceResults = new List<PurCheckPriceSourceResult>();
            VerifyExpressionParameter exprParam = null;
            // 动态模型
            DynamicFormModelProxy _ModelProxy = DynamicFormModelHelper.CreateModelProxy(base.Context, validateContext.BusinessInfo, null);
            // 动态行模型
            DynamicRowModel rowModel = new DynamicRowModel(this.MainEntityKeyName, _ModelProxy);
            // The function library, the model proxy and the row model are built once and shared by
            // every ProcessCheckItem call. Each filter evaluation re-points them at the current
            // row and bill header.
            FunctionService funcProxy = new FunctionService();
            FunctionManage funcLib = funcProxy.GetFunctionLib(base.Context);

            foreach (var dataEntity in dataEntities)
            {
                var pur_apply_Entry = dataEntity.DataEntity[this.MainEntityProName] as DynamicObjectCollection;
                if (pur_apply_Entry == null || pur_apply_Entry.Count == 0)
                {
                    continue;
                }
                // 关联IOS的单据
                if (this.IsRelatedIOSbill)
                {
                    // For bills tied to IOS, a bill is skipped when its IOS collection is missing
                    // or empty, or when its first row's flag is true. Only bills whose first IOS
                    // row is not flagged are checked.
                    var ios_entrys = dataEntity.DataEntity[this.IOSFlag_Entity_Key] as DynamicObjectCollection;
                    if (ios_entrys == null || ios_entrys.Count <= 0 || Convert.ToBoolean(ios_entrys[0][this.IOSFlag_Key]))
                        continue;
                }

                // 主组织
                long mainOrgId = 0;
                // When the organization comes from the header, a bill with organization 0 is
                // skipped entirely, so it never uses the default rules.
                if (string.IsNullOrWhiteSpace(this.MainOrgEntityProKey)) // 没有业务组织的单据头
                {
                    mainOrgId = Convert.ToInt64(dataEntity.DataEntity[this.MainOrgKey + "_id"]);
                    if (mainOrgId == 0)
                    {
                        continue;
                    }
                }
                string billNo = Convert.ToString(dataEntity.DataEntity[this.BillNoKey]);
                // Each row is checked first with its own organization. ProcessCheckItem returns
                // false only when that organization has no rules at all, and only then are the
                // organization 0 rules applied. A row whose organization has rules but matches
                // none of them does not fall back.
                foreach (DynamicObject entryItem in pur_apply_Entry)
                {
                    // In this mode mainOrgId is overwritten on every row, and a row with
                    // organization 0 is skipped instead of using the defaults.
                    if (!string.IsNullOrWhiteSpace(this.MainOrgEntityProKey)) // 单据体业务组织字段有值就覆盖
                    {
                        mainOrgId = Convert.ToInt64(entryItem[this.MainOrgKey + "_id"]);
                        if (mainOrgId == 0) continue;
                    }
                    // A blank IsFreeKey means gifts are checked like any other row.
                    if (!string.IsNullOrWhiteSpace(this.IsFreeKey) && Convert.ToBoolean(entryItem[this.IsFreeKey]))
                    {
                        continue;
                    }
                    // 按照具体的单据体业务组织（没有业务组织的默认为0）去处理校验
                    bool hasRL = ProcessCheckItem(purCheckPriceSourceParams, checkPriceSourceResults, mainOrgId,
                        dataEntity, billNo, entryItem, exprParam, rowModel, funcLib);
                    // 如果是指定业务组织设置没有进行单据行价格校验策略设置则使用默认
                    if (!hasRL)
                        ProcessCheckItem(purCheckPriceSourceParams, checkPriceSourceResults, 0, dataEntity, billNo, entryItem, exprParam, rowModel, funcLib);
                }
            }
            // The list is created above and never set to null, so only the count matters here.
            if (checkPriceSourceResults == null || checkPriceSourceResults.Count < 1)
            {
                return;
            }
            string formTitle = ResManager.LoadKDString("单据不符合采购价格来源检查策略的控制要求！", "004001030030427", SubSystemType.SCM, new object[0]);

            bool base_IsQuota = false;
            base.Option.TryGetVariableValue("IsQuota", out base_IsQuota);
            // In quota mode every result becomes a NonBusinessLogicError naming the bill that will
            // be stored as a draft, and no prompt is shown.
            if (base_IsQuota)
            {
                foreach (var item in checkPriceSourceResults)
                {
                    validateContext.AddError(item.DataEntity, new ValidationErrorInfo(string.Empty, string.Empty, item.DataEntityIndex, item.RowIndex, "purcheckquote001",
                    string.Format(ResManager.LoadKDString("单据{0}将被暂存,{1}", "004075000033250", SubSystemType.SCM, new object[0]), item.BillNo, formTitle), string.Empty, ErrorLevel.NonBusinessLogicError));
                }
                return;
            }
            bool base_REWRITE = false;
            base.Option.TryGetVariableValue("REWRITE", out base_REWRITE);
            if (base_REWRITE)
            {
                // In rewrite mode errors are raised only if at least one result has the
                // FORTHFROMPRICRLIST type. When one does, every result is reported, including
                // those of other types. Otherwise the bill passes silently.
                if (HasForbitCheckPriceSourceType(checkPriceSourceResults))
                    foreach (var item in checkPriceSourceResults)
                    {
                        validateContext.AddError(item.DataEntity, new ValidationErrorInfo(string.Empty, string.Empty, item.DataEntityIndex, item.RowIndex, "purcheckwrite001",
                    formTitle, string.Empty, ErrorLevel.NonBusinessLogicError));
                    }
                return;
            }
            // With neither option set, the user is asked through the PUR_CheckPriceSource form.
            // The results are passed to it in the PriceDatas option variable, and the exception
            // carries InteractionFlag.
            KDInteractionException kdexc = new KDInteractionException(base.Option, this.InteractionFlag);
            kdexc.InteractionContext.Context = ctx;
            kdexc.InteractionContext.IsInteractive = true;
            kdexc.InteractionContext.InteractionFormId = "PUR_CheckPriceSource";
            kdexc.InteractionContext.Option = base.Option;
            kdexc.InteractionContext.SimpleMessage = formTitle;
            kdexc.InteractionContext.Option.SetVariableValue("PriceDatas", checkPriceSourceResults);
            throw kdexc;
        }

        /// <summary>
        /// 单据体的业务组织进行单据行价格校验策略过滤
        /// </summary>
        private bool ProcessCheckItem(Dictionary<long, List<PurCheckPriceSourceParam>> purCheckPriceSourceParams,
            List<PurCheckPriceSourceResult> checkPriceSourceResults,
            long mainOrgId, ExtendedDataEntity dataEntity,
            string billNo, DynamicObject entryItem,
            VerifyExpressionParameter verifyParam,
            DynamicRowModel rowModel,
            FunctionManage funcLib)
        {
            // A row without a material returns true, so it is neither checked nor sent on to the
            // organization 0 rules.
            var materialEntity = entryItem[this.MaterialKey] as DynamicObject;
            if (materialEntity == null)
            {
                return true;
            }
            // Returning false is the only signal that tells Validate to retry the row with
            // organization 0.
            if (!purCheckPriceSourceParams.ContainsKey(mainOrgId))
            {
                return false;
            }
            // The row's sequence value goes into the result's Row. The error location fields come
            // from the ExtendedDataEntity.
            int row = Convert.ToInt32(entryItem[this.RowKey]);
            List<PurCheckPriceSourceParam> rls = purCheckPriceSourceParams[mainOrgId];
            // 检查类型是：不检查
            List<PurCheckPriceSourceParam> rlsIsNone = rls.Where(p => p.PriceCheckSourceType == "NONE").ToList();
            // 满足其中的一个条件就不判断其它的了
            if (rlsIsNone != null && rlsIsNone.Count > 0)
            {
                // NONE rules are tried before all others. A NONE rule with no filter, or one whose
                // filter matches this row, exempts the row from every other rule of the same
                // organization.
                bool isNone = false;
                foreach (var RL in rlsIsNone)
                {
                    // 没有维护条件就直接按顺序走
                    if (string.IsNullOrWhiteSpace(RL.Filter))
                    {
                        isNone = true;
                        break;
                    }

                    // 有过滤条件就继续，先满足过滤条件，再按顺序执行
                    try
                    {
                        // 解析表达式
                        string _express = ConditionParser.PrepareExpression(RL.Filter);
                        // 创建对象
                        verifyParam = new VerifyExpressionParameter(rowModel, _express, funcLib);
                        // ActiveRow and the header data object must be set before VerifyExpression
                        // runs, because the row model is shared across rows and bills and still
                        // points at the previous one.
                        verifyParam.RowModel = rowModel;
                        verifyParam.ActiveRow = entryItem;
                        verifyParam.RowModel.Model.DataObject = DynamicFormModelHelper.GetHeadDataObject(dataEntity.DataEntity);
                        // 通过就直接校验通过
                        if (ConditionParser.VerifyExpression(verifyParam))
                        {
                            isNone = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while parsing or evaluating a filter stops validation with a
                        // message about wrongly configured price source conditions, followed by
                        // the original message.
                        throw new Exception(ResManager.LoadKDString("采购管理系统参数价格来源检查条件设置有误，请检查！详细：", "004075000038141", SubSystemType.SCM, new object[0]) + ex.Message);
                    }
                }
                // When no NONE rule applied, the code goes on to the other rules. For example, an
                // organization with only one NONE rule whose filter fails for this row reaches the
                // loop below with an empty list and returns true without a result.
                if (isNone) return true;
            }
            // 检查类型不是：不检查
            List<PurCheckPriceSourceParam> rlsNot = rls.Where(p => p.PriceCheckSourceType != "NONE").ToList();
            if (rlsNot != null && rlsNot.Count > 0)
            {
                // Rules are tried in list order. The first one that records a result ends the
                // loop, so each row gets at most one result.
                foreach (var RL in rlsNot)
                {
                    // 没有维护条件就直接按顺序走
                    if (string.IsNullOrWhiteSpace(RL.Filter))
                    {
                        string materialNumber = Convert.ToString(materialEntity["number"]);
                        string materialName = Convert.ToString(materialEntity["name"]);
                        // An unfiltered rule is met when the row has a price list entry. The loop
                        // then moves on to the next rule instead of stopping, so a later filtered
                        // rule can still record a result for this row.
                        if (Convert.ToInt64(entryItem[this.EntryPriceListKey + "_id"]) != 0)
                        {
                            continue;
                        }
                        checkPriceSourceResults.Add(new PurCheckPriceSourceResult()
                        {
                            PriceCtrlType = RL.PriceCheckSourceType,
                            BillNo = billNo,
                            Row = row,
                            MaterialNumber = materialNumber,
                            MaterialName = materialName,
                            DataEntity = dataEntity.DataEntity,
                            DataEntityIndex = dataEntity.DataEntityIndex,
                            RowIndex = dataEntity.RowIndex
                        });
                        // An unfiltered rule with an empty price list entry records its type and
                        // ends the search.
                        break;
                    }

                    // 有过滤条件就继续，先满足过滤条件，再按顺序执行
                    try
                    {
                        // 解析表达式
                        string _express = ConditionParser.PrepareExpression(RL.Filter);
                        // 创建对象
                        verifyParam = new VerifyExpressionParameter(rowModel, _express, funcLib);
                        verifyParam.RowModel = rowModel;
                        verifyParam.ActiveRow = entryItem;
                        verifyParam.RowModel.Model.DataObject = DynamicFormModelHelper.GetHeadDataObject(dataEntity.DataEntity);
                        // 通过就校验
                        if (ConditionParser.VerifyExpression(verifyParam))
                        {
                            // A filtered rule only records a result when its filter matches and
                            // the price list entry id is 0. A match with a price list entry lets
                            // the next rule be tried.
                            string materialNumber = Convert.ToString(materialEntity["number"]);
                            string materialName = Convert.ToString(materialEntity["name"]);
                            // 价目表为空
                            if (Convert.ToInt64(entryItem[this.EntryPriceListKey + "_id"]) == 0)
                            {
                                checkPriceSourceResults.Add(new PurCheckPriceSourceResult()
                                {
                                    PriceCtrlType = RL.PriceCheckSourceType,
                                    BillNo = billNo,
                                    Row = row,
                                    MaterialNumber = materialNumber,
                                    MaterialName = materialName,
                                    DataEntity = dataEntity.DataEntity,
                                    DataEntityIndex = dataEntity.DataEntityIndex,
                                    RowIndex = dataEntity.RowIndex
                                });
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ResManager.LoadKDString("采购管理系统参数价格来源检查条件设置有误，请检查！详细：", "004075000038141", SubSystemType.SCM, new object[0]) + ex.Message);
                    }
                }
            }
            // True here means the organization had rules, whether or not any result was added, so
            // Validate does not retry with organization 0.
            return true;
        }

        /// <summary>
        /// 是否有禁止流转的检查种类
        /// </summary>
        /// <param name="checkPriceSourceResults"></param>
        /// <returns></returns>
        private bool HasForbitCheckPriceSourceType(List<PurCheckPriceSourceResult> checkPriceSourceResults)
        {
            if (checkPriceSourceResults == null || checkPriceSourceResults.Count <= 0)
            {
                return false;
            }
            // Only FORTHFROMPRICRLIST counts as a type that blocks the bill in rewrite mode. Other
            // types do not raise errors on their own.
            IEnumerable<PurCheckPriceSourceResult> forbitResults = checkPriceSourceResults.Where(p => p.PriceCtrlType == "FORTHFROMPRICRLIST");
            return forbitResults != null && forbitResults.Count() > 0;
        }

        // 添加dic 的逻辑，没有就添加，有就添加进去完事儿～，扩展为方法 AddDictinaryListItem
        public void AddDictinaryListItem<K, V>(Dictionary<K, List<V>> dicList, K key, V value)
        {
            // Adds the value to the list under the key, creating the list on the key's first use.
            // Duplicate values are kept.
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
