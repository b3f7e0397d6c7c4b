// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;

namespace Kingdee.BOS.App.Core.DataBase
{
    public class DbOptimizationUtil
    {
        public DbOptimizationUtil(Context ctx, HashSet<string> tableNames)
        {
            this.Context = ctx;
            this.TableNames = tableNames;
        }

        public Context Context { get; set; }

        public HashSet<string> TableNames { get; set; }

        public List<string> GetTableReindexSql()
        {
            throw new NotImplementedException();
        }
    }
}
