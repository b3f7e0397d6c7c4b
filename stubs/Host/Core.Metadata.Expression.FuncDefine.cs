// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata.Expression.FuncDefine
{
    public class FunctionManage
    {
    }

    public class ConditionParser
    {
        public static string PrepareExpression(string expression)
        {
            return StandIn.Expressions.Prepare(expression);
        }

        // Over the active row and the head object of the row model's form.
        public static bool VerifyExpression(VerifyExpressionParameter parameter)
        {
            DynamicFormModelProxy model = parameter.RowModel == null ? null : parameter.RowModel.Model;
            if (model == null || model.BusinessInfo == null)
            {
                throw new InvalidOperationException("The row model has no form.");
            }
            return StandIn.Expressions.Verify(model.BusinessInfo, model.DataObject, parameter.ActiveRow, parameter.Expression);
        }

        public static bool VerifyExpression(DynamicObject dataObject, BusinessInfo businessInfo, Context ctx, string expression, FunctionManage functionLib)
        {
            return StandIn.Expressions.Verify(businessInfo, dataObject, null, StandIn.Expressions.Prepare(expression));
        }
    }
}
