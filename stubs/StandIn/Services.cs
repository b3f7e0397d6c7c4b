// Stand-in for the host platform: the one registry behind the service container and the service factories.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Contracts;

namespace StandIn
{
    // A service type resolves to: a registration here (the host services the stand-in implements),
    // else the project's SCM map (Kingdee.K3.SCM.Contracts.ServiceFactory._mapServer, filled by its
    // RegisterService()), else the one class of namespace StandIn that implements it. Each
    // implementation is created once and handed out to every caller.
    public static class Services
    {
        private const string ScmFactory = "Kingdee.K3.SCM.Contracts.ServiceFactory";

        private static readonly ConcurrentDictionary<Type, Type> Registered = new ConcurrentDictionary<Type, Type>(new Dictionary<Type, Type>
        {
            { typeof(IViewService), typeof(ViewService) },
            { typeof(IQueryService), typeof(QueryService) },
            { typeof(IDBService), typeof(DBService) },
            { typeof(IMetaDataService), typeof(MetaDataService) },
            { typeof(ISysReportService), typeof(SysReportService) },
            { typeof(IFunctionService), typeof(Kingdee.BOS.App.Core.FunctionService) }
        });

        private static readonly ConcurrentDictionary<Type, Lazy<object>> Instances = new ConcurrentDictionary<Type, Lazy<object>>();

        public static T Get<T>()
        {
            return (T)Get(typeof(T));
        }

        public static object Get(Type serviceType)
        {
            Type implementation = Implementation(serviceType);
            if (implementation == null)
            {
                throw new NotImplementedException("No implementation of the service " + serviceType.FullName + " is registered.");
            }
            return Instances.GetOrAdd(implementation, t => new Lazy<object>(() => Activator.CreateInstance(t))).Value;
        }

        private static Type Implementation(Type serviceType)
        {
            Type implementation;
            if (Registered.TryGetValue(serviceType, out implementation))
            {
                return implementation;
            }
            Dictionary<Type, Type> map = ScmMap();
            if (map != null && map.TryGetValue(serviceType, out implementation) && implementation != null)
            {
                return implementation;
            }
            List<Type> candidates = typeof(Services).Assembly.GetTypes()
                .Where(t => t.Namespace == typeof(Services).Namespace && t.IsClass && !t.IsAbstract && serviceType.IsAssignableFrom(t)
                    && t.GetConstructor(Type.EmptyTypes) != null)
                .ToList();
            if (candidates.Count > 1)
            {
                throw new InvalidOperationException("Several stand-in classes implement " + serviceType.FullName + ": "
                    + string.Join(", ", candidates.Select(t => t.FullName)) + ".");
            }
            return candidates.FirstOrDefault();
        }

        // The project's map, registered on first use when nobody has yet.
        private static Dictionary<Type, Type> ScmMap()
        {
            Type factory = Kingdee.BOS.TypesContainer.GetOrRegister(ScmFactory);
            FieldInfo field = factory == null ? null : factory.GetField("_mapServer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null)
            {
                return null;
            }
            if (field.GetValue(null) == null)
            {
                MethodInfo register = factory.GetMethod("RegisterService", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (register != null)
                {
                    register.Invoke(null, null);
                }
            }
            return field.GetValue(null) as Dictionary<Type, Type>;
        }
    }
}
