// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        public List<SelectorItemInfo> SelectItems { get; set; } = new List<SelectorItemInfo>();

        public string FilterClauseWihtKey { get; set; }

        public string OrderByClauseWihtKey { get; set; }

        public List<string> ExtJoinTables { get; set; } = new List<string>();

        public bool IsShowApproved { get; set; }

        public bool IsShowUsed { get; set; }

        public int StartRow { get; set; }

        public int Limit { get; set; }

        public int TopRowCount { get; set; }
    }
}
