/*
 * Adds a BOM001 error for each row whose material has auxiliary property InvPty1003 enabled but
 * whose BOM field is empty. Validate reads the material from MaterialName and asks
 * CheckMaterialIsEnableBomAndAffactPrice whether the material's MaterialInvPty collection enables
 * that property. Only such rows have their BomPtyName value checked, and a BillName prefix is
 * added to the message when one is set.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD.Enums;
using KResource = Kingdee.BOS.Resource.ResManager;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 物料-辅助属性
    /// 校验单据上的物料的BOM辅助属性的属性值不能为空
    /// </summary>
    public class MaterialBomValueValidator : AbstractServiceValidator
    {
        /// <summary>
        /// 物料字段
        /// </summary>
        public string MaterialName { get; set; }
        /// <summary>
        /// 辅助属性字段
        /// </summary>
        public string BomPtyName { get; set; }
        /// <summary>
        /// 单据分录申明名
        /// </summary>
        public string EntryName { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            //数据为空，直接返回，不执行校验
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            base.Validate(dataEntities, validateContext, ctx);

            string msg1 = KResource.LoadKDString("{0}第{1}行物料【{2}】【{3}】的BOM版本维度不能为空", "004075000019807", SubSystemType.SCM, new object[] { });
            if (!string.IsNullOrWhiteSpace(this.BillName))
            {
                msg1 = this.BillName + msg1;
            }

            foreach (ExtendedDataEntity sourceBill in dataEntities)
            {
                var materialObj = sourceBill[MaterialName] as DynamicObject;
                if (materialObj == null)
                {
                    continue;
                }

                // Rows whose material does not enable InvPty1003 are not checked for a BOM value.
                bool isCheckBOM = this.CheckMaterialIsEnableBomAndAffactPrice(materialObj);
                if (!isCheckBOM)
                {
                    continue;
                }

                var BOMObj = sourceBill[BomPtyName] as DynamicObject;

                // Only a missing BOM object counts as empty. With two arguments fewer than the
                // message placeholders, the result reads as "第{Seq}行物料【number】【name】的BOM版本维度不能为空"
                // after EntryName.
                if (null == BOMObj)
                {
                    //错误：【{0}第{1}行物料【{2}】【{3}】的BOM版本维度不能为空
                    string msg = string.Format(msg1,
                       this.EntryName,
                       sourceBill["Seq"],
                       materialObj["Number"],
                       materialObj["Name"]);

                    var errInfo = new ValidationErrorInfo(
                        "",
                        Convert.ToString(sourceBill["Id"]),
                        sourceBill.DataEntityIndex,
                        sourceBill.RowIndex,
                        "BOM001", // 在错误代码对应表里新增，规则类型为业务规则，规则级别为错误
                        msg,
                        "",
                        ErrorLevel.Error);

                    validateContext.AddError(sourceBill.DataEntity, errInfo);
                }
            }
        }

        /// <summary>
        /// 检查启用了辅助属性管理的BOM版本，且影响价格的物料辅助属性
        /// </summary>
        /// <param name="materialObj"></param>
        /// <returns></returns>
        private bool CheckMaterialIsEnableBomAndAffactPrice(DynamicObject materialObj)
        {
            bool isCheckBom = false;

            // 辅助属性-1
            DynamicObjectCollection materialInvPtyCol = materialObj["MaterialInvPty"] as DynamicObjectCollection;
            // The scan stops at the first entry that is InvPty1003 and enabled. If there is no
            // such entry, the result stays false.
            foreach (DynamicObject item in materialInvPtyCol)
            {
                if (Convert.ToInt32(item["InvPtyId_Id"]) == (int)Enu_MtrlInvpty.InvPty1003 &&
                   Convert.ToBoolean(item["IsEnable"]))
                {
                    // 启用辅助属性，勾选辅助属性影响BOM（要求影响价格）
                    isCheckBom = true;
                    break;
                }
            }
            return isCheckBom;
        }
    }
}
