/*
 * Adds an error for each entry row without a source bill type when the bill's type sets the
 * MustDraw parameter. That parameter is read once per bill type id through ICommonService and
 * cached in a dictionary held by the validator instance. Later bills of the same type, including
 * those in later Validate calls on the same instance, reuse the cached value. The property-name
 * settings say where the bill type, entry collection and source bill type are stored.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.SCM.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.ElementService;

namespace Kingdee.K3.SCM.App.Validator
{
    public class IsDrawValidator : AbstractServiceValidator
    {
        /// <summary>
        /// Keyed by bill type id. Entries are kept for the lifetime of the instance, so a parameter
        /// changed later is not re-read.
        /// </summary>
        Dictionary<String, bool> BillTypeDraw = new Dictionary<string, bool>();


        public string ParamFormId
        { get; set; }

        public string SrcBillTypePropName
        { get; set; }

        public string EntityPropName
        { get; set; }

        public string BillTypeIdPropName
        { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (dataEntities == null || dataEntities.Length == 0)
            {
                return;
            }
            base.Validate(dataEntities, validateContext, ctx);
            

            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                string billId = dataEntity["Id"].ToString();
                DynamicObject billType = (DynamicObject)dataEntity[BillTypeIdPropName];
                string billTypeId = Convert.ToString(billType["Id"]);
                ICommonService commonService = ServiceHelper.GetService<ICommonService>();


                bool mustdraw = false;
                if (BillTypeDraw.ContainsKey(billTypeId))
                {

                    mustdraw = BillTypeDraw[billTypeId];
                }
                else
                {
                    // The parameter defaults to "false" when it is not set. Convert.ToBoolean
                    // parses the returned value before it is cached.
                    mustdraw = Convert.ToBoolean(commonService.GetBillTypeParamProfile(Context, billTypeId, ParamFormId, "MustDraw", "false"));
                    BillTypeDraw.Add(billTypeId, mustdraw);
                }

                if (mustdraw)
                {
                    DynamicObjectCollection billEntity = dataEntity[EntityPropName] as DynamicObjectCollection;
                    foreach (DynamicObject entity in billEntity)
                    {
                        string srcBilltype = Convert.ToString(entity[SrcBillTypePropName]);
                        if (string.IsNullOrWhiteSpace(srcBilltype))
                        {
                            // Adds one error for each empty row, all with row index 0, so each
                            // message points at the bill rather than at a specific entry row.
                            validateContext.AddError(null, new ValidationErrorInfo("", billId, dataEntity.DataEntityIndex, 0, "SCMValid010", ResManager.LoadKDString("单据类型控制了必须关联生成！", "004075030003817", SubSystemType.SCM), "", ErrorLevel.Error));
                        }
                    }
                }
            }
        }
    }
}
