/*
 * Answers service queries with parameterized SQL through DBUtils.ExecuteDynamicObject. It covers
 * stored parameters by organization or bill type, organization close dates, customer material
 * codes, and customers or suppliers by corresponding organization. Id lists go through
 * ScmData.DistinctIds and are bound as one named parameter via ScmData.IdTable and
 * ScmData.IdParam. For close dates and material codes, an empty id list returns an empty result
 * without querying.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.SCM.SAL;
using Kingdee.K3.SCM.Contracts;

namespace Kingdee.K3.SCM.App.Core
{
    public class CommonService : ICommonService
    {
        /// <summary>
        /// Looks up the value stored for one organization, form and key. The default, null unless
        /// passed, comes back when no value is found. A found value is always returned as text, so
        /// callers convert it themselves.
        /// </summary>
        public object GetSystemProfile(Context ctx, long orgId, string formId, string parameterName, object defaultValue = null)
        {
            string sql = "SELECT FVALUE FROM T_SCM_SYSPARAM WHERE FORGID = @OrgId AND FFORMID = @FormId AND FKEY = @Key";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@OrgId", KDDbType.Int64, orgId),
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@Key", KDDbType.String, parameterName));
            return StoredValue(rows, defaultValue);
        }

        /// <summary>
        /// Same lookup keyed by bill type id instead of organization. Here the default has no
        /// fallback and must be passed.
        /// </summary>
        public object GetBillTypeParamProfile(Context ctx, string billTypeId, string formId, string parameterName, object defaultValue)
        {
            string sql = "SELECT FVALUE FROM T_SCM_BILLTYPEPARAM WHERE FBILLTYPEID = @BillTypeId AND FFORMID = @FormId AND FKEY = @Key";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@BillTypeId", KDDbType.String, billTypeId),
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@Key", KDDbType.String, parameterName));
            return StoredValue(rows, defaultValue);
        }

        // The latest close date of each organization that has closes of the type ("STK" stock,
        // "HS" accounting); organizations never closed are left out.
        public IEnumerable<KeyValuePair<long, DateTime>> GetMaxCloseDateByOrgId(Context ctx, List<long> orgIds, string closeType)
        {
            List<long> ids = ScmData.DistinctIds(orgIds);
            // An empty id list returns an empty list at once and skips the query.
            if (ids.Count == 0)
            {
                return new List<KeyValuePair<long, DateTime>>();
            }
            string sql = "SELECT FORGID, FCLOSEDATE FROM T_SCM_ORGCLOSE WHERE FCLOSETYPE = @CloseType AND FORGID IN "
                + ScmData.IdTable("@OrgIds", ids.Count);
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@CloseType", KDDbType.String, closeType),
                ScmData.IdParam("@OrgIds", ids));
            return ScmData.LatestDatePerOrg(rows, "FCLOSEDATE");
        }

        // The codes used by the organization for the materials, bound to one of the customers or
        // to no customer (FCUSTID 0).
        public List<CustomerMaterialResult> GetRelativeCodeByBatchMaterialAndCust(Context ctx, List<long> materialIds, List<long> custIds, long orgId)
        {
            List<CustomerMaterialResult> result = new List<CustomerMaterialResult>();
            List<long> materials = ScmData.DistinctIds(materialIds);
            if (materials.Count == 0)
            {
                return result;
            }
            List<long> customers = ScmData.DistinctIds(custIds);
            // Customer 0 is always added, so codes bound to no customer are included. If
            // DistinctIds yields [5], the query covers customers 5 and 0.
            if (!customers.Contains(0L))
            {
                customers.Add(0L);
            }
            // The ORDER BY makes each material's codes appear together in FID order, and that
            // order carries into the result list.
            string sql = "SELECT FID, FMATERIALID, FCUSTID, FDEFCARRY FROM T_SCM_CUSTMATCODE WHERE FUSEORGID = @OrgId"
                + " AND FMATERIALID IN " + ScmData.IdTable("@MaterialIds", materials.Count)
                + " AND FCUSTID IN " + ScmData.IdTable("@CustIds", customers.Count)
                + " ORDER BY FMATERIALID, FID";
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@OrgId", KDDbType.Int64, orgId),
                ScmData.IdParam("@MaterialIds", materials),
                ScmData.IdParam("@CustIds", customers));
            foreach (DynamicObject row in rows)
            {
                // FID is kept as text. FDefCarry is true only when the stored text is "1"; any
                // other value gives false.
                result.Add(new CustomerMaterialResult
                {
                    Fid = Convert.ToString(row["FID"]),
                    FMaterialId = Convert.ToInt64(row["FMATERIALID"]),
                    FCustId = Convert.ToInt64(row["FCUSTID"]),
                    FDefCarry = Convert.ToString(row["FDEFCARRY"]) == "1"
                });
            }
            return result;
        }

        // Customers (or suppliers) used by the organizations whose corresponding organization is
        // one of corresponOrgIds.
        public DynamicObjectCollection GetCustomOrSupplier(Context ctx, List<long> orgIds, List<long> corresponOrgIds, bool isSupplier)
        {
            List<long> useOrgs = ScmData.DistinctIds(orgIds);
            List<long> correspondOrgs = ScmData.DistinctIds(corresponOrgIds);
            // Both tables' columns are aliased FID, FUseOrgId and FCorrespondOrgId, so callers
            // read supplier and customer rows the same way. Both id lists filter the query.
            string sql = isSupplier
                ? "SELECT FSUPPLIERID AS FID, FUSEORGID AS FUseOrgId, FCORRESPONDORGID AS FCorrespondOrgId FROM T_BD_SUPPLIER"
                : "SELECT FCUSTID AS FID, FUSEORGID AS FUseOrgId, FCORRESPONDORGID AS FCorrespondOrgId FROM T_BD_CUSTOMER";
            sql += " WHERE FUSEORGID IN " + ScmData.IdTable("@UseOrgIds", useOrgs.Count)
                + " AND FCORRESPONDORGID IN " + ScmData.IdTable("@CorrespondOrgIds", correspondOrgs.Count);
            // No ORDER BY is given, so rows come back in whatever order the database returns them.
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                ScmData.IdParam("@UseOrgIds", useOrgs),
                ScmData.IdParam("@CorrespondOrgIds", correspondOrgs));
        }

        // The stored text of the first row; the default when there is no row or no value.
        private static object StoredValue(DynamicObjectCollection rows, object defaultValue)
        {
            // Only the first row is read when several match. Its FVALUE counts as missing when
            // ScmData.IsEmpty says so.
            if (rows == null || rows.Count == 0 || ScmData.IsEmpty(rows[0]["FVALUE"]))
            {
                return defaultValue;
            }
            return Convert.ToString(rows[0]["FVALUE"]);
        }
    }
}
