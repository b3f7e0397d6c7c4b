/*
 * Seeds business-flow link rows across three tables, T_A, T_B and T_C, and follows them upward
 * from targets and downward from sources over two hops. It then maps the end ids through the links
 * that were returned and checks that no TM_ session tables remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Utils;
using Xunit;

namespace Enterprise.Tests
{
    public class TraceInstanceUtilTests
    {
        [Fact]
        public void LinksAreFollowedOverSeveralHopsAndIdsMappedThroughThem()
        {
            using (TestDatabase database = new TestDatabase("TraceInstanceUtil", false))
            {
                Context ctx = database.Context;
                // A1 -> B2 -> C3, A6 -> B4 -> C3 and C5; A7 -> B8 is another instance.
                DBUtils.Execute(ctx, "INSERT INTO T_BF_INSTANCEENTRY (FSTABLENAME, FSID, FTTABLENAME, FTID) VALUES "
                    + "('T_A', 1, 'T_B', 2), ('T_B', 2, 'T_C', 3), ('T_A', 6, 'T_B', 4), ('T_B', 4, 'T_C', 3), ('T_B', 4, 'T_C', 5), ('T_A', 7, 'T_B', 8)");

                // The duplicate 3 in the input still gives each link only once. A7 to B8 is left
                // out because it never reaches T_C.
                List<DynamicObject> up = TraceInstanceUtil.GetInstanceEntryByTgt(ctx, new long[] { 3, 5, 3 }, "T_C", "T_A").ToList();
                Assert.Equal(new[] { "T_A1-T_B2", "T_A6-T_B4", "T_B2-T_C3", "T_B4-T_C3", "T_B4-T_C5" }, Links(up));
                // Target 3 maps to 1 through B2 and to 6 through B4, and 5 maps to 6 through B4.
                // Id 9 has no links but still gets a key, with an empty list.
                Dictionary<long, List<long>> sIds = TraceInstanceUtil.GetSIdByTId(new long[] { 3, 5, 9 }, "T_A", "T_C", up);
                Assert.Equal(new long[] { 1, 6 }, sIds[3].OrderBy(i => i));
                Assert.Equal(new long[] { 6 }, sIds[5]);
                Assert.Empty(sIds[9]);

                // Both links that leave A1 and A7 are returned, including A7 to B8, which stops at
                // T_B. The A6 branch is not asked for, so it is absent.
                List<DynamicObject> down = TraceInstanceUtil.GetInstanceEntryBySrc(ctx, new long[] { 1, 7 }, "T_A", "T_C").ToList();
                Assert.Equal(new[] { "T_A1-T_B2", "T_A7-T_B8", "T_B2-T_C3" }, Links(down));
                // Id 7 maps to nothing, because B8 has no link into T_C.
                Dictionary<long, List<long>> tIds = TraceInstanceUtil.GetTIdBySId(new long[] { 1, 7 }, "T_A", "T_C", down);
                Assert.Equal(new long[] { 3 }, tIds[1]);
                Assert.Empty(tIds[7]);

                // An empty list of sources gives an empty result.
                Assert.Empty(TraceInstanceUtil.GetInstanceEntryBySrc(ctx, new long[0], "T_A", "T_C"));
                // The session tables of the flow service and of each hop are gone afterwards.
                Assert.Equal(0L, DBUtils.ExecuteScalar<long>(ctx, "SELECT COUNT(*) FROM sqlite_master WHERE name LIKE 'TM_%'", -1L));
            }
        }

        /// <summary>
        /// Writes each link as source table and id, a dash, then target table and id, and sorts
        /// these ordinally so the checks do not depend on the order of the rows.
        /// </summary>
        private static string[] Links(IEnumerable<DynamicObject> rows)
        {
            return rows.Select(r => string.Format("{0}{1}-{2}{3}", r["FSTABLENAME"], r["FSID"], r["FTTABLENAME"], r["FTID"])).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }
    }
}
