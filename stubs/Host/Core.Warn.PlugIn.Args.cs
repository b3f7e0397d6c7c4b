// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Data;

namespace Kingdee.BOS.Core.Warn.PlugIn.Args
{
    public class ExcuteWarnParseEventArgs
    {
        public WarnCondition WarnCondition { get; set; } = new WarnCondition();

        public WarnMessage WarnMessage { get; set; } = new WarnMessage();
    }

    public class WarnCondition
    {
        public string FilterString { get; set; }
    }

    public class WarnMessage
    {
        public DataTable WarnObjectSysReportData { get; set; }
    }
}
