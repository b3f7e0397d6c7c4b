using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Core
{
    public class StockCloseService : IStockCloseService
    {
        // The organizations running an operation of the type (e.g. "STKCLOSING") and the date it
        // is run for; organizations with none are left out.
        public IEnumerable<KeyValuePair<long, DateTime>> GetOrgOperatingInfo(Context ctx, string operateType, List<long> orgIds)
        {
            List<long> ids = ScmData.DistinctIds(orgIds);
            if (ids.Count == 0)
            {
                return new List<KeyValuePair<long, DateTime>>();
            }
            string sql = "SELECT FORGID, FOPERATEDATE FROM T_SCM_ORGOPERATING WHERE FOPERATETYPE = @OperateType AND FORGID IN "
                + ScmData.IdTable("@OrgIds", ids.Count);
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@OperateType", KDDbType.String, operateType),
                ScmData.IdParam("@OrgIds", ids));
            return ScmData.LatestDatePerOrg(rows, "FOPERATEDATE");
        }
    }
}
