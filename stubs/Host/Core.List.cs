// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Core.List
{
    public class ListSelectedRow
    {
        public string FormID { get; set; }

        public string PrimaryKeyValue { get; set; }

        public string EntryPrimaryKeyValue { get; set; }
    }
}
