// Stand-in for another application module: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.MFG.EnumConst
{
    public static class Enums
    {
        public enum Enu_ROPMCtrlItem { Picked }

        public enum Enu_MOREQ_Status { PLANNED, CONFIRM, RELEASE, PROCESSING, FINISHED, CMPD }
    }
}
