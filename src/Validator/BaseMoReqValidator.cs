/*
 * Serves as the base for production-order validators: Validate records the shared context through
 * the base class, optionally collects distinct entry ids, and then runs up to four overridable
 * checks. Each check runs only when its configured setting is present. The status lists and
 * Suspend are set on the validator before validation. The Msg properties rebuild their localized
 * labels on each read so that overrides can put them into error texts. The four check methods do
 * nothing here; subclasses override them and read lstMoEntityId together with the state the base
 * class set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.K3.SCM.App.Utils;
using Enu_BillStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_BillStatus;
using Enu_CancelStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_CancelStatus;
using Enu_MOREQ_Status = Kingdee.K3.Core.MFG.EnumConst.Enums.Enu_MOREQ_Status;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 生产类单据校验
    /// </summary>
    public abstract class BaseMoReqValidator : AbstractServiceValidator
    {
        /// <summary>
        /// MO单据体标识
        /// </summary>
        public string OrmMoEntityId { get; set; }

        /// <summary>
        /// 选中的单据行集合
        /// </summary>
        public IEnumerable<ListSelectedRow> SelectRows { get; set; }

        /// <summary>
        /// MO单据状态
        /// </summary>
        public List<Enu_BillStatus> MoStatus { get; set; }

        /// <summary>
        /// MO单据作废状态
        /// </summary>
        public List<Enu_CancelStatus> MoCancelStatus { get; set; }

        /// <summary>
        /// MO单据体状态
        /// </summary>
        public List<Enu_MOREQ_Status> MoEntityStatus { get; set; }

        /// <summary>
        /// 挂起状态： 0：挂起, 1：非挂起
        /// 默认赋值-1用于内部校验判断
        /// </summary>
        public int Suspend { get; set; } = -1;
        /// <summary>
        /// MO单据状态消息
        /// </summary>
        protected List<string> MoStatusMsg { get { return GetBillStatusMsg(MoStatus); } }
        /// <summary>
        /// MO单据状态消息
        /// </summary>
        protected List<string> MoCancelStatusMsg { get { return GetBillCancelStatusMsg(MoCancelStatus); } }
        /// <summary>
        /// MO单据体状态消息
        /// </summary>
        protected List<string> MoEntityStatusMsg { get { return GetMoEntityStatusMsg(MoEntityStatus); } }
        /// <summary>
        /// 单据体挂起状态消息
        /// </summary>
        protected string SuspendMsg
        {
            // Any value other than 0, including the default -1, yields the non-suspended label.
            get
            {
                return Suspend == 0 ? ResManager.LoadKDString("挂起", "004075030003808", SubSystemType.SCM)
                : ResManager.LoadKDString("非挂起", "004075030003811", SubSystemType.SCM);
            }
        }
        /// <summary>
        /// 当前单据体集合
        /// </summary>
        protected List<long> lstMoEntityId { get; set; }

        /// <summary>
        /// 公用校验
        /// 1.不包含单据头状态
        /// 2.挂起状态校验
        /// 3.单据体状态校验
        /// </summary>
        /// <param name="dataEntities">数据集合</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">服务端上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, Kingdee.BOS.Core.Validation.ValidateContext validateContext, Context ctx)
        {
            if (dataEntities == null || dataEntities.Length < 0)
                return;
            // Must run before the checks, since they read BillName, OperationNumber, Ctx and the
            // entities set there.
            base.Validate(dataEntities, validateContext, ctx);

            // Without OrmMoEntityId, lstMoEntityId is left unchanged and the checks still run.
            if (!string.IsNullOrWhiteSpace(OrmMoEntityId))
            {
                // Reads the configured entry-id field from each entity (0 when missing) and keeps
                // the distinct values; an empty entity array gives an empty list and ends
                // validation before any check.
                lstMoEntityId = dataEntities.Select(e => { return e.DataEntity.GetDynamicObjectItemValue<long>(OrmMoEntityId, 0); }).Distinct().ToList();
                if (lstMoEntityId == null || lstMoEntityId.Count <= 0)
                    return;
            }
            // Checks run in this order: bill status, cancel status, entry status, suspend; a null
            // or empty list skips its check.
            if (MoStatus != null && MoStatus.Count > 0)
                ValidateBillStatus();
            if (MoCancelStatus != null && MoCancelStatus.Count > 0)
                ValidateCancelStatus();
            if (MoEntityStatus != null && MoEntityStatus.Count > 0)
                ValidateEntityStatus();
            // The default -1 skips the suspend check; only 0 or 1 enables it.
            if (Suspend == 0 || Suspend == 1)
                ValidateEntitySuspendStatus();
        }
        /// <summary>
        /// 单据状态校验
        /// </summary>
        public virtual void ValidateBillStatus()
        {

        }
        /// <summary>
        /// 单据作废状态校验
        /// </summary>
        public virtual void ValidateCancelStatus()
        {

        }
        /// <summary>
        ///单据体状态
        /// </summary>
        public virtual void ValidateEntityStatus()
        {

        }
        /// <summary>
        ///单据体挂起状态
        /// </summary>
        public virtual void ValidateEntitySuspendStatus()
        {

        }
        /// <summary>
        /// 构造单据类型缓存
        /// </summary>
        /// <param name="lstBillTypeId">单据类型集合</param>
        /// <returns>返回单据类型缓存</returns>
        /// <remarks>key值存放单据类型Id</remarks>
        protected virtual Dictionary<string, DynamicObject> CreateBillTypeDicCache(List<string> lstBillTypeId)
        {
            // Ids must be distinct, because Dictionary.Add throws ArgumentException on a repeated
            // id; an empty id list returns an empty dictionary without loading anything.
            Dictionary<string, DynamicObject> dicBillType = new Dictionary<string, DynamicObject>();
            if (ListUtils.IsEmpty(lstBillTypeId))
                return dicBillType;
            DynamicObject doBillType;
            foreach (string id in lstBillTypeId)
            {
                // Loads the MoBillTypeParaSetting parameters with one call per id, using the base
                // validator's Context rather than Ctx.
                doBillType = CommonFunction.BusinessDataService().LoadBillTypePara(this.Context, "MoBillTypeParaSetting", id, true);
                dicBillType.Add(id, doBillType);
            }
            return dicBillType;
        }
    }
}
