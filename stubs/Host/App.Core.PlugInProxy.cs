// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.Core.PlugInProxy
{
    public class DynamicFormModelProxy
    {
        public Kingdee.BOS.Core.Metadata.BusinessInfo BusinessInfo { get; set; }

        public DynamicObject DataObject { get; set; }
    }
}
