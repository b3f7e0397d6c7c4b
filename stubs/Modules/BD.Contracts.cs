// Stand-in for another application module: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;

namespace Kingdee.K3.BD.Contracts
{
    public interface IUnitConvertService
    {
    }

    public interface IBDCommonService
    {
        object GetSystemProfile(Context ctx, long orgId, string formId, string parameterName, object defaultValue);
    }

    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx)
        {
            throw new NotImplementedException();
        }

        public static T GetLocalService<T>()
        {
            throw new NotImplementedException();
        }
    }
}
