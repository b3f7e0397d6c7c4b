/*
 * Resolves service interfaces. GetService first registers the SCM contracts' service map if it is
 * still null, then resolves T through a new ServicesContainer keyed by T's assembly-qualified
 * name. The unit-convert service instead comes from the BD contracts factory as a local service.
 */
using Kingdee.BOS;
using Kingdee.K3.BD.Contracts;

namespace Kingdee.K3.SCM.App
{
    /// <summary>
    /// 获取Service的帮助类
    /// </summary>
    public class ServiceHelper
    {
        /// <summary>
        /// 获取接口实现类
        /// </summary>
        /// <typeparam name="T">接口过渡类型</typeparam>
        /// <returns></returns>
        public static T GetService<T>()
        {
            if (Kingdee.K3.SCM.Contracts.ServiceFactory._mapServer == null)
            {
                Kingdee.K3.SCM.Contracts.ServiceFactory.RegisterService();
            }
            return new ServicesContainer().GetService<T>(typeof(T).AssemblyQualifiedName, string.Empty);
        }

        /// <summary>
        /// 计量单位换算服务
        /// </summary>
        /// <returns></returns>
        public static IUnitConvertService GetUnitConvertService()
        {
            return Kingdee.K3.BD.Contracts.ServiceFactory.GetLocalService<IUnitConvertService>();
        }
    }
}
