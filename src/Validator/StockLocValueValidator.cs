/*
 * Checks that each entry row whose stock has IsOpenLocation set has a value for every location
 * dimension that stock defines. Validate loads the flex value definitions once and maps each stock
 * flex item to a property of the row's location value. It then adds one error per row, listing
 * every empty dimension. The caller must set the key properties (MaterialName, StockName,
 * StockLocKey) and the message parts (EntryName, BillName) before validation.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Core.Utils.Session;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.BD.ServiceHelper;
using Kingdee.K3.Core.BD;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 单据体货位维度的值校验
    /// </summary>
    [Description("单据体货位维度的值校验"), HotUpdate]
    public class StockLocValueValidator : AbstractServiceValidator
    {
        public string MaterialName { get; set; }
        public string StockLocKey { get; set; }
        public string StockName { get; set; }
        public string EntryName { get; set; }
        public string BillName { get; set; }

        /// <summary>
        /// When set, this decides which entities are checked; the empty-batch checks below still
        /// look at the unfiltered array.
        /// </summary>
        public FiltDataEntities DataEntitiesFilter { get; set; }

        /// <summary>
        /// 数据校验方法
        /// </summary>
        /// <param name="dataEntities">数据实体集合</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            IEnumerable<ExtendedDataEntity> checkEntities = dataEntities;
            if (DataEntitiesFilter != null)
            {
                checkEntities = DataEntitiesFilter(dataEntities);
            }

            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            // The location field is resolved from the validation context's business info; an
            // unknown key skips all checks.
            Field stockLocField = validateContext.BusinessInfo.GetField(StockLocKey);
            if (stockLocField == null)
                return;

            // 获取维度类型实例
            IMetaDataService metaService = ServiceHelper.GetService<IMetaDataService>();
            var flexForm = (FormMetadata)metaService.Load(ctx, "BOS_FLEXVALUE", true);
            var flexValueBusinessInfo = flexForm.BusinessInfo;
            // 组织查询参数
            QueryBuilderParemeter queryBuilderParemeter = new QueryBuilderParemeter();
            queryBuilderParemeter.BusinessInfo = flexValueBusinessInfo;
            // Only flex definitions with FDocumentStatus 'C' and FForbidStatus 'A' are loaded; if
            // none match, nothing is checked.
            queryBuilderParemeter.FilterClauseWihtKey = " FDocumentStatus = 'C' AND FForbidStatus = 'A' ";
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            DynamicObject[] flexValDatas = viewService.Load(ctx, flexValueBusinessInfo.GetDynamicObjectType(), queryBuilderParemeter);

            if (flexValDatas == null || flexValDatas.Length < 1)
            {
                return;
            }
            // Indexed by definition id for lookup per stock flex item; a repeated id keeps the
            // last row loaded.
            Dictionary<long, DynamicObject> fluexValDic = new Dictionary<long, DynamicObject>();
            foreach (var flexValData in flexValDatas)
            {
                fluexValDic[Convert.ToInt64(flexValData["Id"])] = flexValData;
            }

            string openBrackets = ResManager.LoadKDString("【", "004075030003823", SubSystemType.SCM);
            string closeBrackets = ResManager.LoadKDString("】", "004075030003826", SubSystemType.SCM);
            string elementName = stockLocField.Name.ToString();
            //构造错误信息
            string strTip = ResManager.LoadKDString("{0}第{1}行物料【{2}】【{3}】的{4}维度{5}不能为空",
                            "004075000020782", SubSystemType.SCM);
            if (!string.IsNullOrWhiteSpace(BillName))
            {
                strTip = BillName + strTip;
            }
            foreach (var item in checkEntities)
            {
                //物料
                DynamicObject material = item[MaterialName] as DynamicObject;
                if (material == null)
                {
                    continue;
                }

                // Rows without a material, without a stock, or whose stock does not have
                // IsOpenLocation set are skipped, since no location dimension applies to them.
                DynamicObject stock = item[this.StockName] as DynamicObject;
                if (stock == null || !Convert.ToBoolean(stock["IsOpenLocation"]))
                {
                    continue;
                }

                DynamicObjectCollection stockFlexItem = stock["StockFlexItem"] as DynamicObjectCollection;
                DynamicObject mapInfo = item[stockLocField.PropertyName] as DynamicObject;

                StringBuilder sbEntryVal = new StringBuilder();
                // Each flex item of the stock names one required dimension; items with no loaded
                // definition or with a blank FlexNumber are not checked.
                foreach (DynamicObject fItem in stockFlexItem)
                {
                    DynamicObject flexValData = null;
                    fluexValDic.TryGetValue(Convert.ToInt64(fItem["FlexId_Id"]), out flexValData);

                    if (flexValData == null)
                    {
                        continue;
                    }

                    string propertyName = flexValData["FlexNumber"].ToString();
                    if (string.IsNullOrWhiteSpace(propertyName))
                    {
                        continue;
                    }

                    // The property name on the location value is FlexNumber without its first
                    // character; for example, "FABC" becomes "ABC".
                    propertyName = propertyName.Substring(1, propertyName.Length - 1);

                    string strFlexName = flexValData["Name"].ToString();
                    // A row with no location value at all reports every dimension of the stock as
                    // empty.
                    if (mapInfo == null)
                    {
                        sbEntryVal.AppendFormat("{0}{1}{2}", openBrackets, strFlexName, closeBrackets);
                        continue;
                    }
                    // A reference dimension counts as empty when its "_Id" text is blank or "0";
                    // any other dimension counts as empty when its value text is blank.
                    if (mapInfo[propertyName] is DynamicObject)
                    {
                        string dimensionValue = Convert.ToString(mapInfo[propertyName + "_Id"]);
                        if (string.IsNullOrWhiteSpace(dimensionValue) || dimensionValue == "0")
                        {
                            sbEntryVal.AppendFormat("{0}{1}{2}", openBrackets, strFlexName, closeBrackets);
                        }
                    }
                    else
                    {
                        string dimensionValue = Convert.ToString(mapInfo[propertyName]);
                        if (string.IsNullOrWhiteSpace(dimensionValue))
                        {
                            sbEntryVal.AppendFormat("{0}{1}{2}", openBrackets, strFlexName, closeBrackets);
                        }
                    }
                }

                // All empty dimensions of a row go into one error, so each row gets at most one
                // error from this validator.
                if (sbEntryVal.Length > 0)
                {
                    var strMessage = string.Format(strTip, EntryName, item["Seq"], material["Number"], material["Name"], elementName, sbEntryVal.ToString());
                    // 添加Error
                    var error = new ValidationErrorInfo("", item["Id"].ToString(), item.DataEntityIndex, item.RowIndex, "StockLoc001", strMessage, "", ErrorLevel.SysError);
                    validateContext.AddError(item.DataEntity, error);
                }
            }
        }
    }
}
