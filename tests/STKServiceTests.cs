/*
 * Seeds two materials and eight BOMs, loads the materials through IViewService, and checks which
 * BOM id GetBomDefaultValueByMaterial picks for each material and use organization. It returns 0
 * when no BOM qualifies.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Service;
using StandIn;
using Xunit;

namespace Enterprise.Tests
{
    public class STKServiceTests
    {
        [Fact]
        public void TheUsableDefaultBomWithTheLowestUseCodeWins()
        {
            using (TestDatabase database = new TestDatabase("STKService"))
            {
                Context ctx = database.Context;
                DBUtils.Execute(ctx, "INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER) VALUES (11, 'M11'), (12, 'M12')");
                DBUtils.Execute(ctx, "INSERT INTO T_BD_MATERIALBASE (FENTRYID, FMATERIALID, FERPCLSID) VALUES (1, 11, '2'), (2, 12, '2')");
                // 31 shared use, 32 the material's own use (wins over 99); 33 another use, 34 not approved,
                // 35 forbidden, 36 not default, 37 another org, 38 another material.
                DBUtils.Execute(ctx, "INSERT INTO T_ENG_BOM (FID, FNUMBER, FMATERIALID, FUSEORGID, FDOCUMENTSTATUS, FFORBIDSTATUS, FBOMCATEGORY, FBOMUSE, FISDEFAULT) VALUES "
                    + "(31, 'B31', 11, 1, 'C', 'A', '1', '99', '1'), (32, 'B32', 11, 1, 'C', 'A', '1', '2', '1'), (33, 'B33', 11, 1, 'C', 'A', '1', '1', '1'), "
                    + "(34, 'B34', 11, 1, 'B', 'A', '1', '2', '1'), (35, 'B35', 11, 1, 'C', 'B', '1', '2', '1'), (36, 'B36', 11, 1, 'C', 'A', '1', '2', '0'), "
                    + "(37, 'B37', 11, 2, 'C', 'A', '1', '99', '1'), (38, 'B38', 12, 2, 'C', 'A', '2', '99', '1')");
                // Both materials are loaded from the seeded rows through the BD_MATERIAL form's
                // object type, because the service takes a DynamicObject rather than an id.
                BusinessInfo material = FormFiles.Load("BD_MATERIAL").BusinessInfo;
                IViewService view = ServiceHelper.GetService<IViewService>();
                DynamicObject m11 = view.LoadSingle(ctx, 11L, material.GetDynamicObjectType());
                DynamicObject m12 = view.LoadSingle(ctx, 12L, material.GetDynamicObjectType());

                // For material 11 in org 1, only 31 (use '99') and 32 (use '2') are approved, not
                // forbidden, default, category '1' and of an accepted use. 32 wins because '2' is
                // lower than '99'.
                Assert.Equal(32L, STKService.GetBomDefaultValueByMaterial(ctx, m11, 1));
                // In org 2, material 11 has only BOM 37, so it wins even with use '99'.
                Assert.Equal(37L, STKService.GetBomDefaultValueByMaterial(ctx, m11, 2));
                // Material 12's only BOM, 38, has category '2', not '1', so no BOM qualifies and
                // the answer is 0.
                Assert.Equal(0L, STKService.GetBomDefaultValueByMaterial(ctx, m12, 2));
                // A null material also gives 0 instead of an exception.
                Assert.Equal(0L, STKService.GetBomDefaultValueByMaterial(ctx, null, 1));
            }
        }
    }
}
