// Stand-in for the finance module: the bill-voucher links of its common service, nothing more.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.FIN;

namespace Kingdee.K3.BD.Contracts.FIN
{
    public interface IFINServiceForCommon
    {
        List<BizBillVoucherInfor> GetBizBillVoucherInfor(Context ctx, string formId, List<long> billIds);

        void DeleteBizBillBizVoucher(Context ctx, string formId, List<long> billIds);
    }

    internal class FINServiceForCommon : IFINServiceForCommon
    {
        private const string IdTable = "(SELECT FID FROM table(fn_StrSplit(@BillIds, ',', 1)) b)";

        // One entry per bill that has voucher links (T_FIN_BIZBILLVOUCHER), in the order asked;
        // a bill may be un-audited when every one of its vouchers may be dropped.
        public List<BizBillVoucherInfor> GetBizBillVoucherInfor(Context ctx, string formId, List<long> billIds)
        {
            List<BizBillVoucherInfor> result = new List<BizBillVoucherInfor>();
            List<long> ids = billIds == null ? new List<long>() : billIds.Distinct().ToList();
            if (ids.Count == 0)
            {
                return result;
            }
            string sql = "SELECT FBILLID, FCANUNAUDIT FROM T_FIN_BIZBILLVOUCHER WHERE FFORMID = @FormId AND FBILLID IN " + IdTable;
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@BillIds", KDDbType.udt_inttable, ids.ToArray()));
            foreach (long id in ids)
            {
                List<DynamicObject> links = rows.Where(r => Convert.ToInt64(r["FBILLID"]) == id).ToList();
                if (links.Count > 0)
                {
                    result.Add(new BizBillVoucherInfor
                    {
                        BillPKID = id,
                        CanUnAudit = links.All(r => Convert.ToString(r["FCANUNAUDIT"]) == "1")
                    });
                }
            }
            return result;
        }

        public void DeleteBizBillBizVoucher(Context ctx, string formId, List<long> billIds)
        {
            if (billIds == null || billIds.Count == 0)
            {
                return;
            }
            string sql = "DELETE FROM T_FIN_BIZBILLVOUCHER WHERE FFORMID = @FormId AND FBILLID IN " + IdTable;
            StandIn.Database.Execute(ctx, sql, new[]
            {
                new SqlParam("@FormId", KDDbType.String, formId),
                new SqlParam("@BillIds", KDDbType.udt_inttable, billIds.Distinct().ToArray())
            });
        }
    }
}
