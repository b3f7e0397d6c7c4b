// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Core.BusinessFlow.ServiceArgs
{
    public class ReadInstDatasWithHisArgs
    {
        public ReadInstDatasWithHisArgs(string tableName, long[] ids)
        {
            this.TableName = tableName;
            this.Ids = ids;
        }

        public string TableName { get; set; }

        public long[] Ids { get; set; }

        public bool IsGetAmount { get; set; }

        public bool IsGetInst { get; set; }
    }

    public class ReadInstDatasWithHisResult
    {
        public string TmpTableEntry { get; set; }

        public string TmpTableMasterIds { get; set; }
    }
}
