// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Bill
{
    public interface IPushFormBusinessService
    {
        Entity GetLoopEntity(BusinessInfo businessInfo, FormBusinessService service);

        bool ValidateExpression(PushBusinessServiceArgs e);

        void DoAction(PushBusinessServiceArgs e);
    }

    public class PushBusinessServiceArgs
    {
        public PushBusinessServiceArgs(Context context, BusinessInfo targetBusinessInfo, ExtendedDataEntitySet result, Entity loopEntity, FormBusinessService formBusinessService, FunctionManage functionLib)
        {
            this.Context = context;
            this.TargetBusinessInfo = targetBusinessInfo;
            this.Result = result;
            this.LoopEntity = loopEntity;
            this.FormBusinessService = formBusinessService;
            this.FunctionLib = functionLib;
        }

        public Context Context { get; set; }

        public BusinessInfo TargetBusinessInfo { get; set; }

        public ExtendedDataEntitySet Result { get; set; }

        public Entity LoopEntity { get; set; }

        public FormBusinessService FormBusinessService { get; set; }

        public FunctionManage FunctionLib { get; set; }
    }

    public abstract class AbstractPushBusinessService : IPushFormBusinessService
    {
        protected Context Context { get; private set; }

        protected IOperationResult OperationResult { get; private set; }

        // Reached by reflection from the convert plug-ins, which hand over their context and operation result.
        protected void SetContext(Context context, IOperationResult operationResult)
        {
            this.Context = context;
            this.OperationResult = operationResult;
        }

        // The entity the service names, else the head.
        public virtual Entity GetLoopEntity(BusinessInfo businessInfo, FormBusinessService service)
        {
            if (string.IsNullOrEmpty(service.EntityKey))
            {
                return StandIn.FormFiles.HeadOf(businessInfo);
            }
            return businessInfo.GetEntity(service.EntityKey)
                ?? throw new InvalidOperationException("Form " + businessInfo.GetForm().Id + " has no entity " + service.EntityKey + " for the service " + service.ActionId + ".");
        }

        // No condition holds; a condition holds when a row of the loop entity in the result (with its bill head) meets it.
        public virtual bool ValidateExpression(PushBusinessServiceArgs e)
        {
            string condition = e.FormBusinessService.Condition;
            if (string.IsNullOrWhiteSpace(condition))
            {
                return true;
            }
            string expression = StandIn.Expressions.Prepare(condition);
            return e.Result.FindByEntityKey(e.LoopEntity.Key).Any(row =>
            {
                DynamicObject head = Kingdee.BOS.App.Core.DynamicFormModelHelper.GetHeadDataObject(row.DataEntity);
                return StandIn.Expressions.Verify(e.TargetBusinessInfo, head, row.DataEntity == head ? null : row.DataEntity, expression);
            });
        }

        public abstract void DoAction(PushBusinessServiceArgs e);
    }
}
