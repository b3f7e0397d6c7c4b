/*
 * Checks CommonFunction's database helpers against a test database. An Oracle-typed context that
 * shares the same DBId shows where the generated SQL splits by database type. The test covers
 * index DDL, reindex and statistics statements, session-scoped temp tables of ids and the service
 * accessors. The temp tables are created inside a SessionScope and must vanish once it is
 * disposed.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Utils;
using Xunit;

// GetReindexStat and GetAnalizeTableStat are marked obsolete but still called.
#pragma warning disable CS0618

namespace Enterprise.Tests
{
    public class CommonFunctionTests
    {
        private const string Table = "T_MO_BILLTYPEPARAS";

        [Fact]
        public void StatementsRunByDatabaseTypeAndTempTablesHoldTheIds()
        {
            using (TestDatabase database = new TestDatabase("CommonFunction"))
            {
                Context ctx = database.Context;
                // Shares the database of ctx but reports itself as Oracle, so statements run
                // through it reach the same tables while type-dependent SQL takes the Oracle form.
                Context oracle = new Context { DBId = ctx.DBId, DatabaseType = DatabaseType.Oracle };
                DBUtils.Execute(ctx, "INSERT INTO T_MO_BILLTYPEPARAS (FBILLTYPEID, FCTRLQTY) VALUES ('bt1', 1), ('bt2', 0)");

                CommonFunction.ExecuteSimpleDDLSql(ctx, "CREATE INDEX IDX_MOPARA_CTRL ON T_MO_BILLTYPEPARAS (FCTRLQTY)");
                CommonFunction.ExecuteSimpleDDLSql(oracle, "CREATE INDEX IDX_MOPARA_ID ON T_MO_BILLTYPEPARAS (FBILLTYPEID)");
                // A blank statement runs nothing, so the count stays at the two indexes created
                // above.
                CommonFunction.ExecuteSimpleDDLSql(ctx, " ");
                Assert.Equal(2L, Scalar(ctx, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND tbl_name = '" + Table + "'"));

                // The lower-case name comes back upper-cased and the blank entry produces no
                // statement.
                List<string> sqlServer = CommonFunction.GetReIndexSqls(ctx, new HashSet<string> { "t_mo_billtypeparas", " " });
                Assert.Equal(new[] { "/*dialect*/ DBCC DBREINDEX ('T_MO_BILLTYPEPARAS')" }, sqlServer);
                List<string> stats = CommonFunction.GetReIndexSqls(oracle, new HashSet<string> { Table });
                Assert.Equal(new[] { "/*dialect*/ begin dbms_stats.gather_table_stats(user,'T_MO_BILLTYPEPARAS',cascade=>true); end;" }, stats);
                // Unlike GetReIndexSqls, GetReindexStat leaves the table name unquoted and ends
                // with a space.
                Assert.Equal("/*dialect*/ DBCC DBREINDEX (T_MO_BILLTYPEPARAS) ", CommonFunction.GetReindexStat(ctx, Table));
                Assert.Equal(CommonFunction.GetAnalizeTableStat(Table), CommonFunction.GetReindexStat(oracle, Table));
                Assert.StartsWith("/*dialect*/ begin dbms_stats.gather_table_stats(user,'T_MO_BILLTYPEPARAS',", CommonFunction.GetAnalizeTableStat(Table));

                string numbers, strings;
                using (new SessionScope())
                {
                    // Ids inserted as 3, 1, 2 read back sorted by the ORDER BY. The table name
                    // starts with the given prefix and carries one index.
                    numbers = CommonFunction.CreateScopeTempTableForIndex(ctx, new long[] { 3, 1, 2 }, "TM_TEST_IDS");
                    Assert.StartsWith("TM_TEST_IDS", numbers);
                    Assert.Equal(new object[] { 1L, 2L, 3L }, CommonFunction.DBService().ExecuteDynamicObject(ctx, "SELECT FID FROM " + numbers + " ORDER BY FID").Select(r => r["FID"]));
                    Assert.Equal(1L, Scalar(ctx, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND tbl_name = '" + numbers + "'"));
                    // Without a prefix the string table is named TM_MFG_FSTRID…. Joining on it
                    // finds bt2 but not bt9, which has no parameter row.
                    strings = CommonFunction.CreateScopeTempTableForIndex(ctx, new[] { "bt2", "bt9" });
                    Assert.StartsWith("TM_MFG_FSTRID", strings);
                    DynamicObjectCollection joined = CommonFunction.DBService().ExecuteDynamicObject(ctx,
                        "SELECT P.FBILLTYPEID FROM T_MO_BILLTYPEPARAS P INNER JOIN " + strings + " T ON T.FID = P.FBILLTYPEID");
                    Assert.Equal("bt2", Assert.Single(joined)["FBILLTYPEID"]);
                }
                // Once the SessionScope is disposed both temp tables are gone from sqlite_master.
                Assert.Equal(0L, Scalar(ctx, "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('" + numbers + "', '" + strings + "')"));

                QueryBuilderParemeter query = new QueryBuilderParemeter
                {
                    FormId = "MoBillTypeParaSetting",
                    SelectItems = SelectorItemInfo.CreateItems("FBILLTYPEID,FCtrlQty"),
                    FilterClauseWihtKey = "FCtrlQty = 1"
                };
                // Of the two rows inserted above, only bt1 has FCTRLQTY = 1.
                Assert.Equal("bt1", Assert.Single(CommonFunction.QueryService().GetDynamicObjectCollection(ctx, query))["FBILLTYPEID"]);
                DynamicObject para = CommonFunction.BusinessDataService().LoadBillTypePara(ctx, "MoBillTypeParaSetting", "bt2", true);
                Assert.False((bool)para["CtrlQty"]);
                // A bill type with no parameter row gives null rather than an empty object.
                Assert.Null(CommonFunction.BusinessDataService().LoadBillTypePara(ctx, "MoBillTypeParaSetting", "bt9", true));
            }
        }

        /// <summary>
        /// Returns -1 when the query yields no value, which none of the counts above can produce.
        /// </summary>
        private static long Scalar(Context ctx, string sql)
        {
            return DBUtils.ExecuteScalar<long>(ctx, sql, -1L);
        }
    }
}
