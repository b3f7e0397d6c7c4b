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

        // The instances the given documents belong to: every document linked to them over any number
        // of hops, either way (session table TmpTableMasterIds: FTABLENAME, FID), and all their links
        // (TmpTableEntry: FSTABLENAME, FSID, FTTABLENAME, FTID). Table names match ignoring case.
        public ReadInstDatasWithHisResult LoadInstDatasWithHis(Context ctx, ReadInstDatasWithHisArgs args)
        {
            ReadInstDatasWithHisResult result = new ReadInstDatasWithHisResult();
            result.TmpTableMasterIds = DBUtils.CreateSessionTemplateTable(ctx, "TM_BF_INSTMASTER", "(FTABLENAME VARCHAR(30), FID BIGINT)");
            result.TmpTableEntry = DBUtils.CreateSessionTemplateTable(ctx, "TM_BF_INSTENTRY",
                "(FSTABLENAME VARCHAR(30), FSID BIGINT, FTTABLENAME VARCHAR(30), FTID BIGINT)");
            if (args == null || string.IsNullOrWhiteSpace(args.TableName) || args.Ids == null || args.Ids.Length == 0)
            {
                return result;
            }
            // UNION drops documents already reached, so the walk ends on cycles too.
            string nodes = "INSERT INTO " + result.TmpTableMasterIds + " (FTABLENAME, FID) WITH RECURSIVE N(FTABLENAME, FID) AS ("
                + " SELECT UPPER(@TableName), FID FROM table(fn_StrSplit(@Ids, ',', 1)) b"
                + " UNION SELECT CASE WHEN UPPER(E.FSTABLENAME) = N.FTABLENAME AND E.FSID = N.FID THEN UPPER(E.FTTABLENAME) ELSE UPPER(E.FSTABLENAME) END,"
                + " CASE WHEN UPPER(E.FSTABLENAME) = N.FTABLENAME AND E.FSID = N.FID THEN E.FTID ELSE E.FSID END"
                + " FROM T_BF_INSTANCEENTRY E INNER JOIN N ON (UPPER(E.FSTABLENAME) = N.FTABLENAME AND E.FSID = N.FID)"
                + " OR (UPPER(E.FTTABLENAME) = N.FTABLENAME AND E.FTID = N.FID))"
                + " SELECT FTABLENAME, FID FROM N";
            Database.Execute(ctx, nodes, new[] { new SqlParam("@TableName", KDDbType.String, args.TableName),
                new SqlParam("@Ids", KDDbType.udt_inttable, args.Ids) });
            string links = "INSERT INTO " + result.TmpTableEntry + " (FSTABLENAME, FSID, FTTABLENAME, FTID)"
                + " SELECT DISTINCT E.FSTABLENAME, E.FSID, E.FTTABLENAME, E.FTID FROM T_BF_INSTANCEENTRY E"
                + " WHERE EXISTS (SELECT 1 FROM " + result.TmpTableMasterIds + " M WHERE M.FTABLENAME = UPPER(E.FSTABLENAME) AND M.FID = E.FSID)";
            Database.Execute(ctx, links, null);
            return result;
        }
    }
}
