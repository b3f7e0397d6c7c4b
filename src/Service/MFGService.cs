/*
 * Static pass-through facade over the IMFGServiceForSCM implementation, covering backflush picking
 * and return, deleting that data, subcontract memory, supply and state updates, and
 * picked-quantity lookups. Each method resolves the service on every call and forwards its
 * arguments unchanged, returning the service result or nothing. No state is kept between calls.
 * Only BackFlushMtrl and SUBBFReturnMtrl resolve the service through ServiceFactory.GetService
 * with the context; every other method uses GetLocalService without it.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.BD.Contracts.MFG;
using Kingdee.K3.Core.MFG.EnumConst;
using Kingdee.K3.Core.MFG.PRD.BackFlush;
using Kingdee.K3.Core.MFG.PRD.PickedMtrl;

namespace Kingdee.K3.SCM.App.Service
{
    public static class MFGService
    {
        /// <summary>
        /// 倒冲领料
        /// </summary>
        public static IOperationResult BackFlushMtrl(Context ctx, BackFlushParam param)
        {
            // Resolved with GetService(ctx), unlike the deletion and update helpers below that use
            // GetLocalService, so keep the two resolution paths as they are when changing one
            // method.
            var service = ServiceFactory.GetService<IMFGServiceForSCM>(ctx);
            return service.BackFlushMtrl(ctx, param);
        }

        /// <summary>
        /// 删除倒冲数据
        /// </summary>
        public static IOperationResult DeleteFlushData(Context ctx, List<object> pkIds, string formId)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            return service.DeleteFlushData(ctx, pkIds, formId);
        }

        /// <summary>
        /// 委外倒冲退料
        /// </summary>
        public static IOperationResult SUBBFReturnMtrl(Context ctx, BackFlushParam param)
        {
            // Uses the same context-aware resolution as BackFlushMtrl, so its paired deletion
            // method, DeleteBFReturnMtrlData, goes through a different lookup.
            var service = ServiceFactory.GetService<IMFGServiceForSCM>(ctx);
            return service.SUBBFReturnMtrl(ctx, param);
        }

        /// <summary>
        /// 删除倒冲退料数据
        /// </summary>
        public static IOperationResult DeleteBFReturnMtrlData(Context ctx, List<object> pkIds, string formId)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            return service.DeleteBFReturnMtrlData(ctx, pkIds, formId);
        }

        /// <summary>
        /// Returns nothing, so callers get no result object for this update, unlike the backflush
        /// and delete methods.
        /// </summary>
        public static void SUBUpdateConsumeMem(Context ctx, List<long> ppBomeEntryIds)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            service.SUBUpdateConsumeMem(ctx, ppBomeEntryIds);
        }

        public static void SUBUpdateWipMem(Context ctx, List<long> ppBomeEntryIds)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            // The third argument is fixed to true here, so callers of this wrapper cannot choose
            // it.
            service.SUBUpdateWipMem(ctx, ppBomeEntryIds, true);
        }

        public static IOperationResult SUBStateTransfer(Context ctx, List<long> subEntryIdList, string subReqOrderOperationNumber, OperateOption option)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            return service.SUBStateTransfer(ctx, subEntryIdList, subReqOrderOperationNumber, option);
        }

        public static DynamicObjectCollection GetSubEntityIdsByPPBomEntityId(Context ctx, List<long> lstPPBomEntityId)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            return service.GetSubEntityIdsByPPBomEntityId(ctx, lstPPBomEntityId);
        }

        /// <summary>
        /// When CtrlItem is omitted, the lookup uses Enu_ROPMCtrlItem.Picked.
        /// </summary>
        public static List<PickedMtrlParam> GetBasePickedPcs(Context ctx, List<long> lstRoEntryId, Enums.Enu_ROPMCtrlItem CtrlItem = Enums.Enu_ROPMCtrlItem.Picked)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            return service.GetBasePickedPcs(ctx, lstRoEntryId, CtrlItem);
        }

        public static void SUBUpdateSupply(Context ctx, List<long> lstRoeId)
        {
            var service = ServiceFactory.GetLocalService<IMFGServiceForSCM>();
            service.SUBUpdateSupply(ctx, lstRoeId);
        }
    }
}
