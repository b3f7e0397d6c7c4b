// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Warn.PlugIn.Args;

namespace Kingdee.BOS.Core.Warn.PlugIn
{
    public abstract class AbstractWarnServicePlugIn
    {
        public Context Context { get; set; }

        public BusinessInfo WarnDataSourceBusinessInfo { get; set; }

        public virtual void ExcuteWarnParse(ExcuteWarnParseEventArgs e)
        {
        }
    }
}
