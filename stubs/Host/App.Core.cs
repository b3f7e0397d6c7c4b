// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.Core
{
    public class DynamicFormModelHelper
    {
        public static DynamicFormModelProxy CreateModelProxy(Context ctx, BusinessInfo businessInfo, DynamicObject dataObject)
        {
            return new DynamicFormModelProxy { BusinessInfo = businessInfo, DataObject = dataObject };
        }

        public static DynamicObject GetHeadDataObject(DynamicObject dataObject)
        {
            DynamicObject head = dataObject;
            while (head != null && head.Parent is DynamicObject)
            {
                head = (DynamicObject)head.Parent;
            }
            return head;
        }
    }

    public class FunctionService : Kingdee.BOS.Contracts.IFunctionService
    {
        // The stand-in's expressions use only System.Data's own functions, so the library is empty.
        public FunctionManage GetFunctionLib(Context ctx)
        {
            return new FunctionManage();
        }
    }
}
