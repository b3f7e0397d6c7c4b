/*
 * Checks that each row fills in every auxiliary property dimension that its material has enabled
 * and that its use organisation maps to a flex field, and adds one AUX001 error per row that lists
 * the empty dimensions. Validate loads the BD_FLEXSITEMDETAILV metadata so that
 * GetFieldOrmPropertyName can turn a flex field name into the property to read on the row's
 * auxiliary value object. The flex service supplies, per organisation, which property IDs map to
 * which flex fields. IsCheckAffectPlan and IsCheckAffectPrice narrow the check to dimensions
 * flagged as affecting plan or price, and the plan flag also changes the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD.Enums;
using KResource = Kingdee.BOS.Resource.ResManager;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 物料-辅助属性默认单位辅助属性值
    /// 校验单据上的物料的默认单位辅助属性的属性值不能为空
    /// </summary>
    public class MaterialAuxPtyItemsValueValidator : AbstractServiceValidator
    {
        /// <summary>
        /// 物料字段
        /// </summary>
        public string MaterialName { get; set; }
        /// <summary>
        /// 辅助属性字段
        /// </summary>
        public string AuxPtyName { get; set; }
        /// <summary>
        /// 仓库字段
        /// </summary>
        public string StockName { get; set; }
        /// <summary>
        /// 单据分录申明名
        /// </summary>
        public string EntryName { get; set; }
        /// <summary>
        /// 单据名称
        /// </summary>
        public string BillName { get; set; }
        /// <summary>
        /// 是否影响计划需求
        /// </summary>
        public bool IsCheckAffectPlan { get; set; }

        /// <summary>
        /// 是否影响价格
        /// </summary>
        public bool IsCheckAffectPrice { get; set; }

        /// <summary>
        /// An optional filter applied to the incoming entities. Only the rows it returns are
        /// checked, while the empty check and base.Validate below still use the full array.
        /// </summary>
        public FiltDataEntities DataEntitiesFilter { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            IEnumerable<ExtendedDataEntity> entities = dataEntities;
            if (this.DataEntitiesFilter != null)
            {
                entities = this.DataEntitiesFilter(dataEntities);
            }

            //数据为空，直接返回，不执行校验
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.IsCheckAffectPlan))
            {
                this.IsCheckAffectPlan = false;
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.IsCheckAffectPrice))
            {
                this.IsCheckAffectPrice = false;
            }

            base.Validate(dataEntities, validateContext, ctx);
            // These brackets wrap each missing dimension name. For example, missing dimensions
            // Color and Size become "【Color】【Size】" as argument {4} of the message.
            string subStr = KResource.LoadKDString("【", "004075030003823", SubSystemType.SCM, new object[] { });
            string subStr1 = KResource.LoadKDString("】", "004075030003826", SubSystemType.SCM, new object[] { });
            //提示文本1
            string msg1 = KResource.LoadKDString("{0}第{1}行物料【{2}】【{3}】的辅助属性维度{4}不能为空", "004075000014791", SubSystemType.SCM, new object[] { });

            string checkAffectText = "";
            if (this.IsCheckAffectPlan)
            {
                checkAffectText = KResource.LoadKDString("如不需控制可勾选选项参数“辅助属性影响计划不必录”选项。", "004075030033070", SubSystemType.SCM, new object[] { });
                // With IsCheckAffectPlan, the message is replaced by the plan wording plus a hint
                // about the option. The BillName prefix below is added after this, so it applies
                // to either wording.
                msg1 = KResource.LoadKDString("{0}第{1}行物料【{2}】【{3}】的辅助属性维度{4}影响计划不能为空。", "004075030033071", SubSystemType.SCM, new object[] { }) + checkAffectText;
            }

            if (!string.IsNullOrWhiteSpace(this.BillName))
            {
                msg1 = this.BillName + msg1;
            }

            IMetaDataService metadataService = ServiceHelper.GetService<IMetaDataService>();
            // 辅助属性值条目业务对象
            var flexItemDetailv = (FormMetadata)metadataService.Load(ctx, "BD_FLEXSITEMDETAILV", true);
            BusinessInfo flexItemDetailvInfo = flexItemDetailv.BusinessInfo;

            // 物料辅助属性服务
            var flexService = Kingdee.BOS.Contracts.ServiceFactory.GetFlexService(this.Context);
            // The outer key is a use organisation ID, and the inner map goes from an auxiliary
            // property ID to the flex field name used to find that dimension's value.
            Dictionary<long, Dictionary<long, string>> MaterialAuxPtyInOrgs = flexService.GetAuxPropIdInAllOrgs(this.Context);

            foreach (ExtendedDataEntity sourceBill in entities)
            {
                var materialObj = sourceBill[MaterialName] as DynamicObject;
                if (materialObj == null)
                {
                    continue;
                }

                // When StockName is set, rows with no stock value are skipped.
                if (!string.IsNullOrEmpty(StockName))
                {
                    var stockObj = sourceBill[StockName] as DynamicObject;
                    if (stockObj == null) continue;
                }

                // 1. 不启用辅助属性管理，则取不到辅助属性的字段
                long useOrgId = Convert.ToInt64(materialObj["UseOrgId_Id"]);
                // If the material's use organisation is not in the map, this dictionary stays
                // empty, every dimension is skipped and the row gets no error.
                Dictionary<long, string> checkAuxFlds = new Dictionary<long, string>();

                if (MaterialAuxPtyInOrgs.ContainsKey(useOrgId))
                    checkAuxFlds = MaterialAuxPtyInOrgs[useOrgId];

                DynamicObjectCollection materialAuxCol = materialObj["MaterialAuxPty"] as DynamicObjectCollection;
                // If the row has no auxiliary value object, every dimension that passes the
                // filters below is reported as empty.
                var auxPtyObj = sourceBill[AuxPtyName] as DynamicObject;

                StringBuilder auxPtyItemName = new StringBuilder();
                foreach (DynamicObject item in materialAuxCol)
                {
                    DynamicObject propObj = item["AuxPropertyId"] as DynamicObject;
                    long AuxPropKey = propObj == null ? 0 : Convert.ToInt64(propObj["Id"]);
                    // A property without an AuxPropertyId is looked up under key 0, so it is
                    // skipped unless the organisation's map has that key.
                    if (!checkAuxFlds.Keys.Contains(AuxPropKey))
                        continue;

                    // 2. 需要检查启用的属性非空 && 属性不是影响计划的
                    bool isEnable = (bool)item["IsEnable1"];
                    if (!isEnable)
                        continue;

                    // When both flags are set, a dimension must affect both plan and price to be
                    // checked.
                    if (IsCheckAffectPlan && !(bool)item["IsAffectPlan"])
                        continue;

                    if (IsCheckAffectPrice && !(bool)item["IsAffectPrice"])
                        continue;

                    if (null == auxPtyObj)
                    {
                        auxPtyItemName.AppendFormat("{0}{1}{2}", subStr, propObj["Name"], subStr1);
                        continue;
                    }

                    // 3. 根据辅助属性ID获取辅助属性对应的字段
                    string formIdFieldName = checkAuxFlds[AuxPropKey];
                    string ItemKeyName = this.GetFieldOrmPropertyName(flexItemDetailvInfo, formIdFieldName);

                    // A base-data dimension holds a DynamicObject, so it counts as empty when its
                    // companion "_Id" value is blank or "0". Any other dimension counts as empty
                    // when its string value is blank.
                    if (auxPtyObj[ItemKeyName] is DynamicObject)
                    {
                        // 基础资料
                        string strValue = Convert.ToString(auxPtyObj[ItemKeyName + "_Id"]);
                        if (string.IsNullOrWhiteSpace(strValue) || strValue == "0")
                        {
                            auxPtyItemName.AppendFormat("{0}{1}{2}", subStr, propObj["Name"], subStr1);
                        }
                    }
                    else
                    {
                        string strValue = Convert.ToString(auxPtyObj[ItemKeyName]);
                        if (string.IsNullOrWhiteSpace(strValue))
                        {
                            auxPtyItemName.AppendFormat("{0}{1}{2}", subStr, propObj["Name"], subStr1);
                        }
                    }
                }
                if (auxPtyItemName.Length > 0)
                {
                    // The format arguments are EntryName, the row's Seq, the material number and
                    // name, and the joined dimension names. So row 3 missing Color gives
                    // "...第3行物料【number】【name】的辅助属性维度【Color】不能为空".
                    string msg = string.Format(msg1,
                       this.EntryName,
                       sourceBill["Seq"],
                       materialObj["Number"],
                       materialObj["Name"],
                       auxPtyItemName.ToString());
                    var errInfo = new ValidationErrorInfo(
                        "",
                        Convert.ToString(sourceBill["Id"]),
                        sourceBill.DataEntityIndex,
                        sourceBill.RowIndex,
                        "AUX001", // 在错误代码对应表里新增，规则类型为业务规则，规则级别为错误
                        msg,
                        "",
                        ErrorLevel.Error);

                    validateContext.AddError(sourceBill.DataEntity, errInfo);
                }
            }
        }

        /// <summary>
        /// 根据表单游标字段的名称，获取实体字段的属性名称
        /// </summary>
        /// <param name="flexItemDetailvInfo">辅助属性表单的元数据</param>
        /// <param name="flexNumber">辅助属性条目字段名称</param>
        /// <returns>属性名称</returns>
        private string GetFieldOrmPropertyName(BusinessInfo flexItemDetailvInfo, string flexNumber)
        {
            // The lookup goes by flex field key in the auxiliary value form, and the returned
            // PropertyName is the key used to index the row's value object.
            Field field = flexItemDetailvInfo.GetField(flexNumber);
            return field.PropertyName;
        }
    }
}
