// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.CommonFilter;

namespace Kingdee.BOS.Core.Report
{
    public class RptParams
    {
        public string FormId { get; set; }

        public int StartRow { get; set; }

        public int EndRow { get; set; }

        public FilterParameter FilterParameter { get; set; }
    }

    public class MoveRptParams : RptParams
    {
    }

    public class TreeRptParams : RptParams
    {
    }
}
