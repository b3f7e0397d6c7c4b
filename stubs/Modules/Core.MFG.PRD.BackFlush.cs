// Stand-in for the manufacturing module: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.MFG.PRD.BackFlush
{
    // The bills (of form FormId) whose materials are back-flushed, or returned.
    public class BackFlushParam
    {
        public string FormId { get; set; }

        public List<long> BillIds { get; set; } = new List<long>();
    }
}
