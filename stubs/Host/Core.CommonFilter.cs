// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.CommonFilter
{
    public class FilterParameter
    {
        public FilterParameter(string filterString, string sortString)
        {
            this.FilterString = filterString;
            this.SortString = sortString;
        }

        public string FilterString { get; set; }

        public string SortString { get; set; }

        public DynamicObject CustomFilter { get; set; }
    }
}
