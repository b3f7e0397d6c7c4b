// Stand-in for another application module: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.EnumConst;
using Kingdee.K3.Core.MFG.PRD.BackFlush;
using Kingdee.K3.Core.MFG.PRD.PickedMtrl;

namespace Kingdee.K3.BD.Contracts.MFG
{
    public interface IMFGServiceForSCM
    {
        IOperationResult BackFlushMtrl(Context ctx, BackFlushParam param);

        IOperationResult DeleteFlushData(Context ctx, List<object> pkIds, string formId);

        IOperationResult SUBBFReturnMtrl(Context ctx, BackFlushParam param);

        IOperationResult DeleteBFReturnMtrlData(Context ctx, List<object> pkIds, string formId);

        void SUBUpdateConsumeMem(Context ctx, List<long> ppBomEntryIds);

        void SUBUpdateWipMem(Context ctx, List<long> ppBomEntryIds, bool flag);

        IOperationResult SUBStateTransfer(Context ctx, List<long> subEntryIdList, string subReqOrderOperationNumber, OperateOption option);

        DynamicObjectCollection GetSubEntityIdsByPPBomEntityId(Context ctx, List<long> lstPPBomEntityId);

        List<PickedMtrlParam> GetBasePickedPcs(Context ctx, List<long> lstRoEntryId, Enums.Enu_ROPMCtrlItem ctrlItem);

        void SUBUpdateSupply(Context ctx, List<long> lstRoeId);
    }
}
