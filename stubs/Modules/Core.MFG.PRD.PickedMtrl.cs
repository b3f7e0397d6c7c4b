// Stand-in for the manufacturing module: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.MFG.PRD.PickedMtrl
{
    // The quantity of one material line (PPBomEntryId) under a subcontract order line (RoEntryId).
    public class PickedMtrlParam
    {
        public long RoEntryId { get; set; }

        public long PPBomEntryId { get; set; }

        public decimal Qty { get; set; }
    }
}
