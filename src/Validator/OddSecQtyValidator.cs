/*
 * Rejects entry rows that carry a secondary unit or secondary quantity for a material whose stock
 * data has no auxiliary unit. Validate first resolves each SecQtyFieldInfo into its material,
 * secondary unit and secondary quantity fields, keeps only complete triples, and stores their ORM
 * properties and fields at matching positions in two parallel lists. Each incoming data entity is
 * an entry row. Each complete triple can add OddAUXUnit001 for a filled unit and OddAUXUnit002 for
 * a non-zero quantity, so a row may get several errors.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.Core.SCM.STK;
using KResource = Kingdee.BOS.Resource.ResManager;

namespace Kingdee.K3.SCM.App.Validator
{
    public class OddSecQtyValidator : AbstractServiceValidator
    {
        /// <summary>
        /// Each item names three field keys: material, secondary unit and secondary quantity. The
        /// material and unit keys must resolve to base-data fields.
        /// </summary>
        public List<SecQtyFieldInfo> SecQtyFields { get; set; }
        /// <summary>
        /// 行排序属性名称
        /// </summary>
        public string SeqPtyName { get; set; }
        /// <summary>
        /// 单据分录申明名
        /// </summary>
        public string EntryName { get; set; }

        /// <summary>
        /// 单据名称
        /// </summary>
        public string BillName { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            //数据为空，直接返回，不执行校验
            if (dataEntities == null || dataEntities.Length == 0 || SecQtyFields == null || SecQtyFields.Count < 1)
            {
                return;
            }

            // 要计算的所有字段必须在同一个分录上
            Entity entity = null;
            // Index i in ormProperties and in fields describes the same triple, which lets
            // fields[index] below supply the display name for the error.
            List<Dictionary<string, DynamicProperty>> ormProperties = new List<Dictionary<string, DynamicProperty>>();
            List<Dictionary<string, Field>> fields = new List<Dictionary<string, Field>>();
            foreach (SecQtyFieldInfo itemField in this.SecQtyFields)
            {
                var matField = validateContext.BusinessInfo.GetField(itemField.MaterialFieldKey) as BaseDataField;
                var secUnitField = validateContext.BusinessInfo.GetField(itemField.SecUnitFieldKey) as BaseDataField;
                var secQtyField = validateContext.BusinessInfo.GetField(itemField.SecQtyFieldKey);
                if (matField != null && secUnitField != null && secQtyField != null)
                {
                    if (entity == null)
                    {
                        // The entity is taken from the material field of the first complete
                        // triple, and it decides below how many levels up the header ID is read.
                        entity = matField.Entity;
                    }
                    Dictionary<string, DynamicProperty> ormProperty = new Dictionary<string, DynamicProperty>();
                    ormProperty["MatPty"] = matField.DynamicProperty;
                    // RefIDDynamicProperty yields the unit's raw ID rather than its object, and
                    // that ID is read as a long below.
                    ormProperty["UnitPty"] = secUnitField.RefIDDynamicProperty;
                    ormProperty["QtyPty"] = secQtyField.DynamicProperty;
                    ormProperties.Add(ormProperty);
                    Dictionary<string, Field> field = new Dictionary<string, Field>();
                    field["MatField"] = matField;
                    field["UnitField"] = secUnitField;
                    field["QtyField"] = secQtyField;
                    fields.Add(field);
                }
            }
            if (ormProperties == null || ormProperties.Count < 1)
            {
                return;
            }

            string msg1 = KResource.LoadKDString("{0}第{1}行分录，物料【{2}】【{3}】没有启用辅助单位管理，不允许录入{4}。", "004075000014838", SubSystemType.SCM, new object[] { });
            if (!string.IsNullOrWhiteSpace(this.BillName))
            {
                msg1 = this.BillName + msg1;
            }

            foreach (var sourceBill in dataEntities)
            {
                DynamicObject entityData = sourceBill.DataEntity;
                string entryId = "";
                // For a sub-entry row the parent is the entry and the grandparent is the header.
                // For a plain entry row the parent is the header. Either way, the ID put on the
                // error is the header's.
                if (entity is SubEntryEntity)
                {
                    entryId = Convert.ToString(((entityData.Parent as DynamicObject).Parent as DynamicObject)["Id"]);
                }
                else
                {
                    entryId = Convert.ToString((entityData.Parent as DynamicObject)["Id"]);
                }
                for (int index = 0; index < ormProperties.Count; index++)
                {
                    Dictionary<string, DynamicProperty> ormProperty = ormProperties[index];
                    DynamicObject materialObj = ormProperty["MatPty"].GetValueFast(entityData) as DynamicObject;
                    if (materialObj != null)
                    {
                        // The auxiliary unit is read from the first MaterialStock row, and a null
                        // value means the material has no auxiliary unit.
                        DynamicObject auxUnitObj = ((materialObj["MaterialStock"] as DynamicObjectCollection))[0]["AuxUnitID"] as DynamicObject;

                        long auxUnitId = 0;
                        object unitIdValue = ormProperty["UnitPty"].GetValueFast(entityData);
                        // A null unit ID counts as 0 and a null quantity counts as 0, so empty
                        // fields never raise either error.
                        if (unitIdValue != null)
                        {
                            auxUnitId = Convert.ToInt64(unitIdValue);
                        }
                        decimal secQty = 0;
                        object secQtyValue = ormProperty["QtyPty"].GetValueFast(entityData);
                        if (secQtyValue != null)
                        {
                            secQty = Convert.ToDecimal(secQtyValue);
                        }

                        //无辅助单位
                        if (auxUnitObj == null && auxUnitId > 0)
                        {
                            string msg = string.Format(msg1,
                                this.EntryName,
                                entityData[this.SeqPtyName],
                                materialObj["Number"],
                                materialObj["Name"],
                                fields[index]["UnitField"].Name);

                            var errInfo = new ValidationErrorInfo(
                                "",
                                entryId,
                                sourceBill.DataEntityIndex,
                                sourceBill.RowIndex,
                                "OddAUXUnit001",
                                msg,
                                "",
                                ErrorLevel.Error);
                            validateContext.AddError(entityData, errInfo);
                        }
                        if (auxUnitObj == null && secQty != 0)
                        {
                            string msg = string.Format(msg1,
                                this.EntryName,
                                entityData[this.SeqPtyName],
                                materialObj["Number"],
                                materialObj["Name"],
                                fields[index]["QtyField"].Name);

                            var errInfo = new ValidationErrorInfo(
                                "",
                                entryId,
                                sourceBill.DataEntityIndex,
                                sourceBill.RowIndex,
                                "OddAUXUnit002",
                                msg,
                                "",
                                ErrorLevel.Error);
                            validateContext.AddError(entityData, errInfo);
                        }
                    }
                }
            }
        }
    }
}
