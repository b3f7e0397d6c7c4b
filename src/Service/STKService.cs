/*
 * Finds a default BOM ID for a material in a given use organization. GetBomDefaultValueByMaterial
 * calls GetBomActiveValueByMaterial, which binds the material's ID, its ErpClsID and the org into
 * a parameterised filter on ENG_BOM. GetBaseDateFieldSearchValue then turns the column names into
 * selectors and runs the query through IQueryService. The public method picks one row from the
 * result, or returns 0 when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.SCM.App.Service
{
    public static class STKService
    {
        /// <summary>
        /// 根据物料获取默认BOM
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="materialObj"></param>
        /// <param name="userOrgId"></param>
        /// <returns></returns>
        public static long GetBomDefaultValueByMaterial(Context ctx, DynamicObject materialObj, long userOrgId)
        {
            if (materialObj != null)
            {
                DynamicObjectCollection boms = GetBomActiveValueByMaterial(ctx, materialObj, userOrgId);
                if (boms != null && boms.Count > 0)
                {
                    // Candidates are ordered ascending by FBOMUSE and then descending by
                    // FISDEFAULT, and the first row's FID wins, so when several BOMs pass the
                    // filter the result depends entirely on this ordering.
                    DynamicObject bom = boms.OrderBy(d => d["FBOMUSE"]).ThenByDescending(d => d["FISDEFAULT"]).FirstOrDefault();
                    return Convert.ToInt64(bom["FID"]);
                }
            }
            // Reached when materialObj is null or the query returns no rows, so 0 means no default
            // BOM.
            return 0;
        }

        private static DynamicObjectCollection GetBomActiveValueByMaterial(Context ctx, DynamicObject materialObj, long userOrgId)
        {
            string[] selectItems = new string[] { "FID", "FBOMUSE", "FISDEFAULT" };
            // Rows must match the literal status, category and default-flag codes shown and the
            // caller's use org, and FBOMUSE may be either '99' or the material's own ErpClsID.
            string filter = "\r\nFMATERIALID=@MaterialId AND FDOCUMENTSTATUS='C' AND FFORBIDSTATUS='A' AND FBOMCATEGORY='1' AND (FBOMUSE='99' OR FBOMUSE=@BomUse) AND FISDEFAULT='1' AND FUSEORGID=@UseOrgId \r\n";
            List<SqlParam> paramList = new List<SqlParam>();
            paramList.Add(new SqlParam("@MaterialId", KDDbType.Int64, Convert.ToInt64(materialObj["Id"])));
            // Reads ErpClsID from the first MaterialBase row, so materialObj must carry a
            // non-empty MaterialBase collection or this line throws.
            paramList.Add(new SqlParam("@BomUse", KDDbType.String, Convert.ToString((materialObj["MaterialBase"] as DynamicObjectCollection)[0]["ErpClsID"])));
            paramList.Add(new SqlParam("@UseOrgId", KDDbType.Int64, userOrgId));
            DynamicObjectCollection boms = GetBaseDateFieldSearchValue(ctx, "ENG_BOM", selectItems, filter, paramList);
            return boms;
        }

        private static DynamicObjectCollection GetBaseDateFieldSearchValue(Context ctx, string formId, string[] selectItem, string filterString, List<SqlParam> paramList)
        {
            List<SelectorItemInfo> selectors = new List<SelectorItemInfo>();
            foreach (string item in selectItem)
            {
                selectors.Add(new SelectorItemInfo(item));
            }
            // FilterClauseWihtKey receives the raw filter with @-named placeholders, which are
            // bound from paramList when the query runs.
            QueryBuilderParemeter queryParam = new QueryBuilderParemeter()
            {
                FormId = formId,
                SelectItems = selectors,
                FilterClauseWihtKey = filterString,
                IsShowApproved = true,
                IsShowUsed = true
            };
            IQueryService service = ServiceHelper.GetService<IQueryService>();
            return service.GetDynamicObjectCollection(ctx, queryParam, paramList);
        }
    }
}
