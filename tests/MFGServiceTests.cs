/*
 * Seeds a subcontract requirement, its two production BOMs and their entries, then calls the
 * MFGService wrappers. The checks cover the entry-id mapping, the picked quantities per
 * requirement entry, and a back-flush that succeeds once and fails when repeated.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.PRD.BackFlush;
using Kingdee.K3.Core.MFG.PRD.PickedMtrl;
using Kingdee.K3.SCM.App.Service;
using Xunit;

namespace Enterprise.Tests
{
    public class MFGServiceTests
    {
        [Fact]
        public void TheWrappersReturnTheManufacturingServicesAnswers()
        {
            using (TestDatabase database = new TestDatabase("MFGService", false))
            {
                Context ctx = database.Context;
                DBUtils.Execute(ctx, "INSERT INTO T_SUB_REQORDERENTRY (FENTRYID, FID, FQTY, FSTOCKINQTY) VALUES (101, 1, 10, 4), (102, 1, 5, 0)");
                DBUtils.Execute(ctx, "INSERT INTO T_SUB_PPBOM (FID, FBILLNO, FSUBREQENTRYID) VALUES (7, 'PP7', 101), (8, 'PP8', 102)");
                DBUtils.Execute(ctx, "INSERT INTO T_SUB_PPBOMENTRY (FENTRYID, FID, FMUSTQTY, FPICKEDQTY) VALUES (71, 7, 20, 6), (72, 7, 30, 9), (81, 8, 5, 2)");

                // Entry 81 belongs to PP8, whose FSUBREQENTRYID is 102, and 71 belongs to PP7 with
                // 101. The answer lists 71 first even though 81 was asked for first.
                DynamicObjectCollection subEntries = MFGService.GetSubEntityIdsByPPBomEntityId(ctx, new List<long> { 81, 71 });
                Assert.Equal(new[] { "71:101", "81:102" }, subEntries.Select(r => r["FPPBOMENTRYID"] + ":" + r["FSUBREQENTRYID"]).ToArray());

                // Requirement entry 101 owns PP7, so both of PP7's entries come back, each with
                // its FPICKEDQTY (6 and 9) as Qty and not its FMUSTQTY (20 and 30). PP8 belongs to
                // 102 and is left out.
                List<PickedMtrlParam> picked = MFGService.GetBasePickedPcs(ctx, new List<long> { 101 });
                Assert.Equal(new[] { "101/71=6", "101/72=9" }, picked.Select(p => p.RoEntryId + "/" + p.PPBomEntryId + "=" + p.Qty.ToString("0", CultureInfo.InvariantCulture)).ToArray());

                BackFlushParam param = new BackFlushParam { FormId = "SUB_PickMtrl", BillIds = new List<long> { 5 } };
                Assert.Empty(MFGService.BackFlushMtrl(ctx, param).ValidationErrors);
                // Back-flushing the same bill a second time reports exactly one error, coded
                // MFG003.
                IOperationResult again = MFGService.BackFlushMtrl(ctx, param);
                Assert.Equal("MFG003", Assert.Single(again.ValidationErrors).Code);
            }
        }
    }
}
