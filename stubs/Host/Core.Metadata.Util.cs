// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DependencyRules.RowModel;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata.Util
{
    public class VerifyExpressionParameter
    {
        public VerifyExpressionParameter(IDynamicRowModel rowModel, string expression, FunctionManage functionLib)
        {
            this.RowModel = rowModel;
            this.Expression = expression;
            this.FunctionLib = functionLib;
        }

        public IDynamicRowModel RowModel { get; set; }

        public string Expression { get; set; }

        public FunctionManage FunctionLib { get; set; }

        public DynamicObject ActiveRow { get; set; }
    }
}
