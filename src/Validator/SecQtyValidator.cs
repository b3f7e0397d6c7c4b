/*
 * Warns when bill rows have a secondary unit set but a secondary quantity of zero, and lets the
 * user choose whether to continue. Validate returns early when there are no entities, when the
 * option already carries the interaction flag, or when the stock parameter IgnoreZeroSecQty is
 * true. Otherwise it loads the form metadata to find the quantity field, builds one message per
 * reported row, and throws an interaction exception that shows the messages with Yes and No
 * buttons.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 辅助单位数量是否为0
    /// </summary>
    public class SecQtyValidator : AbstractServiceValidator
    {
        /// <summary>
        /// FormId and SecQtyKey are used to load the metadata and find the quantity field, so they
        /// must be set before Validate runs. The other two name properties are read from each data
        /// entity.
        /// </summary>
        public string FormId { get; set; }
        public string MaterialOrmName { get; set; }
        public string SecUnitOrmName { get; set; }
        public string SecQtyKey { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            // 如果交互过，则不再做检查 
            if (Option.HasInteractionFlag("Kingdee.K3.SCM.App.Validator.SecQtyValidator;Kingdee.K3.SCM.App.Validator"))
            {
                return;
            }
            IBDCommonService service = Kingdee.K3.BD.Contracts.ServiceFactory.GetService<IBDCommonService>(ctx);
            // The parameter is read for organization 0, so a single global setting decides. A null
            // result is treated like false, and the check goes on.
            object ignorezeroSecQty = service.GetSystemProfile(ctx, 0, "STK_StockParameter", "IgnoreZeroSecQty", false);
            if (ignorezeroSecQty != null && Convert.ToBoolean(ignorezeroSecQty))
            {
                return;
            }

            IMetaDataService metaDataService = Kingdee.BOS.Contracts.ServiceFactory.GetMetaDataService(base.Context);
            FormMetadata meta = (FormMetadata)metaDataService.Load(base.Context, this.FormId, true);
            // The field's PropertyName is used to read the quantity from each entity, and its Name
            // appears in the message.
            Field secQtyField = meta.BusinessInfo.GetField(this.SecQtyKey);

            List<string> messages = new List<string>();
            foreach (var dataEntity in dataEntities)
            {
                var entity = dataEntity.DataEntity;
                // A row is reported only when its secondary unit id is nonzero and its quantity is
                // zero. Rows with no secondary unit are never flagged.
                if (Convert.ToInt64(entity[this.SecUnitOrmName + "_Id"]) != 0 && Convert.ToDecimal(entity[secQtyField.PropertyName]) == 0)
                {
                    var materialEntity = entity[this.MaterialOrmName] as DynamicObject;
                    // Rows without a material object produce no message, even when the unit and
                    // quantity meet the condition.
                    if (materialEntity != null)
                    {
                        // RowIndex starts at zero, so 1 is added. Index 0 is shown as row 1.
                        messages.Add(string.Format(ResManager.LoadKDString("单据{0}第{1}行分录，物料[{2}]{3}的{4}为0。",
                            "004075000012115", SubSystemType.SCM, new object[0])
                            , dataEntity.BillNo, dataEntity.RowIndex + 1, materialEntity["Number"], materialEntity["Name"], secQtyField.Name));
                    }

                }
            }
            if (messages.Count() > 0)
            {
                K3DisplayerModel model = K3DisplayerModel.Create(base.Context, ResManager.LoadKDString("异常说明", "004075030003835", SubSystemType.SCM, new object[0]));
                model.Option.SetVariableValue("_FormTitle_", string.Format(ResManager.LoadKDString("{0}部分分录辅助单位数量为0，是否继续？", "004075000014338", SubSystemType.SCM, new object[0]), validateContext.BusinessInfo.GetForm().Name));
                model.OKButton.Caption = new LocaleValue(ResManager.LoadKDString("是", "004075030003847", SubSystemType.SCM, new object[0]), base.Context.UserLocale.LCID);
                model.CancelButton.Caption = new LocaleValue(ResManager.LoadKDString("否", "004075030003850", SubSystemType.SCM, new object[0]), base.Context.UserLocale.LCID);

                messages.ForEach(p => model.AddMessage(p));
                // This flag string is the same one checked near the top of Validate, so the check
                // is skipped on a later pass that carries this option.
                KDInteractionException exception = new KDInteractionException(this.Option, "Kingdee.K3.SCM.App.Validator.SecQtyValidator;Kingdee.K3.SCM.App.Validator");
                exception.InteractionContext.InteractionFormId = "BOS_K3Displayer";
                exception.InteractionContext.K3DisplayerModel = model;
                exception.InteractionContext.IsInteractive = true;
                exception.InteractionContext.SimpleMessage = string.Format(ResManager.LoadKDString("{0}部分分录辅助单位数量为0。",
                    "004075000014339", SubSystemType.SCM, new object[0]), validateContext.BusinessInfo.GetForm().Name);
                throw exception;
            }
        }
    }
}
