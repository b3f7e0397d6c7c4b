/*
 * Seeds two NegativeStock parameters and checks that the SCM ServiceHelper hands out the
 * registered ICommonService, the host's IDBService and a unit-convert service. Each one is checked
 * to be the same instance the other lookups return or to work against the test database.
 */
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App;
using Kingdee.K3.SCM.Contracts;
using Xunit;

namespace Enterprise.Tests
{
    public class ServiceHelperTests
    {
        [Fact]
        public void TheRegisteredScmServicesAndTheHostServicesAreFound()
        {
            using (TestDatabase database = new TestDatabase("ServiceHelper", false))
            {
                Context ctx = database.Context;
                DBUtils.Execute(ctx, "INSERT INTO T_SCM_SYSPARAM (FORGID, FFORMID, FKEY, FVALUE) VALUES (1, 'STK_StockParameter', 'NegativeStock', 'ok'), (2, 'STK_StockParameter', 'NegativeStock', 'no')");

                ICommonService common = ServiceHelper.GetService<ICommonService>();
                // Org 1 has its own row, so its value "ok" is returned. Org 3 has no row, so the
                // passed default "unset" comes back.
                Assert.Equal("ok", common.GetSystemProfile(ctx, 1, "STK_StockParameter", "NegativeStock", "unset"));
                Assert.Equal("unset", common.GetSystemProfile(ctx, 3, "STK_StockParameter", "NegativeStock", "unset"));
                // The contract factory returns the very instance that ServiceHelper resolved, not
                // a new one.
                Assert.Same(common, Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(ctx));

                IDBService db = ServiceHelper.GetService<IDBService>();
                // The SCM helper passes IDBService through to the BOS host's ServiceHelper, so
                // both give the same object.
                Assert.Same(db, Kingdee.BOS.App.ServiceHelper.GetService<IDBService>());
                // The @OrgId parameter of 2 selects only org 2's row, whose value is "no".
                DynamicObjectCollection rows = db.ExecuteDynamicObject(ctx, "SELECT FVALUE FROM T_SCM_SYSPARAM WHERE FORGID = @OrgId", null, null, CommandType.Text,
                    new SqlParam("@OrgId", KDDbType.Int64, 2L));
                Assert.Equal("no", Assert.Single(rows)["FVALUE"]);

                Assert.NotNull(ServiceHelper.GetUnitConvertService());
            }
        }
    }
}
