// Stand-in for the basic-data module: its service factory and the members the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.Contracts.FIN;
using Kingdee.K3.BD.Contracts.MFG;

namespace Kingdee.K3.BD.Contracts
{
    /// <summary>
    /// Declares no members here, unlike the module's interface, which declares the unit conversion
    /// calls.
    /// </summary>
    public interface IUnitConvertService
    {
    }

    public interface IBDCommonService
    {
        object GetSystemProfile(Context ctx, long orgId, string formId, string parameterName, object defaultValue);
    }

    public static class ServiceFactory
    {
        // The modules' services the project asks for, by interface.
        private static readonly Dictionary<Type, Func<object>> _services = new Dictionary<Type, Func<object>>
        {
            { typeof(IBDCommonService), () => new BDCommonService() },
            { typeof(IUnitConvertService), () => new UnitConvertService() },
            { typeof(IFINServiceForCommon), () => new FINServiceForCommon() },
            { typeof(IMFGServiceForSCM), () => new MFGServiceForSCM() }
        };

        public static T GetService<T>(Context ctx)
        {
            // The context is ignored and only the table's four interfaces resolve, any other
            // throwing; the module's factory serves its other contracts too.
            return GetLocalService<T>();
        }

        public static T GetLocalService<T>()
        {
            Func<object> create;
            if (!_services.TryGetValue(typeof(T), out create))
            {
                throw new KDException("", "No module service implements " + typeof(T).FullName);
            }
            return (T)create();
        }
    }

    internal class UnitConvertService : IUnitConvertService
    {
    }

    internal class BDCommonService : IBDCommonService
    {
        // The same parameter rows the application's own common service reads (T_SCM_SYSPARAM).
        public object GetSystemProfile(Context ctx, long orgId, string formId, string parameterName, object defaultValue)
        {
            string sql = "SELECT FVALUE FROM T_SCM_SYSPARAM WHERE FORGID = @OrgId AND FFORMID = @FormId AND FKEY = @Key";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@OrgId", KDDbType.Int64, orgId),
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@Key", KDDbType.String, parameterName));
            if (rows == null || rows.Count == 0 || rows[0]["FVALUE"] == null || rows[0]["FVALUE"] is DBNull)
            {
                return defaultValue;
            }
            return Convert.ToString(rows[0]["FVALUE"]);
        }
    }
}
