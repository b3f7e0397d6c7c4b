/*
 * Plain data types: a query parameter of organization, price check source type and filter text,
 * and a result naming bill number, row, material number and name, data entity and two indexes.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.Core.SCM.PUR
{
    public class PurCheckPriceSourceParam
    {
        public long OrgId { get; set; }

        public string PriceCheckSourceType { get; set; }

        public string Filter { get; set; }
    }

    public class PurCheckPriceSourceResult
    {
        public string PriceCtrlType { get; set; }

        public string BillNo { get; set; }

        public int Row { get; set; }

        public string MaterialNumber { get; set; }

        public string MaterialName { get; set; }

        public DynamicObject DataEntity { get; set; }

        public int DataEntityIndex { get; set; }

        public int RowIndex { get; set; }
    }
}
