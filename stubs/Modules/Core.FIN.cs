// Stand-in for another application module: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.FIN
{
    public class BizBillVoucherInfor
    {
        public long BillPKID { get; set; }

        public bool CanUnAudit { get; set; }
    }
}
