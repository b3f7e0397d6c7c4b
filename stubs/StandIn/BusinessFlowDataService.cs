// Stand-in for the host platform: the business-flow data service, over the instance links of T_BF_INSTANCEENTRY.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    // A table is named by its table number, which in the stand-in is the entity's table name
    // (as T_BF_TABLEDEFINE.FTABLENUMBER gives it for each form).
    public class BusinessFlowDataService : IBusinessFlowDataService
    {
        // The bills that have an entry of the entity linked downstream into a table that is not excepted.
        public List<long> BillIsPush(Context ctx, string formId, string entityKey, Dictionary<long, List<long>> entryIds, Dictionary<string, int> exceptTargetTables)
        {
            List<long> result = new List<long>();
            FormMetadata metadata = FormFiles.Load(formId);
            Entity entity = metadata == null ? null : metadata.BusinessInfo.GetEntity(entityKey);
            List<long> ids = entryIds == null ? new List<long>() : entryIds.Values.Where(v => v != null).SelectMany(v => v).Distinct().ToList();
            if (entity == null || string.IsNullOrEmpty(entity.TableName) || ids.Count == 0)
            {
                return result;
            }
            string sql = "SELECT DISTINCT FSID, FTTABLENAME FROM T_BF_INSTANCEENTRY WHERE UPPER(FSTABLENAME) = UPPER(@STableName)"
                + " AND FSID IN (SELECT FID FROM table(fn_StrSplit(@SIds, ',', 1)) b)";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@STableName", KDDbType.String, entity.TableName),
                new SqlParam("@SIds", KDDbType.udt_inttable, ids.ToArray()));
            HashSet<string> excepted = new HashSet<string>(exceptTargetTables == null ? Enumerable.Empty<string>() : exceptTargetTables.Keys, StringComparer.OrdinalIgnoreCase);
            HashSet<long> pushed = new HashSet<long>(rows.Where(r => !excepted.Contains(Convert.ToString(r["FTTABLENAME"])))
                .Select(r => Convert.ToInt64(r["FSID"])));
            foreach (KeyValuePair<long, List<long>> bill in entryIds)
            {
                if (bill.Value != null && bill.Value.Any(pushed.Contains))
                {
                    result.Add(bill.Key);
                }
            }
            return result;
        }

        public ReadInstDatasWithHisResult LoadInstDatasWithHis(Context ctx, ReadInstDatasWithHisArgs args)
        {
            throw new NotImplementedException();
        }
    }
}
