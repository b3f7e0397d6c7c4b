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

        // One native statement per table for the context's database type: SQL Server rebuilds the
        // indexes, Oracle gathers the statistics (the stand-in database runs both as SQLite's twins).
        public List<string> GetTableReindexSql()
        {
            List<string> sqls = new List<string>();
            if (this.TableNames == null)
            {
                return sqls;
            }
            foreach (string table in this.TableNames)
            {
                if (string.IsNullOrWhiteSpace(table))
                {
                    continue;
                }
                string name = table.Trim().ToUpperInvariant();
                sqls.Add(this.Context != null && this.Context.DatabaseType == DatabaseType.Oracle
                    ? string.Format("/*dialect*/ begin dbms_stats.gather_table_stats(user,'{0}',cascade=>true); end;", name)
                    : string.Format("/*dialect*/ DBCC DBREINDEX ('{0}')", name));
            }
            return sqls;
        }
    }
}
