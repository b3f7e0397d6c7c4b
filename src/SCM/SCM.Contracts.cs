/*
 * Declares the service contracts the SCM code calls and a factory that hands them out.
 * ServiceFactory fills a static interface-to-implementation map on first use. It then asks the
 * host's ServicesContainer for the service keyed by the interface's assembly-qualified name. The
 * typed getters only forward to GetService with their own interface.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.SCM.IOS;
using Kingdee.K3.Core.SCM.SAL;
using Kingdee.K3.SCM.App.Core;

namespace Kingdee.K3.SCM.Contracts
{
    public interface ICommonService
    {
        /// <summary>
        /// defaultValue is optional here, unlike in GetBillTypeParamProfile, where every caller
        /// must pass one.
        /// </summary>
        object GetSystemProfile(Context ctx, long orgId, string formId, string parameterName, object defaultValue = null);

        object GetBillTypeParamProfile(Context ctx, string billTypeId, string formId, string parameterName, object defaultValue);

        IEnumerable<KeyValuePair<long, DateTime>> GetMaxCloseDateByOrgId(Context ctx, List<long> orgIds, string closeType);

        List<CustomerMaterialResult> GetRelativeCodeByBatchMaterialAndCust(Context ctx, List<long> materialIds, List<long> custIds, long orgId);

        DynamicObjectCollection GetCustomOrSupplier(Context ctx, List<long> orgIds, List<long> corresponOrgIds, bool isSupplier);
    }

    public interface IOverOrgAccountService
    {
        List<SettlementConfig> GetSpeicalConfig(Context ctx, string filterWhereSql);
    }

    public interface IStartStockService
    {
        Dictionary<string, object> GetBatchStockDate(Context ctx, List<long> orgIds);
    }

    public interface IStockCloseService
    {
        IEnumerable<KeyValuePair<long, DateTime>> GetOrgOperatingInfo(Context ctx, string operateType, List<long> orgIds);
    }

    public static class ServiceFactory
    {
        /// <summary>
        /// Null until the first RegisterService call; GetService treats null as the signal to
        /// register.
        /// </summary>
        public static Dictionary<Type, Type> _mapServer;

        // The host's container creates each service from this map (interface -> implementation).
        public static void RegisterService()
        {
            // The map is filled in a local and published by one assignment, so a concurrent
            // GetService sees either null or the full map. Two racing registrations build the same
            // map, and the last assignment wins.
            Dictionary<Type, Type> map = new Dictionary<Type, Type>();
            map[typeof(ICommonService)] = typeof(CommonService);
            map[typeof(IOverOrgAccountService)] = typeof(OverOrgAccountService);
            map[typeof(IStockCloseService)] = typeof(StockCloseService);
            map[typeof(IStartStockService)] = typeof(StartStockService);
            _mapServer = map;
        }

        public static T GetService<T>(Context ctx)
        {
            if (_mapServer == null)
            {
                RegisterService();
            }
            // The lookup key is the interface's assembly-qualified name with an empty extension.
            // The map is not read here; it is only made sure to exist before the container is
            // asked.
            return new ServicesContainer().GetService<T>(typeof(T).AssemblyQualifiedName, string.Empty);
        }

        public static ICommonService GetCommonService(Context ctx)
        {
            return GetService<ICommonService>(ctx);
        }

        public static IStockCloseService GetStockCloseService(Context ctx)
        {
            return GetService<IStockCloseService>(ctx);
        }

        public static IStartStockService GetStartStockService(Context ctx)
        {
            return GetService<IStartStockService>(ctx);
        }
    }
}
