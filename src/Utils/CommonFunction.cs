/*
 * Static database helpers that build dialect SQL for statistics and reindexing, run DDL, hand out
 * platform services, and load an ID list into a session temp table. The two obsolete builders
 * return raw SQL strings: GetReindexStat emits DBCC DBREINDEX on SQL Server and otherwise falls
 * back to GetAnalizeTableStat's Oracle statistics block. GetReIndexSqls instead delegates to
 * DbOptimizationUtil. CreateScopeTempTableForIndex fills an in-memory DataTable, creates the
 * session table, bulk inserts the rows, indexes the table and returns the table's actual name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.App.Core.DataBase;
using Kingdee.BOS.App;

namespace Kingdee.K3.SCM.App.Utils
{
    public class CommonFunction
    {
        /// <summary>
        /// 分析单表对象的统计数据(已失效，仅供Oracle使用，SQLServer使用GetTableReindexSql)
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        [Obsolete("方法已失效，请使用List<string> GetReIndexSqls(Context ctx, HashSet<string> tableNames)")]
        public static string GetAnalizeTableStat(string tableName)
        {
            return string.Format("/*dialect*/ begin dbms_stats.gather_table_stats(user,'{0}',method_opt=>'for all columns size 254',degree=>4); end; ", tableName);
        }


        /// <summary>
        /// 重建索引(已失效，仅供Oracle使用，SQLServer使用GetTableReindexSql)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableName">表名一定要大写</param>
        /// <returns></returns>
        [Obsolete("Oracle对应方法已失效，请使用List<string> GetReIndexSqls(Context ctx, HashSet<string> tableNames)")]
        public static string GetReindexStat(Context ctx, string tableName)
        {
            // Any database type other than SQL Server receives the Oracle dbms_stats block.
            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                return string.Format("/*dialect*/ DBCC DBREINDEX ({0}) ", tableName);
            }
            else
            {
                return GetAnalizeTableStat(tableName);
            }
        }

        /// <summary>
        /// 重建索引
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="tableNames">需要优化的表集合</param>
        /// <returns></returns>
        public static List<string> GetReIndexSqls(Context ctx, HashSet<string> tableNames)
        {
            //通过DbOptimizationUtil中的GetTableReindexSql方法获得sql语句
            var dbOptimize = new DbOptimizationUtil(ctx, tableNames);
            return dbOptimize.GetTableReindexSql();

        }


        /// <summary>
        /// 执行DDL语句(创建约束、索引、更新表结构等)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="sql"></param>
        public static void ExecuteSimpleDDLSql(Context ctx, string sql)
        {
            // Null, empty or whitespace SQL is ignored, so callers may pass an optional statement
            // straight through.
            if (string.IsNullOrWhiteSpace(sql))
            {
                return;
            }
            // SQL Server runs the statement through DBUtils.Execute; every other database goes
            // through ExecuteWithNewCn with the flag true.
            if (ctx.DatabaseType == DatabaseType.MS_SQL_Server)
            {
                DBUtils.Execute(ctx, sql);
            }
            else
            {
                DBUtils.ExecuteWithNewCn(ctx, sql, true);

            }
        }

        /// <summary>
        /// Each of these accessors asks ServiceHelper again on every call and keeps no cached
        /// instance.
        /// </summary>
        public static Kingdee.BOS.Contracts.IQueryService QueryService()
        {
            return ServiceHelper.GetService<IQueryService>();
        }

        public static Kingdee.BOS.Contracts.IBusinessDataService BusinessDataService()
        {
            return ServiceHelper.GetService<IBusinessDataService>();
        }

        public static Kingdee.BOS.Contracts.IDBService DBService()
        {
            return ServiceHelper.GetService<IDBService>();
        }

        /// <summary>
        /// 创建一个用于全文索引的临时表
        /// </summary>
        /// <param name="fIds">传入的单ID集合，传入本方法前需要做主键的数据类型检查</param>
        /// <param name="strTempTableName">创建的临时表名称</param>
        /// <returns></returns>
        public static string CreateScopeTempTableForIndex(Context ctx, Array fIds, string strTempTableName = null)
        {
            // The key type is inferred from the first element only. For example, {"A","B"} gives
            // TM_MFG_FSTRID with a varchar(100) column, and {1001,1002} gives TM_MFG_FID with an
            // int column. An empty array is treated as numeric, which is why callers must check
            // key types first.
            bool isStrKey = fIds.Length > 0 && fIds.GetValue(0) is string;

            if (string.IsNullOrWhiteSpace(strTempTableName))
            {
                strTempTableName = isStrKey ? "TM_MFG_FSTRID" : "TM_MFG_FID";
            }
            //创建临时表
            DataTable tbl = new DataTable();
            // The DataTable column is given no type, so it defaults to string; the typed FID
            // column exists only in the SQL table created below.
            tbl.Columns.Add("FID");
            tbl.BeginLoadData();
            foreach (var fid in fIds)
            {
                tbl.LoadDataRow(new object[] { fid }, true);
            }
            tbl.EndLoadData();

            string strColumns = string.Format("(FID {0})", isStrKey ? "varchar(100)" : "int");
            // The name returned here, not strTempTableName, is set on the DataTable so BulkInserts
            // targets it, and it is the name handed back to the caller.
            string strTableName = DBUtils.CreateSessionTemplateTable(ctx, strTempTableName, strColumns);
            tbl.TableName = strTableName;
            //插入数据
            DBUtils.BulkInserts(ctx, tbl);
            //创建索引
            DBUtils.CreateSessionTemplateTableIndex(ctx, string.Format("CREATE INDEX IDX_{0}_ID ON {1} (FID);", strTempTableName, strTableName));

            return strTableName;
        }
    }
}
