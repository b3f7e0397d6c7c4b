/*
 * Checks assembly BOM documents for forbidden statuses: Validate records context through the base,
 * collects distinct key values from the OrmKeyName field, and hands them to the overridable
 * ValidateStatus. On Save only new or changed rows contribute keys, judged by the head status and
 * the dirty-row ids stored in Option; other operations use every row. GetPPBomDocStatus is the
 * shared query that looks up assembly BOM rows by BOM id or by request entry id, excluding the
 * given statuses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.EntityHelper;
using Enu_BillStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_BillStatus;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 装配BOM校验
    /// </summary>
    public class BasePPBomValidator : AbstractServiceValidator
    {
        /// <summary>
        /// 单据状态
        /// </summary>
        public List<Enu_BillStatus> BillStatus { get; set; }

        /// <summary>
        /// 用于生成SQL【删除键Id标识名称】
        /// 如 装配BOM传递Id,需求追溯过来的传递需求单Id
        /// </summary>
        public bool IsFromMoEntityId { get; set; }
        /// <summary>
        /// 用于生成SQL 【SQL检索条件】
        /// </summary>
        public string OrmKeyName { get; set; }
        /// <summary>
        /// 装配BOM单据状态消息
        /// </summary>
        public List<string> BillStatusMsg { get { return GetBillStatusMsg(BillStatus); } }

        /// <summary>
        /// 检索主键Id集合
        /// </summary>
        protected List<Int64> lstKeyId { get; set; }
        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        /// <param name="dataEntities">数据集合</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">服务端上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (dataEntities == null || dataEntities.Length < 0)
                return;
            
            base.Validate(dataEntities, validateContext, ctx);
            // Without OrmKeyName there is no key field to read, so no status check runs.
            if (string.IsNullOrWhiteSpace(OrmKeyName))
                return;
            // An unset or empty BillStatus defaults to Approved alone.
            if (BillStatus == null || BillStatus.Count <= 0)
            {
                BillStatus = new List<Enu_BillStatus>();
                BillStatus.Add(Enu_BillStatus.Approved);
            }


            // On Save a row counts only if its head's DocumentStatus is Z (X is substituted when
            // the field is absent) or its own Id is a key in the dirty-row dictionary; any other
            // operation takes every row.
            if (this.OperationNumber == "Save")
            {
                Dictionary<long, bool> dataDirtyTagList = this.GetDirtyRowDic();
                // The entity's Parent is cast to the head object, so the entities here must be
                // rows that have a parent.
                var dataList = dataEntities.Where(w => ((DynamicObject)(w.DataEntity).Parent).GetDynamicObjectItemValue<char>("DocumentStatus", 'X') == 'Z' ||
                    dataDirtyTagList.Where(k=>k.Key==w.DataEntity.GetDynamicObjectItemValue<Int64>("Id",0)).Count()>0);
                // Distinct OrmKeyName values (0 for rows without one) become lstKeyId, the input
                // that ValidateStatus works from.
                lstKeyId = dataList.Select(e => { return e.DataEntity.GetDynamicObjectItemValue<Int64>(OrmKeyName, 0); }).Distinct().ToList();
            }
            else
            {
                lstKeyId = dataEntities.Select(e => { return e.DataEntity.GetDynamicObjectItemValue<Int64>(OrmKeyName, 0); }).Distinct().ToList();
            }            
            if (lstKeyId == null || lstKeyId.Count <= 0)
                return;          
            if (BillStatus.Count > 0 && lstKeyId.Count > 0)
                ValidateStatus();
        }

        /// <summary>
        /// 获取脏的行数据
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<long, bool> GetDirtyRowDic()
        {
            // Reads the DataDirtyTagList variable from Option; a null Option or a missing variable
            // gives an empty dictionary. Validate uses only the keys.
            Dictionary<long, bool> dataDirtyTagList = null;
            if (this.Option != null)
                this.Option.TryGetVariableValue("DataDirtyTagList", out dataDirtyTagList);
            if (dataDirtyTagList == null)
                dataDirtyTagList = new Dictionary<long, bool>();
            return dataDirtyTagList;
        }
        /// <summary>
        /// 状态校验
        /// </summary>
        protected virtual void ValidateStatus()
        {

        }

        /// <summary>
        /// 根据单据体Id获取装配BOM单据
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <param name="IsMoEntityId">从裁剪单还是投料单反查 1:ppbom Id, 2：投料单Id</param>
        /// <param name="lsKeyId">生产订单单据体Id</param>
        /// <param name="allowDocStatus">不允许的装配BOM状态</param>
        /// <returns>DynamicObjectCollection.</returns>
        public DynamicObjectCollection GetPPBomDocStatus(Context ctx, bool IsMoEntityId, List<Int64> lsKeyId, List<Enu_BillStatus> allowDocStatus = null)
        {
            // An empty id list returns null rather than an empty collection, so callers have to
            // check for null.
            if(lsKeyId.Count<=0)
            {
                return null;
            }

            StringBuilder sbSql = new StringBuilder(@"SELECT DISTINCT M.FID,M.FSUBREQENTRYID,M.FBILLNO,M.FDOCUMENTSTATUS FROM T_SUB_PPBOM M");
            // IsMoEntityId switches matching from M.FID to M.FSUBREQENTRYID. The ids arrive as one
            // int-table parameter, and the distinct count goes into the cardinality hint; e.g. ids
            // 5, 5, 7 give "cardinality(b 2)".
            sbSql.AppendFormat(@" WHERE {0} IN (SELECT /*+ cardinality(b {1})*/FID FROM table(fn_StrSplit(@FID, ',',1)) b)",(IsMoEntityId ? "M.FSUBREQENTRYID" : "M.FID"),lsKeyId.Distinct().Count());

            if(allowDocStatus!=null&&allowDocStatus.Count()>0)
            {
                // Each status enum is cast to its char code and single-quoted, so two statuses
                // produce a NOT IN list of two quoted letters and rows in those statuses are left
                // out.
                sbSql.Append(string.Format(" AND M.FDOCUMENTSTATUS NOT IN ({0})",string.Join(",",allowDocStatus.Select(w=>"'"+(char)w+"'"))));
            }

            // Duplicate ids are removed before binding, so the parameter matches the count given
            // in the hint.
            var doCollection = ServiceHelper.GetService<IDBService>().ExecuteDynamicObject(ctx, sbSql.ToString(), null, null, CommandType.Text,
                new SqlParam("@FID", KDDbType.udt_inttable, lsKeyId.Distinct().ToArray()));
            return doCollection;
        }
    }   
}
