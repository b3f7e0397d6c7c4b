// Stand-in for the manufacturing module: its service for the supply chain, small and on the rows named.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.EnumConst;
using Kingdee.K3.Core.MFG.PRD.BackFlush;
using Kingdee.K3.Core.MFG.PRD.PickedMtrl;

namespace Kingdee.K3.BD.Contracts.MFG
{
    public interface IMFGServiceForSCM
    {
        IOperationResult BackFlushMtrl(Context ctx, BackFlushParam param);

        IOperationResult DeleteFlushData(Context ctx, List<object> pkIds, string formId);

        IOperationResult SUBBFReturnMtrl(Context ctx, BackFlushParam param);

        IOperationResult DeleteBFReturnMtrlData(Context ctx, List<object> pkIds, string formId);

        void SUBUpdateConsumeMem(Context ctx, List<long> ppBomEntryIds);

        void SUBUpdateWipMem(Context ctx, List<long> ppBomEntryIds, bool flag);

        IOperationResult SUBStateTransfer(Context ctx, List<long> subEntryIdList, string subReqOrderOperationNumber, OperateOption option);

        DynamicObjectCollection GetSubEntityIdsByPPBomEntityId(Context ctx, List<long> lstPPBomEntityId);

        List<PickedMtrlParam> GetBasePickedPcs(Context ctx, List<long> lstRoEntryId, Enums.Enu_ROPMCtrlItem ctrlItem);

        void SUBUpdateSupply(Context ctx, List<long> lstRoeId);
    }

    internal class MFGOperationResult : IOperationResult
    {
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();

        public void AddError(string pkValue, string code, string message)
        {
            this.ValidationErrors.Add(new ValidationErrorInfo("", pkValue, 0, 0, code, message, "", ErrorLevel.Error));
        }
    }

    // Tables (stubs/Modules/Modules.schema.sql): subcontract order lines T_SUB_REQORDERENTRY, their
    // material lists T_SUB_PPBOM / T_SUB_PPBOMENTRY, back-flush records T_MFG_BACKFLUSH.
    internal class MFGServiceForSCM : IMFGServiceForSCM
    {
        public IOperationResult BackFlushMtrl(Context ctx, BackFlushParam param)
        {
            return Flush(ctx, param, "0");
        }

        public IOperationResult DeleteFlushData(Context ctx, List<object> pkIds, string formId)
        {
            return DeleteFlush(ctx, pkIds, formId, "0");
        }

        public IOperationResult SUBBFReturnMtrl(Context ctx, BackFlushParam param)
        {
            return Flush(ctx, param, "1");
        }

        public IOperationResult DeleteBFReturnMtrlData(Context ctx, List<object> pkIds, string formId)
        {
            return DeleteFlush(ctx, pkIds, formId, "1");
        }

        // Consumed = the line's must quantity in the share of its order line already stocked in.
        public void SUBUpdateConsumeMem(Context ctx, List<long> ppBomEntryIds)
        {
            Update(ctx, "UPDATE T_SUB_PPBOMENTRY SET FCONSUMEQTY = COALESCE((SELECT CASE WHEN IFNULL(r.FQTY, 0) = 0 THEN 0"
                + " ELSE IFNULL(T_SUB_PPBOMENTRY.FMUSTQTY, 0) * 1.0 * IFNULL(r.FSTOCKINQTY, 0) / r.FQTY END FROM T_SUB_PPBOM m"
                + " JOIN T_SUB_REQORDERENTRY r ON r.FENTRYID = m.FSUBREQENTRYID WHERE m.FID = T_SUB_PPBOMENTRY.FID), FCONSUMEQTY)"
                + " WHERE FENTRYID IN " + IdTable("@EntryIds"), ppBomEntryIds);
        }

        // Work in process = picked less consumed; flag false clears it.
        public void SUBUpdateWipMem(Context ctx, List<long> ppBomEntryIds, bool flag)
        {
            Update(ctx, "UPDATE T_SUB_PPBOMENTRY SET FWIPQTY = " + (flag ? "IFNULL(FPICKEDQTY, 0) - IFNULL(FCONSUMEQTY, 0)" : "0")
                + " WHERE FENTRYID IN " + IdTable("@EntryIds"), ppBomEntryIds);
        }

        // The operation number names the order lines' new state (an Enu_MOREQ_Status name).
        public IOperationResult SUBStateTransfer(Context ctx, List<long> subEntryIdList, string subReqOrderOperationNumber, OperateOption option)
        {
            MFGOperationResult result = new MFGOperationResult();
            Enums.Enu_MOREQ_Status status;
            if (!Enum.TryParse(subReqOrderOperationNumber, true, out status) || int.TryParse(subReqOrderOperationNumber, out _))
            {
                result.AddError("", "MFG001", "Unknown subcontract order operation: " + subReqOrderOperationNumber);
                return result;
            }
            foreach (long id in (subEntryIdList ?? new List<long>()).Distinct())
            {
                int changed = StandIn.Database.Execute(ctx, "UPDATE T_SUB_REQORDERENTRY SET FSTATUS = @Status WHERE FENTRYID = @EntryId", new[]
                {
                    new SqlParam("@Status", KDDbType.String, status.ToString()),
                    new SqlParam("@EntryId", KDDbType.Int64, id)
                });
                if (changed == 0)
                {
                    result.AddError(id.ToString(), "MFG002", "No subcontract order line " + id);
                }
            }
            return result;
        }

