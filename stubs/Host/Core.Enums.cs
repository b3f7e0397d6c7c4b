// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        // Values are the status letters stored in the bills; the files cast them to char for SQL.
        public enum Enu_BillStatus
        {
            TempSave = 'Z',
            Added = 'A',
            Auditting = 'B',
            Approved = 'C',
            ReApproved = 'D'
        }

        public enum Enu_CancelStatus
        {
            CanNotCanceled = 'A',
            Canceled = 'B'
        }
    }
}
