/*
 * Runs configured push business services against the target bills that a conversion has produced.
 * DoCustomBusinessService walks the given service list and resolves each item to an instance
 * through GetExecuteService. It then finds the entity rows in the conversion result that the
 * service loops over and builds one argument object for the service. It calls DoAction whenever
 * both the service's own expression check and the overridable CanDoCustomBusinessService allow it.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.ElementMetadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.EntityHelper;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Kingdee.K3.SCM.App.ConvertPlugIn
{
    /// <summary>
    /// 所有单据转换插件的基类
    /// </summary>
    public abstract class AbstractSCMConvertPlugIn : AbstractConvertPlugIn
    {
        /// <summary>
        /// 是否执行自定义服务
        /// </summary>
        /// <param name="e">下推业务服务参数</param>
        /// <returns>是否执行</returns>
        protected virtual bool CanDoCustomBusinessService(PushBusinessServiceArgs e)
        {
            // Default lets every service act; subclasses override this to veto the action for a
            // given argument set after the service's expression has passed.
            return true;
        }

        /// <summary>
        /// 执行自定义服务
        /// </summary>
        /// <param name="e">下推参数</param>
        /// <param name="services">下推服务</param>
        protected void DoCustomBusinessService(AfterConvertEventArgs e, List<FormBusinessService> services)
        {
            // Services run in list order; one that cannot be resolved or has no matching rows is
            // skipped, and the later services still run.
            foreach (FormBusinessService item in services)
            {
                // The empty type list means the ActionId lookup inside GetExecuteService finds
                // nothing, so only a PushClassName already set on the item can resolve a service.
                IPushFormBusinessService executeService = GetExecuteService(new List<FormBusinessServiceType>(), item);
                if (executeService == null)
                {
                    continue;
                }
                Entity loopEntity = executeService.GetLoopEntity(e.TargetBusinessInfo, item);
                // A service whose loop entity has no rows in the target result is skipped, because
                // there is nothing for it to act on.
                ExtendedDataEntity[] loopRows = e.Result.FindByEntityKey(loopEntity.Key);
                if (loopRows == null || loopRows.Length == 0)
                {
                    continue;
                }
                FunctionManage functionLib;
                // The function library is stored on the service item under "FunctionManage", so it
                // is built once and reused whenever the same item is run again.
                if (!item.TryGetCacheData("FunctionManage", out functionLib))
                {
                    FunctionService functionService = new FunctionService();
                    functionLib = functionService.GetFunctionLib(Context);
                    item.SetCacheData("FunctionManage", functionLib);
                }
                PushBusinessServiceArgs serviceArgs = new PushBusinessServiceArgs(Context, e.TargetBusinessInfo, e.Result, loopEntity, item, functionLib);
                for (int i = 0; i < loopRows.Length; i++)
                {
                    // Both checks are evaluated before every DoAction call, and the expression
                    // check comes first.
                    if (executeService.ValidateExpression(serviceArgs) && CanDoCustomBusinessService(serviceArgs))
                    {
                        executeService.DoAction(serviceArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no class name can be found or the type cannot be loaded; callers skip
        /// such a service.
        /// </summary>
        private IPushFormBusinessService GetExecuteService(List<FormBusinessServiceType> allServiceType, FormBusinessService service)
        {
            if (string.IsNullOrEmpty(service.PushClassName))
            {
                // Fills a missing class name from the service type whose Id equals ActionId and
                // writes it back onto the item, so later calls skip the lookup.
                FormBusinessServiceType formBusinessServiceType = allServiceType.Find((FormBusinessServiceType p) => p.Id.Equals(service.ActionId));
                if (formBusinessServiceType != null)
                {
                    service.PushClassName = formBusinessServiceType.PushClassName;
                }
            }
            if (!string.IsNullOrWhiteSpace(service.PushClassName))
            {
                Type serviceType = Kingdee.BOS.TypesContainer.GetOrRegister(service.PushClassName);
                if (serviceType == null)
                {
                    return null;
                }
                // The instance is created with its parameterless constructor and must derive from
                // AbstractPushBusinessService for the cast to succeed.
                AbstractPushBusinessService pushService = (AbstractPushBusinessService)Activator.CreateInstance(serviceType);
                // SetContext is non-public, so it is reached by reflection to hand the service
                // this plug-in's Context and OperationResult; if the method is not found, the
                // instance is returned without them.
                MethodInfo method = typeof(AbstractPushBusinessService).GetMethod("SetContext", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(pushService, new object[] { Context, base.OperationResult });
                }
                return pushService;
            }
            return null;
        }
    }
}
