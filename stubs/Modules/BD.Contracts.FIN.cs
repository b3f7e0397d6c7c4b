// Stand-in for another application module: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.K3.Core.FIN;

namespace Kingdee.K3.BD.Contracts.FIN
{
    public interface IFINServiceForCommon
    {
        List<BizBillVoucherInfor> GetBizBillVoucherInfor(Context ctx, string formId, List<long> billIds);

        void DeleteBizBillBizVoucher(Context ctx, string formId, List<long> billIds);
    }
}
