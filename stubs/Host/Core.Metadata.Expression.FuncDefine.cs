// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }

        public static bool VerifyExpression(VerifyExpressionParameter parameter)
        {
            throw new NotImplementedException();
        }

        public static bool VerifyExpression(DynamicObject dataObject, BusinessInfo businessInfo, Context ctx, string expression, FunctionManage functionLib)
        {
            throw new NotImplementedException();
        }
    }
}
