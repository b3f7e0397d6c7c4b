/*
 * Reads settlement configurations and their entries in one joined query, then groups the flat rows
 * into SettlementConfig objects in id order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.SCM.IOS;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Core
{
    public class OverOrgAccountService : IOverOrgAccountService
    {
        // filterWhereSql is a condition on the configuration head (e.g. " FFormId = 'X' ") that
        // the caller builds; each configuration comes with its entities in their order.
        public List<SettlementConfig> GetSpeicalConfig(Context ctx, string filterWhereSql)
        {
            // A blank filter becomes "1 = 1", which selects every configuration. Any other filter
            // text is placed into the subquery as given.
            string filter = string.IsNullOrWhiteSpace(filterWhereSql) ? "1 = 1" : filterWhereSql;
            // The left join keeps configurations without entries as a single row with a null
            // FTSFROMID.
            string sql = "SELECT h.FID, e.FTSFROMID FROM T_SCM_SETTLECONFIG h"
                + " LEFT JOIN T_SCM_SETTLECONFIGENTRY e ON e.FID = h.FID"
                + " WHERE h.FID IN (SELECT FID FROM T_SCM_SETTLECONFIG WHERE " + filter + ")"
                + " ORDER BY h.FID, e.FENTRYID";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, new SqlParam[0]);
            List<SettlementConfig> configs = new List<SettlementConfig>();
            SettlementConfig current = null;
            foreach (DynamicObject row in rows)
            {
                long id = Convert.ToInt64(row["FID"]);
                // Sorting by FID keeps each configuration's rows adjacent, so a new object starts
                // whenever the id changes. Rows (1,A), (1,B), (2,null) give config 1 with entries
                // A and B, and config 2 with none.
                if (current == null || current.Id != id)
                {
                    current = new SettlementConfig { Id = id };
                    configs.Add(current);
                }
                if (!ScmData.IsEmpty(row["FTSFROMID"]))
                {
                    current.ConfigEntityList.Add(new ConfigEntity { FTsFromID = Convert.ToString(row["FTSFROMID"]) });
                }
            }
            return configs;
        }
    }
}