        public DynamicObjectCollection GetSubEntityIdsByPPBomEntityId(Context ctx, List<long> lstPPBomEntityId)
        {
            string sql = "SELECT e.FENTRYID AS FPPBOMENTRYID, m.FSUBREQENTRYID FROM T_SUB_PPBOMENTRY e"
                + " JOIN T_SUB_PPBOM m ON m.FID = e.FID WHERE e.FENTRYID IN " + IdTable("@EntryIds") + " ORDER BY e.FENTRYID";
            return Query(ctx, sql, lstPPBomEntityId);
        }

        // Per material line of the order lines, its quantity of the item asked (picked).
        public List<PickedMtrlParam> GetBasePickedPcs(Context ctx, List<long> lstRoEntryId, Enums.Enu_ROPMCtrlItem ctrlItem)
        {
            string column = ctrlItem == Enums.Enu_ROPMCtrlItem.Picked ? "FPICKEDQTY" : null;
            if (column == null)
            {
                throw new KDException("", "Unknown control item " + ctrlItem);
            }
            string sql = "SELECT m.FSUBREQENTRYID, e.FENTRYID, e." + column + " AS FQTY FROM T_SUB_PPBOMENTRY e"
                + " JOIN T_SUB_PPBOM m ON m.FID = e.FID WHERE m.FSUBREQENTRYID IN " + IdTable("@EntryIds") + " ORDER BY e.FENTRYID";
            return Query(ctx, sql, lstRoEntryId).Select(row => new PickedMtrlParam
            {
                RoEntryId = Convert.ToInt64(row["FSUBREQENTRYID"]),
                PPBomEntryId = Convert.ToInt64(row["FENTRYID"]),
                Qty = Convert.ToDecimal(row["FQTY"])
            }).ToList();
        }

        // Supply = what the order line has still to stock in.
        public void SUBUpdateSupply(Context ctx, List<long> lstRoeId)
        {
            Update(ctx, "UPDATE T_SUB_REQORDERENTRY SET FSUPPLYQTY = MAX(IFNULL(FQTY, 0) - IFNULL(FSTOCKINQTY, 0), 0) WHERE FENTRYID IN " + IdTable("@EntryIds"), lstRoeId);
        }

        // Records a back-flush (isReturn "0") or a return ("1") per bill; a bill already recorded is an error.
        private static IOperationResult Flush(Context ctx, BackFlushParam param, string isReturn)
        {
            MFGOperationResult result = new MFGOperationResult();
            if (param == null)
            {
                return result;
            }
            foreach (long billId in param.BillIds.Distinct())
            {
                if (FlushCount(ctx, param.FormId, billId, isReturn) > 0)
                {
                    result.AddError(billId.ToString(), "MFG003", "Bill " + billId + " is already back-flushed");
                    continue;
                }
                StandIn.Database.Execute(ctx, "INSERT INTO T_MFG_BACKFLUSH (FFORMID, FBILLID, FISRETURN) VALUES (@FormId, @BillId, @IsReturn)", new[]
                {
                    new SqlParam("@FormId", KDDbType.String, param.FormId),
                    new SqlParam("@BillId", KDDbType.Int64, billId),
                    new SqlParam("@IsReturn", KDDbType.String, isReturn)
                });
            }
            return result;
        }

        private static IOperationResult DeleteFlush(Context ctx, List<object> pkIds, string formId, string isReturn)
        {
            foreach (long billId in (pkIds ?? new List<object>()).Select(Convert.ToInt64).Distinct())
            {
                StandIn.Database.Execute(ctx, "DELETE FROM T_MFG_BACKFLUSH WHERE FFORMID = @FormId AND FBILLID = @BillId AND FISRETURN = @IsReturn", new[]
                {
                    new SqlParam("@FormId", KDDbType.String, formId),
                    new SqlParam("@BillId", KDDbType.Int64, billId),
                    new SqlParam("@IsReturn", KDDbType.String, isReturn)
                });
            }
            return new MFGOperationResult();
        }

        private static int FlushCount(Context ctx, string formId, long billId, string isReturn)
        {
            return DBUtils.ExecuteScalar<int>(ctx, "SELECT COUNT(1) FROM T_MFG_BACKFLUSH WHERE FFORMID = @FormId AND FBILLID = @BillId AND FISRETURN = @IsReturn", 0,
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@BillId", KDDbType.Int64, billId),
                new SqlParam("@IsReturn", KDDbType.String, isReturn));
        }

        private static string IdTable(string paramName)
        {
            return "(SELECT FID FROM table(fn_StrSplit(" + paramName + ", ',', 1)) b)";
        }

        private static void Update(Context ctx, string sql, List<long> ids)
        {
            long[] values = (ids ?? new List<long>()).Distinct().ToArray();
            StandIn.Database.Execute(ctx, sql, new[] { new SqlParam("@EntryIds", KDDbType.udt_inttable, values) });
        }

        private static DynamicObjectCollection Query(Context ctx, string sql, List<long> ids)
        {
            long[] values = (ids ?? new List<long>()).Distinct().ToArray();
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@EntryIds", KDDbType.udt_inttable, values));
        }
    }
}
