/*
 * Operation service plug-in that guards unaudit against business vouchers. It registers a
 * HasVoucherValidator on the bill head. Inside the operation transaction it asks
 * IFINServiceForCommon, for all bills being processed, which ones may be unaudited. If any bill is
 * reported as blocked, it throws with a list of bill numbers or IDs. Otherwise it deletes the
 * voucher links of the allowed bills. The whole check finishes before any deletion, so a single
 * blocked bill stops the link removal for every bill.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.BD.Contracts;
using Kingdee.K3.BD.Contracts.FIN;
using Kingdee.K3.SCM.App.Validator;

namespace Kingdee.K3.SCM.App.ServicePlugIn.VoucherControl
{
    /// <summary>
    /// 反审核插件，处理和凭证有关
    /// </summary>
    [Description("反审核插件，处理和凭证有关")]
    public class UnAuditVoucherControl : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 重载这个事件，来新增自定义的验证器
        /// </summary>
        /// <param name="e">验证器事件参数，新增验证器到其Validators集合属性</param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // Bound to FBillHead and to the current form's ID, so the validator checks the same
            // form the operation runs on.
            HasVoucherValidator validator = new HasVoucherValidator();
            validator.EntityKey = "FBillHead";
            validator.BillFormId = this.BusinessInfo.GetForm().Id;
            e.Validators.Add(validator);
        }

        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            // With no entities there is nothing to query or unlink.
            if (e.DataEntitys.Count() < 1)
            {
                return;
            }
            string fbillform = this.BusinessInfo.GetForm().Id;

            List<long> ids = new List<long>(); // 单据id
            List<long> canAudits = new List<long>(); // 可以反审核的id
            foreach (var dataEntity in e.DataEntitys) // 获取单据的id
            {
                ids.Add(Convert.ToInt64(dataEntity["Id"]));
            }
            List<string> showErrIds = new List<string>(); // 红字提示的id
            // 获取单编码这个字段的动态对象的属性值,因为有些单没有单编码字段，所以不能用这个来拼红字提示
            Field billNoField = this.BusinessInfo.GetFieldList().FirstOrDefault(p => p is BillNoField);
            bool dynamicBillNoProperty = false;
            // Bill numbers are used in the message only when the form has a BillNoField whose
            // property exists on the entity type; otherwise the message lists primary key IDs.
            if (billNoField != null && this.BusinessInfo.GetDynamicObjectType().Properties.Contains(billNoField.DynamicProperty))
            {
                dynamicBillNoProperty = true;
            }

            var service = ServiceFactory.GetLocalService<IFINServiceForCommon>();
            var bizBillVouchers = service.GetBizBillVoucherInfor(this.Context, fbillform, ids); // 这个是一个上下文的查询，将和凭证互相影响的参数一起查出来的方法（如果已反审核、不能删除、
            foreach (var bizBill in bizBillVouchers) // 判断是否和凭证相关
            {
                long pkId = bizBill.BillPKID;
                if (bizBill.CanUnAudit == true)
                {
                    canAudits.Add(pkId); // 凭证上下文已查，可以反审核
                }
                else
                {
                    // 凭证不可以反审核，获取这条单据
                    var data = e.DataEntitys.Where(p => Convert.ToInt64(p["Id"]) == pkId).FirstOrDefault();
                    if (data == null)
                    {
                        continue;
                    }
                    if (dynamicBillNoProperty)
                    {
                        var value = data[billNoField.DynamicProperty];
                        // A blank bill number falls back to the key, so a bill with number "" and
                        // Id 1001 is listed as "1001".
                        if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                        {
                            showErrIds.Add(value.ToString());
                        }
                        else
                        {
                            showErrIds.Add(pkId.ToString());
                        }
                    }
                    else
                    {
                        showErrIds.Add(pkId.ToString());
                    }
                }
            }
            if (showErrIds.Count > 0)
            {
                // All blocked bills are joined into one message, for example "A001,1002". Throwing
                // here means the link deletion below never runs for any bill.
                throw new KDException("", string.Format(ResManager.LoadKDString("如下单据存在不能删除的业务凭证：{0}", "004075000017590", SubSystemType.SCM), string.Join(",", showErrIds)));
            }
            if (canAudits.Count > 0)
            {
                // Only bills reported with CanUnAudit lose their voucher links; bills that
                // GetBizBillVoucherInfor does not return are neither blocked nor unlinked.
                service.DeleteBizBillBizVoucher(this.Context, fbillform, canAudits); // 删除和凭证的关联
            }
        }
    }
}
