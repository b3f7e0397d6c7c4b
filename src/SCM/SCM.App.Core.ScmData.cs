using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Core
{
    // Shared pieces of the services' SQL: the id-list parameter and the values read back.
    internal static class ScmData
    {
        public static List<long> DistinctIds(IEnumerable<long> ids)
        {
            return ids == null ? new List<long>() : ids.Distinct().ToList();
        }

        // "(SELECT FID FROM <ids>)" over a table-valued id parameter named paramName.
        public static string IdTable(string paramName, int count)
        {
            return StringUtils.GetSqlWithCardinality(count, paramName, 1, true);
        }

        public static SqlParam IdParam(string paramName, List<long> ids)
        {
            return new SqlParam(paramName, KDDbType.udt_inttable, ids.ToArray());
        }

        public static bool IsEmpty(object value)
        {
            return value == null || value is DBNull;
        }

        public static DateTime ToDate(object value)
        {
            return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        // The latest date per FORGID over the rows; rows without a date are skipped.
        public static List<KeyValuePair<long, DateTime>> LatestDatePerOrg(DynamicObjectCollection rows, string dateColumn)
        {
            Dictionary<long, DateTime> latest = new Dictionary<long, DateTime>();
            foreach (DynamicObject row in rows)
            {
                if (IsEmpty(row[dateColumn]))
                {
                    continue;
                }
                long orgId = Convert.ToInt64(row["FORGID"]);
                DateTime date = ToDate(row[dateColumn]);
                DateTime known;
                if (!latest.TryGetValue(orgId, out known) || date > known)
                {
                    latest[orgId] = date;
                }
            }
            return latest.OrderBy(p => p.Key).ToList();
        }
    }
}
