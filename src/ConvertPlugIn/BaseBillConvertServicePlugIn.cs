/*
 * Gives conversion plug-ins a push-time validation step and shared helpers. OnInitVariable records
 * the operation code, and IsPush and IsDraw read it. When a user selects rows for a push,
 * OnInSelectedRow builds a ConvertContext that subclasses fill with validators and field keys. It
 * loads only those fields of the selected source bills and drops unselected entry rows. It then
 * wraps the bills or rows as ExtendedDataEntity items, runs every validator over them and copies
 * the collected errors into OperationResult. The remaining helpers read selected keys, join filter
 * text and clear entry fields that the current material or stock does not support.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.EntityHelper;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Kingdee.K3.SCM.App.ConvertPlugIn
{
    /// <summary>
    /// 单据转换插件基类
    /// </summary>
    public class BaseBillConvertServicePlugIn : AbstractSCMConvertPlugIn
    {
        /// <summary>
        /// 操作编码
        /// </summary>
        private string _OperNumber = "";

        /// <summary>
        /// 下推操作
        /// </summary>
        protected bool IsPush
        {
            // _OperNumber stays "" until OnInitVariable sets it, so both IsPush and IsDraw are
            // false before then.
            get { return this._OperNumber == "PUSH"; }
        }

        /// <summary>
        /// 下拉操作
        /// </summary>
        protected bool IsDraw
        {
            get { return this._OperNumber == "DRAW"; }
        }

        /// <summary>
        /// 获取BOTP业务逻辑的子类实体，由于对应的实体名无法统一，通过实体编码区分。基本不会出现一个单据多个子集类型，并且区分集合和实体的可能
        /// </summary>
        /// <param name="subInfo">业务对应业务对象</param>
        private string GetEntityName(BusinessInfo subInfo)
        {
            // When several sub-entities exist, the last one in Entrys wins; with none, null is
            // returned and OnInSelectedRow treats every validator as head-level.
            string entityName = null;
            foreach (Entity entity in subInfo.Entrys)
            {
                if (entity.EntityType == EntityType.SubEntity)
                {
                    entityName = entity.EntryName;
                }
            }

            return entityName;
        }

        /// <summary>
        /// 初始化变量，记录操作编码
        /// </summary>
        /// <param name="e">单据转换参数</param>
        public override void OnInitVariable(InitVariableEventArgs e)
        {
            base.OnInitVariable(e);
            // The code is upper-cased so "push" and "Push" both match IsPush; a blank operation
            // number leaves the flags false.
            if (!string.IsNullOrWhiteSpace(this.OperationNumber))
            {
                this._OperNumber = this.OperationNumber.ToUpperInvariant();
            }
        }

        /// <summary>
        /// 有记录被选中界面勾选时调用
        /// </summary>
        /// <param name="e">单据转换参数</param>
        #region OnInSelectedRow

        public override void OnInSelectedRow(InSelectedRowEventArgs e)
        {
            base.OnInSelectedRow(e);
            if (this.IsPush)
            {
                // Subclasses fill ctx.Validators in OnAddPushValidators and may adjust ctx in
                // OnPrepareProperty; without validators nothing is loaded or checked.
                ConvertContext ctx = new ConvertContext(e.SelectedRows);
                this.OnAddPushValidators(ctx);
                if (ctx.Validators.Count > 0)
                {
                    this.OnPrepareProperty(ctx);
                    BusinessInfo subInfo = null;
                    // The form id of the first selected row decides the metadata: the conversion's
                    // own source info when it matches, otherwise that form's metadata loaded from
                    // the metadata service.
                    string sourceBillType = this.GetSourceBillType(e.SelectedRows);
                    if (e.SourceBusinessInfo.GetForm().Id == sourceBillType)
                    {
                        // Restricting the business info to ctx.FieldKeys means the bills below are
                        // loaded with only the fields the validators asked for.
                        subInfo = e.SourceBusinessInfo.GetSubBusinessInfo(ctx.FieldKeys.ToList());
                    }
                    else
                    {
                        IMetaDataService metaDataService = ServiceFactory.GetService<IMetaDataService>(e.Context);
                        FormMetadata builtInFormMetaData = (FormMetadata)metaDataService.Load(e.Context, sourceBillType, true);
                        subInfo = builtInFormMetaData.BusinessInfo.GetSubBusinessInfo(ctx.FieldKeys.ToList());
                    }

                    IViewService viewService = ServiceFactory.GetService<IViewService>(e.Context);
                    // Source bills are loaded by the primary keys of the selected rows.
                    DynamicObject[] sourceBills = viewService.Load(e.Context, (from o in e.SelectedRows
                        select o.PrimaryKeyValue).ToArray(), subInfo.GetDynamicObjectType());
                    // A single context collects the errors of all validators, so they are reported
                    // together after the loop.
                    ValidateContext validateContext = new ValidateContext(Enum_TimingPoint.Submit, subInfo, null,
                        this.OperationNumber, true);
                    string entityName = this.GetEntityName(subInfo);
                    foreach (AbstractValidator abstractValidator in ctx.Validators)
                    {
                        // A validator with no entity key, or any validator when the bill has no
                        // sub-entity, is forced to "FBillHead" so it receives one entity per bill.
                        if (string.IsNullOrWhiteSpace(abstractValidator.EntityKey) ||
                            string.IsNullOrWhiteSpace(entityName))
                        {
                            abstractValidator.EntityKey = "FBillHead";
                        }

                        // counter is the bill's index in sourceBills and is shared by all rows of
                        // that bill, not a per-row index.
                        int counter = 0;
                        List<ExtendedDataEntity> entities = new List<ExtendedDataEntity>();
                        foreach (DynamicObject dataEntity in sourceBills)
                        {
                            DynamicObjectCollection entryRows =
                                dataEntity.GetDynamicObjectItemValue<DynamicObjectCollection>(entityName, null);
                            if (entryRows != null)
                            {
                                // Selected rows belonging to this bill are matched by comparing
                                // its numeric Id as a string with PrimaryKeyValue.
                                IEnumerable<ListSelectedRow> selectedRows = from o in e.SelectedRows
                                    where o.PrimaryKeyValue == dataEntity.GetDynamicObjectItemValue<long>("Id", 0L).ToString()
                                    select o;
                                // Rows are trimmed only when every selected row of this bill names
                                // an entry and their count differs from the entry count; for
                                // example, a bill with 5 entries where 2 entries are selected
                                // loses the other 3, but selecting the whole bill (a blank entry
                                // key) keeps all 5.
                                if (selectedRows.Count(o => string.IsNullOrWhiteSpace(o.EntryPrimaryKeyValue)) <= 0 &&
                                    selectedRows.Count() != entryRows.Count())
                                {
                                    IEnumerable<long> pkids = from pk in entryRows
                                        where selectedRows.FirstOrDefault(o => o.EntryPrimaryKeyValue ==
                                                  pk.GetDynamicObjectItemValue<long>("Id", 0L).ToString()) == null
                                        select pk.GetDynamicObjectItemValue<long>("Id", 0L);
                                    // pkids is a lazy query over entryRows, so it is materialised
                                    // before rows are removed from that same collection.
                                    List<long> delrows = pkids.ToList();
                                    foreach (long delrowsPk in delrows)
                                    {
                                        // Trimming changes the loaded bills themselves, so later
                                        // validators in the loop see the shortened collections and
                                        // the count test then removes nothing more.
                                        entryRows.Remove((from w in entryRows
                                            where delrowsPk ==
                                                  w.GetDynamicObjectItemValue<long>("Id", 0L)
                                            select w).First());
                                    }
                                }
                            }

                            // Entry-level validators get one entity per remaining row, carrying
                            // its Seq and the parent bill's BillNo; head-level validators get the
                            // whole bill with row index 0.
                            if (abstractValidator.EntityKey != "FBillHead" && entryRows != null)
                            {
                                foreach (DynamicObject entryRow in entryRows)
                                {
                                    entities.Add(new ExtendedDataEntity(entryRow, counter,
                                        entryRow.GetDynamicObjectItemValue<int>("Seq", 0),
                                        ((DynamicObject) entryRow.Parent).GetDynamicObjectItemValue<string>("BillNo",
                                            null)));
                                }
                            }
                            else
                            {
                                entities.Add(new ExtendedDataEntity(dataEntity, counter, 0,
                                    dataEntity.GetDynamicObjectItemValue<string>("BillNo", null)));
                            }

                            counter++;
                        }

                        // Each validator is initialised and run on the same entities, and its
                        // errors accumulate in validateContext.
                        abstractValidator.Initialize(entities.ToArray(), validateContext, e.Context);
                        abstractValidator.Validate(entities.ToArray(), validateContext, e.Context);
                    }

                    // Errors are added to OperationResult only when at least one validator
                    // reported something.
                    if (validateContext.Error().Count > 0)
                    {
                        base.OperationResult.ValidationErrors.AddRange(validateContext.Error());
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 单据转换参数预处理
        /// </summary>
        /// <param name="e">转换参数上下文</param>
        protected virtual void OnPrepareProperty(ConvertContext e)
        {
        }

        /// <summary>
        /// 添加校验类
        /// </summary>
        /// <param name="e">转换参数上下文</param>
        protected virtual void OnAddPushValidators(ConvertContext e)
        {
        }

        #region 帮助类
        /// <summary>
        /// 获取对应的当前单据的单据编码
        /// </summary>
        /// <param name="selectedRows">选中行集合</param>
        /// <returns>返回选中行第一个元素的单据编码</returns>
        protected string GetSourceBillType(IEnumerable<ListSelectedRow> selectedRows)
        {
            // An empty selection yields null.
            ListSelectedRow listSelectedRow = selectedRows.FirstOrDefault();
            string result;
            if (listSelectedRow == null)
            {
                result = null;
            }
            else
            {
                result = listSelectedRow.FormID;
            }

            return result;
        }
        #endregion

        /// <summary>
        /// 通过InSelectedRowEventArgs对象获取勾选的明细子实体ID集合
        /// 若没有勾选子实体的行，再去获取主实体的ID集合；
        /// 若子实体和主实体ID集合同时存在，返回子实体ID集合。
        /// </summary>
        /// <param name="selectedRows">选中行集合</param>
        /// <param name="lstKeyId">返回的ID集合</param>
        /// <returns>返回主实体ID集合时为false，否则为true</returns>
        protected bool GetSelectRowsKeyList(IEnumerable<ListSelectedRow> selectedRows, out List<long> lstKeyId)
        {
            // The result stays true when entry ids are found or when nothing usable is selected
            // (empty list); it turns false only when the method falls back to bill ids and finds
            // some.
            bool ret = true;
            lstKeyId = new List<long>();
            if (selectedRows != null && selectedRows.Count() > 0)
            {
                // Only entry keys that parse to a positive long are kept, so the later
                // Convert.ToInt64 cannot fail; for example, a row with entry key "0" and bill key
                // "100023" is skipped here and leads to the bill-key fallback that returns
                // [100023] and false.
                lstKeyId = selectedRows.Where(w =>
                    {
                        long entryId;
                        return long.TryParse(w.EntryPrimaryKeyValue, out entryId) && entryId > 0L;
                    })
                    .Select(w => Convert.ToInt64(w.EntryPrimaryKeyValue)).ToList();
                if (lstKeyId.Count <= 0)
                {
                    lstKeyId = selectedRows.Where(w =>
                        {
                            long billId;
                            return long.TryParse(w.PrimaryKeyValue, out billId) && billId > 0L;
                        })
                        .Select(w => Convert.ToInt64(w.PrimaryKeyValue)).ToList();
                    if (lstKeyId.Count > 0)
                    {
                        ret = false;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 获取过滤条件（过滤条件拼接，如果前置有过滤条件，则加and）
        /// </summary>
        /// <param name="sql">已有过滤条件</param>
        /// <param name="filter">追加的过滤条件</param>
        /// <returns>拼接后的过滤条件</returns>
        protected string SqlAppendAnd(string sql, string filter)
        {
            // For example, "FA=1" and "FB=2" give "FA=1 AND FB=2", while a null or empty sql gives
            // the filter alone; a whitespace-only sql is kept in front without AND.
            return sql + (string.IsNullOrWhiteSpace(sql) ? "" : " AND ") + filter;
        }

        /// <summary>
        /// 清空不符合物料主属性的字段
        /// 在有物料的单据中，若某些字段为非必输或非公共字段，在切换物料或物料主属性发生改变时，需要设置为不符合物料属性而无法录入。
        /// 则应该在字段关联公式中调用此函数，进行相关字段的的置空。
        /// </summary>
        /// <param name="entryData">单据体的DynamicObject数据</param>
        /// <param name="materialPty">物料属性字段名称</param>
        /// <param name="lotPty">批号属性字段名称</param>
        /// <param name="produceDatePty">生产日期属性字段名称</param>
        /// <param name="expiryDatePtr">失效日期属性字段名称</param>
        /// <param name="bomPty">BOM字段名称</param>
        /// <param name="auxPropPty">辅助属性字段名称</param>
        /// <param name="stockPty">仓库字段名称</param>
        /// <param name="stockLocPty">仓位字段名称</param>
        public static void ClearBillConditionField(DynamicObject entryData, string materialPty, string lotPty, string produceDatePty, string expiryDatePtr, string bomPty, string auxPropPty, string stockPty, string stockLocPty)
        {
            // Without a material field name, all material-driven clearing is skipped; the stock
            // location check below still runs.
            if (!string.IsNullOrWhiteSpace(materialPty))
            {
                DynamicObject material = entryData[materialPty] as DynamicObject;
                // Material attributes are read from the first MaterialStock row of the material.
                DynamicObject materialStock = (material == null) ? null : ((DynamicObjectCollection)material["MaterialStock"])[0];
                // With no material or stock data, every named dependent field is cleared;
                // reference fields also get their "_Id" set to 0, and the lot gets its "_Text"
                // emptied.
                if (material == null || materialStock == null)
                {
                    if (!string.IsNullOrWhiteSpace(lotPty))
                    {
                        entryData[lotPty] = null;
                        entryData[lotPty + "_Id"] = 0;
                        entryData[lotPty + "_Text"] = "";
                    }

                    if (!string.IsNullOrWhiteSpace(produceDatePty))
                    {
                        entryData[produceDatePty] = null;
                    }

                    if (!string.IsNullOrWhiteSpace(expiryDatePtr))
                    {
                        entryData[expiryDatePtr] = null;
                    }

                    if (!string.IsNullOrWhiteSpace(bomPty))
                    {
                        entryData[bomPty] = null;
                        entryData[bomPty + "_Id"] = 0;
                    }

                    if (!string.IsNullOrWhiteSpace(auxPropPty))
                    {
                        entryData[auxPropPty] = null;
                        entryData[auxPropPty + "_Id"] = 0;
                    }
                }
                else
                {
                    // The lot is cleared when the material is not batch-managed.
                    if (!string.IsNullOrWhiteSpace(lotPty) && !Convert.ToBoolean(materialStock["IsBatchManage"]))
                    {
                        entryData[lotPty] = null;
                        entryData[lotPty + "_Id"] = 0;
                        entryData[lotPty + "_Text"] = "";
                    }

                    // The production date and the expiry date are both governed by the same
                    // IsKFPeriod flag.
                    if (!string.IsNullOrWhiteSpace(produceDatePty) && !Convert.ToBoolean(materialStock["IsKFPeriod"]))
                    {
                        entryData[produceDatePty] = null;
                    }

                    if (!string.IsNullOrWhiteSpace(expiryDatePtr) && !Convert.ToBoolean(materialStock["IsKFPeriod"]))
                    {
                        entryData[expiryDatePtr] = null;
                    }

                    if (!string.IsNullOrWhiteSpace(bomPty))
                    {
                        // The BOM is kept only when the material has an inventory property row
                        // with InvPtyId_Id 10003 and that row's IsEnable is true.
                        DynamicObjectCollection materialInvPty = material["MaterialInvPty"] as DynamicObjectCollection;
                        if (materialInvPty == null || materialInvPty.Count() < 1)
                        {
                            entryData[bomPty] = null;
                            entryData[bomPty + "_Id"] = 0;
                        }
                        else
                        {
                            DynamicObject bomInvPty = (from p in materialInvPty
                                                       where Convert.ToInt64(p["InvPtyId_Id"]) == 10003L
                                                       select p).SingleOrDefault();
                            if (bomInvPty == null || !Convert.ToBoolean(bomInvPty["IsEnable"]))
                            {
                                entryData[bomPty] = null;
                                entryData[bomPty + "_Id"] = 0;
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(auxPropPty))
                    {
                        // The auxiliary property is kept only when at least one MaterialAuxPty row
                        // has IsEnable1 set.
                        DynamicObjectCollection materialAuxPty = material["MaterialAuxPty"] as DynamicObjectCollection;
                        if (materialAuxPty == null || materialAuxPty.Count() < 1)
                        {
                            entryData[auxPropPty] = null;
                            entryData[auxPropPty + "_Id"] = 0;
                        }
                        else
                        {
                            if ((from p in materialAuxPty
                                 where Convert.ToBoolean(p["IsEnable1"])
                                 select p).Count() < 1)
                            {
                                entryData[auxPropPty] = null;
                                entryData[auxPropPty + "_Id"] = 0;
                            }
                        }
                    }
                }
            }

            // The location is checked only when both field names are given; it is cleared when no
            // stock is set or the stock has IsOpenLocation false.
            if (!string.IsNullOrWhiteSpace(stockPty) && !string.IsNullOrWhiteSpace(stockLocPty))
            {
                DynamicObject stock = entryData[stockPty] as DynamicObject;
                if (stock == null || !Convert.ToBoolean(stock["IsOpenLocation"]))
                {
                    entryData[stockLocPty] = null;
                    entryData[stockLocPty + "_Id"] = 0;
                }
            }
        }
    }
}
