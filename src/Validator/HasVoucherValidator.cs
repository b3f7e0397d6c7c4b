/*
 * Stops the un-audit of bills that the finance service flags as not un-auditable, reporting that
 * the bill has generated vouchers. Validate records context through the base and collects every
 * entity's Id. It makes one service request for those ids under BillFormId. For each bill with
 * CanUnAudit false, GetDataEntity finds the matching entity so that the error can name its bill
 * number and position.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.BD.Contracts.FIN;
using Kingdee.K3.Core.FIN;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS;
namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 销售单有生成凭证的校验并提示信息
    /// </summary>
    public class HasVoucherValidator : AbstractServiceValidator
    {
        ///<summary>
        ///单据FormID
        ///</summary>
        public string BillFormId { get; set; }
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {

            //判断是否为空
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0) return;
            base.Validate(dataEntities, validateContext, ctx);
            List<long> lstId = new List<long>();//收集单据的内码

            foreach (ExtendedDataEntity extEntity in dataEntities)
            {
                lstId.Add(Convert.ToInt64(extEntity["Id"]));//单据的内码

            }
            // A single service call covers every collected id; the results are matched back to
            // entities by BillPKID.
            IFINServiceForCommon finSvc = ServiceFactory.GetLocalService<IFINServiceForCommon>();
            //获取单据的信息
            IEnumerable<BizBillVoucherInfor> billInfoList = finSvc.GetBizBillVoucherInfor(Context, this.BillFormId, lstId);

            foreach (BizBillVoucherInfor info in billInfoList)
            {
                if (!info.CanUnAudit)
                {
                    long pkID = info.BillPKID;//单据的主键

                    ExtendedDataEntity curEntity = GetDataEntity(dataEntities, pkID);//参数的一行数据

                    string msg = string.Format(ResManager.LoadKDString("单据“{0}”已生成凭证，不允许反审核！", "004075030003814", SubSystemType.SCM), curEntity.BillNo.ToString());
                    // Builds a serious error with code SCMValid019, carrying the entity's Id,
                    // DataEntityIndex and RowIndex.
                    ValidationErrorInfo errorInfo = new ValidationErrorInfo("", curEntity.DataEntity["Id"].ToString(),
                        curEntity.DataEntityIndex, curEntity.RowIndex, "SCMValid019", msg, " ", ErrorLevel.SerioursError); //破坏审核校验错误
                    validateContext.AddError(curEntity.DataEntity, errorInfo);//没有通过校验
                }
            }
        }
        /// <summary>
        /// 根据主键获取单据体
        /// </summary>
        /// <param name="dataEntities">单据体</param>
        /// <param name="pkId">主键</param>
        /// <returns></returns>
        private ExtendedDataEntity GetDataEntity(ExtendedDataEntity[] dataEntities, long pkId)
        {
            // Scans linearly by Id; when no entity matches, a new empty ExtendedDataEntity is
            // returned instead of null.
            foreach (ExtendedDataEntity entity in dataEntities)
            {
                long curpkID = Convert.ToInt64(entity["Id"]);//单据的主键
                if (pkId == curpkID) return entity;
            }
            return new ExtendedDataEntity();
        }
    }
}
