/*
 * For each bill entry, requires that the owner or the keeper be the bill's stock organization, and
 * adds a blocking error on the entry row when neither matches. The entity filter is applied first.
 * Field property names are resolved once from NeedFields. Each row then reads the stock
 * organization, the bill number and the bill type from itself or its parent. Rows whose parent
 * bill type is one of five listed ids skip the rule.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS;
using Kingdee.BOS.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 库存基础资料校验器-货主保管者必须有一个是库存组织
    /// 
    /// 该校验器用于校验当前单据的货主和保管者满足以下条件：
    /// 1、货主和保管者必须至少有一项与库存组织一致；
    /// </summary>
    public class StockBillOwnerKeeperValidator : AbstractValidator
    {
        /// <summary>
        /// 所需字段键，以逗号隔开
        /// </summary>
        private const string needFieldKeys = "FStockOrgId,FDate,FOwnerIdHead,FOwnerTypeIdHead,FBillNo,FOwnerTypeId,FOwnerId,FKeeperTypeId,FKeeperId";

        /// <summary>
        /// 确保当所处理的实体记录集并不是当前业务单据类型（可能为单据体类型）时，
        /// Validator能通过关键字段键获取到相应的据实体(如FDate)
        /// </summary>
        private const string keyFieldKey = "FOwnerId";

        /// <summary>
        /// 必须存在的字段字典
        /// 使用方法：NeedFields[keyFieldKey].PropertyName
        /// </summary>
        private Dictionary<string, Field> needFields;

        #region Validator
        /// <summary>
        /// 实体过滤器
        /// 在循环之前，对单据实体进行过滤
        /// </summary>
        public FiltDataEntities DataEntitiesFilter { get; set; }

        /// <summary>
        /// 获取或设置原始的需要的列对象
        /// </summary>
        public Dictionary<string, Field> NeedFields
        {
            get { return needFields; }
            set { this.needFields = value; }
        }
        #endregion

        #region Property

        /// <summary>
        /// 验证器的必须存在的字段键集合
        /// </summary>
        public static IEnumerable<string> NeedfieldKeys
        {
            get { return needFieldKeys.Split(','); }
        }

        /// <summary>
        /// 验证器缺少必须字段时的提示信息
        /// </summary>
        public static string NoFetchFieldErrInfo
        {
            get { return ResManager.LoadKDString("库存单据必须包含库存组织(FStockOrgId)、日期(FDate)、单据头货主(FOwnerIdHead)、单据编号(FBillNo)、货主(FOwnerId)、保管者(FKeeperId)等字段", "004075030003877", SubSystemType.SCM); }
        }

        /// <summary>
        /// 字典中对应记录集关键字段的索引
        /// </summary>
        public static string KeyFieldKey
        {
            get { return keyFieldKey; }
        }
        #endregion

        #region 校验
        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="dataEntities">一个业务单据类型下的记录, 注：必须是同一个业务类型(表头或者表体)</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">上下文</param>
        /// <remarks></remarks>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {

            // A set filter replaces the sequence of rows that the loop checks.
            var checkEntities = dataEntities.AsEnumerable();
            //在循环之前，对单据实体进行过滤
            if (this.DataEntitiesFilter != null)
                checkEntities = DataEntitiesFilter(dataEntities);

            if (ObjectUtils.IsNullOrEmpty((object)dataEntities) || dataEntities.Length == 0)
                return;

            // Property names are resolved once before the loop; every key used here must exist in
            // NeedFields, or the indexer throws.
            Field stockOrgField = needFields["FStockOrgId"];//库存组织
            string billNoField = this.needFields["FBillNo"].PropertyName;//单据编号
            string ownerTypeIdField = this.needFields["FOwnerTypeId"].PropertyName;
            string ownerKey = this.needFields[keyFieldKey].PropertyName;//货主
            string keeperTypeKey = this.needFields["FKeeperTypeId"].PropertyName;//保管者类型
            string keeperKey = this.needFields["FKeeperId"].PropertyName;//保管者

            foreach (ExtendedDataEntity entryRow in checkEntities)
            {
                string headBillType = "";
                // The bill type is read only when the parent has a BillTypeId property; otherwise
                // it stays empty and no skip applies.
                if (((DynamicObject)entryRow.DataEntity.Parent).DynamicObjectType.Properties.ContainsKey("BillTypeId"))
                {
                    headBillType = Convert.ToString(((DynamicObject)entryRow.DataEntity.Parent)["BillTypeId_Id"]);
                }
                long orgId = 0;
                // The stock organization is read from the row when it shares an entity with the
                // owner field, and from the parent header otherwise.
                if (StringUtils.EqualsIgnoreCase(stockOrgField.EntityKey, this.needFields[keyFieldKey].EntityKey))
                {//如果业务对象相等
                    orgId = Convert.ToInt64(entryRow.DataEntity[stockOrgField.PropertyName + "_Id"]);
                }
                else
                {
                    orgId = Convert.ToInt64(((DynamicObject)entryRow.DataEntity.Parent)[stockOrgField.PropertyName + "_Id"]);
                }
                // The bill number always comes from the parent, so each row's entity must have a
                // DynamicObject parent.
                string billNo = ((DynamicObject)entryRow.DataEntity.Parent)[billNoField] == null ? "" : ((DynamicObject)entryRow.DataEntity.Parent)[billNoField].ToString();//单据号
                object typeValue = entryRow.DataEntity[ownerTypeIdField];
                string ownerTypeId = "";
                if (typeValue != null)
                {
                    ownerTypeId = typeValue.ToString();
                }
                // The _Id suffix reads the raw reference ids used in the equality tests below.
                long ownerId = Convert.ToInt64(entryRow.DataEntity[ownerKey + "_Id"]);

                typeValue = entryRow.DataEntity[keeperTypeKey];
                string keeperTypeId = "";
                if (typeValue != null)
                {
                    keeperTypeId = typeValue.ToString();
                }
                long keeperId = Convert.ToInt64(entryRow.DataEntity[keeperKey + "_Id"]);

                ////在销售单、调拨单初始化库存单据头无序时货主和保管者改变，导致跳过货主、保管者必须有一个是库存组织检查。
                ////因此，在以下这些业务单据初始化库存单据头无序时跳过货主和保管者检查
                if (headBillType.Equals("ea4889bc7c004230babdbe8f6ef889b7")   //销售出库单
                    || headBillType.Equals("0bcc8f3ce0a64171b1a901344d1ac239")   //采赠单
                    || headBillType.Equals("0dda70fa0c55451ab1d40d3f78400a4f")   //销售委托代销出库单
                    || headBillType.Equals("551debb583e5ce")    //赠品调拨单
                    || headBillType.Equals("2b3e316465314b4ebe43ff260ded68f4")   //成品出库单
                    )
                {
                    continue;
                }

                // A row passes if either side matches: an organization owner whose id equals the
                // stock organization, or an organization keeper whose id equals it. For example,
                // with stock organization 100, owner BD_OwnerOrg 100 passes, and so does keeper
                // BD_KeeperOrg 100. An owner of another type together with keeper BD_KeeperOrg 200
                // fails.
                if (!(ownerTypeId.Equals("BD_OwnerOrg") && ownerId == orgId)
                    && !(keeperTypeId.Equals("BD_KeeperOrg") && keeperId == orgId))
                {
                    // The row index is passed with the entity index, so the error points to the
                    // exact entry row rather than only the bill.
                    ValidationErrorInfo error = new ValidationErrorInfo(
                        "",
                        //唯一标识这个单据体数据的标识，方便处理提示信息
                        entryRow.DataEntity["Id"].ToString(),
                        entryRow.DataEntityIndex,
                        entryRow.RowIndex,

                        "StockBillTemplate004",
                        string.Format(ResManager.LoadKDString("单据{0}货主和保管者必须至少有一项与库存组织一致", "004075030003880", SubSystemType.SCM), billNo),
                        "",
                        ErrorLevel.SuccessStopOp);
                    //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                    //添加单据体级别的错误
                    validateContext.AddError(entryRow.DataEntity, error);
                }
            }
        }
        #endregion
    }
}
