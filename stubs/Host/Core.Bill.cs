// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Metadata.FormElement;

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

        public virtual Entity GetLoopEntity(BusinessInfo businessInfo, FormBusinessService service)
        {
            throw new NotImplementedException();
        }

        public virtual bool ValidateExpression(PushBusinessServiceArgs e)
        {
            throw new NotImplementedException();
        }

        public abstract void DoAction(PushBusinessServiceArgs e);
    }
}
