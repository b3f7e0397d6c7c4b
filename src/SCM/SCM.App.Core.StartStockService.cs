/*
 * Fetches stock start dates for a list of organizations and returns them keyed by organization id
 * text, each value a boxed DateTime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Core
{
    public class StartStockService : IStartStockService
    {
        // The stock start date per organization, keyed by the organization id as text;
        // organizations without one are left out.
        public Dictionary<string, object> GetBatchStockDate(Context ctx, List<long> orgIds)
        {
            Dictionary<string, object> dates = new Dictionary<string, object>();
            List<long> ids = ScmData.DistinctIds(orgIds);
            // An empty id list returns the empty dictionary without querying.
            if (ids.Count == 0)
            {
                return dates;
            }
            string sql = "SELECT FORGID, FSTARTDATE FROM T_SCM_STOCKSTART WHERE FORGID IN " + ScmData.IdTable("@OrgIds", ids.Count);
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                ScmData.IdParam("@OrgIds", ids));
            foreach (KeyValuePair<long, DateTime> date in ScmData.LatestDatePerOrg(rows, "FSTARTDATE"))
            {
                // LatestDatePerOrg gives one date per organization from FSTARTDATE. The id becomes
                // its text key, so organization 100 is stored under "100".
                dates[date.Key.ToString()] = date.Value;
            }
            return dates;
        }
    }
}
