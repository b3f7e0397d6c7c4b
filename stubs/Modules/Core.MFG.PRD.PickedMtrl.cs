// Stand-in for another application module: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.MFG.PRD.PickedMtrl
{
    public class PickedMtrlParam
    {
    }
}
