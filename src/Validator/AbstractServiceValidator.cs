/*
 * Provides the shared base for these validators: Validate records the form name, operation number,
 * localized operation name, validation context, entity array and server context, and derived
 * validators call base.Validate first and then read that state. GetBillDataObject climbs from any
 * entity to its head object, and GetPkValue reads the head's Id from it. AddErrorInfo turns a set
 * of entities plus field keys into serious errors, with one caller-supplied message per entity.
 * The three status helpers map enum lists to localized labels, which derived classes put into
 * their error texts.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.Core.MFG.EntityHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Enu_BillStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_BillStatus;
using Enu_CancelStatus = Kingdee.BOS.Core.Enums.BOSEnums.Enu_CancelStatus;
using Enu_MOREQ_Status = Kingdee.K3.Core.MFG.EnumConst.Enums.Enu_MOREQ_Status;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 通用服务端校验器【切勿改动】
    /// 抽象出来，用于放置一些属性和通用方法。
    /// 再根据需求新增及封装子类。
    /// </summary>
    public abstract class AbstractServiceValidator : AbstractValidator
    {
        /// <summary>
        /// 单据类型标识
        /// </summary>
        protected string BillName { get; set; }

        /// <summary>
        /// 操作标识
        /// </summary>
        protected string OperationName { get; set; }

        /// <summary>
        /// 操作编号
        /// </summary>
        protected string OperationNumber { get; set; }

        /// <summary>
        /// 表单操作选项
        /// </summary>
        public OperateOption Option { get; set; }
        /// <summary>
		/// 获取单据主键字段值
		/// </summary>
		/// <typeparam name="T">主键字段值的类型</typeparam>
		/// <param name="dataEntity">数据包实体</param>
		/// <param name="defValue">默认值</param>
		/// <returns>主键字段值</returns>
		public virtual T GetPkValue<T>(ExtendedDataEntity dataEntity, T defValue)
        {
            // Reads Id from the head rather than from the given entity, so a row entity yields its
            // bill's key; when no head DynamicObject is found, defValue is returned.
            DynamicObject doHead = this.GetBillDataObject(dataEntity);
            if (doHead == null)
                return defValue;
            return doHead.GetDynamicObjectItemValue<T>("Id", defValue);
        }

        /// <summary>
        /// 获取单据表头对象
        /// </summary>
        /// <param name="dataEntity">数据包实体</param>
        /// <returns>单据表头对象</returns>
        public virtual DynamicObject GetBillDataObject(ExtendedDataEntity dataEntity)
        {
            // Starts at the entity itself, so an entity with no parent is its own head.
            DynamicObject o = dataEntity.DataEntity;
            do
            {
                if (o.Parent == null)
                    break;
                // If Parent is not a DynamicObject the as-cast gives null, the loop ends and the
                // method returns null instead of a head.
                o = o.Parent as DynamicObject;
            } while (o != null);
            return o;
        }

        /// <summary>
        /// 当前校验上下文
        /// </summary>
        protected ValidateContext vContext { get; set; }

        /// <summary>
        /// 当前操作的单据集合
        /// </summary>
        protected ExtendedDataEntity[] curDataEntities { get; set; }

        /// <summary>
        /// 上下文
        /// </summary>
        protected Context Ctx { get; set; }

        /// <summary>
        /// 通用校验入口
        /// 包含基础数据初始化。
        /// </summary>
        /// <param name="dataEntities">数据集合</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">服务端上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // Sets the state that every derived override reads after calling base.Validate:
            // BillName, OperationNumber, OperationName, vContext, curDataEntities and Ctx.
            this.BillName = validateContext.BusinessInfo.GetForm().Name;
            FormOperation fo = validateContext.BusinessInfo.GetForm().GetOperation(validateContext.OperationNumber);
            this.OperationNumber = validateContext.OperationNumber;
            // The operation's display text is picked for the current user's locale through its
            // LCID.
            this.OperationName = fo.OperationName[ctx.UserLocale.LCID];
            this.vContext = validateContext;
            this.curDataEntities = dataEntities;
            this.Ctx = ctx;
        }

        /// <summary>
        /// 添加错误提示信息信息
        /// </summary>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="dataInfo">错误信息包实体 属性名称、类型等与实际属性明细定义</param>
        /// <param name="lstErrorKey">属性标识集合【显示的错误属性依次为标识的顺序】</param>
        /// <param name="getErrorMsg">错误信息委托</param>
        public void AddErrorInfo(ValidateContext validateContext
            , IEnumerable<ExtendedDataEntity> dataInfo, List<string> lstErrorKey, Func<ExtendedDataEntity, string> getErrorMsg)
        {
            // Nothing is reported when the entities or the field keys are null or empty.
            if (dataInfo == null || dataInfo.Count() <= 0 || lstErrorKey == null || lstErrorKey.Count() <= 0)
                return;

            string errorData;
            string strMsg;
            foreach (ExtendedDataEntity info in dataInfo)
            {
                // Builds the display names of the form fields whose keys match any entry of
                // lstErrorKey, compared case-insensitively, joined by commas in the form's
                // field-list order; e.g. keys fqty and FPRICE on fields named Qty and Price give
                // "Qty,Price", and keys that match no field add nothing.
                errorData = ",";
                errorData = string.Join(errorData, from w in validateContext.BusinessInfo.GetFieldList()
                                                   where lstErrorKey.Where(k => k.ToUpperInvariant() == w.Key.ToUpperInvariant()).FirstOrDefault() != null
                                                   select w.Name);
                // The delegate is called once per entity, so each row can get its own message
                // text.
                strMsg = getErrorMsg(info);
                // Each error is serious, keyed by the comma-joined keys and the entity's own id;
                // the source name is the declaring type of this method, so every subclass reports
                // this base class's full name.
                validateContext.AddError(info,
                    new ValidationErrorInfo(string.Join(",", lstErrorKey),
                        info.DataEntity.GetDynamicObjectItemValue<long>("id", 0).ToString(),
                        info.DataEntityIndex,
                        info.RowIndex,
                        MethodBase.GetCurrentMethod().DeclaringType.FullName,
                        strMsg, errorData, ErrorLevel.SerioursError));
            }
        }

        /// <summary>
        /// 单据状态转换
        /// </summary>
        /// <param name="billStatus">状态集合</param>
        /// <returns>单据状态集合</returns>
        protected List<string> GetBillStatusMsg(List<Enu_BillStatus> billStatus)
        {
            // Labels come out in the fixed order of the checks below, not the order of the input;
            // a repeated status gives one label, unlisted values add nothing and null yields an
            // empty list.
            List<string> tmpStatusMsg = new List<string>();
            if (billStatus != null)
            {
                if (billStatus.Contains(Enu_BillStatus.TempSave))
                    tmpStatusMsg.Add(ResManager.LoadKDString("暂存", "004075030003769", SubSystemType.SCM));
                if (billStatus.Contains(Enu_BillStatus.Added))
                    tmpStatusMsg.Add(ResManager.LoadKDString("创建", "004075030003772", SubSystemType.SCM));
                if (billStatus.Contains(Enu_BillStatus.Auditting))
                    tmpStatusMsg.Add(ResManager.LoadKDString("审核中", "004075030003775", SubSystemType.SCM));
                if (billStatus.Contains(Enu_BillStatus.Approved))
                    tmpStatusMsg.Add(ResManager.LoadKDString("审核", "004075030003778", SubSystemType.SCM));
                if (billStatus.Contains(Enu_BillStatus.ReApproved))
                    tmpStatusMsg.Add(ResManager.LoadKDString("重新审核", "004075030003781", SubSystemType.SCM));
            }
            return tmpStatusMsg;
        }

        /// <summary>
        /// 单据状态转换[作废状态]
        /// </summary>
        /// <param name="billCancelStatus">作废状态集合</param>
        /// <returns>单据作废状态集合</returns>
        protected List<string> GetBillCancelStatusMsg(List<Enu_CancelStatus> billCancelStatus)
        {
            // Follows the same rules as GetBillStatusMsg: fixed order, one label per listed value,
            // empty list for null.
            List<string> tmpStatusMsg = new List<string>();
            if (billCancelStatus != null)
            {
                if (billCancelStatus.Contains(Enu_CancelStatus.CanNotCanceled))
                    tmpStatusMsg.Add(ResManager.LoadKDString("未作废", "004075030003784", SubSystemType.SCM));
                if (billCancelStatus.Contains(Enu_CancelStatus.Canceled))
                    tmpStatusMsg.Add(ResManager.LoadKDString("已作废", "004075030003787", SubSystemType.SCM));
            }

            return tmpStatusMsg;
        }
        /// <summary>
        /// Maps production entry statuses to localized labels in the order of the checks below; a
        /// repeated status gives one label, and null or unlisted values give no label.
        /// </summary>
        protected List<string> GetMoEntityStatusMsg(List<Enu_MOREQ_Status> moEntityStatus)
        {
            List<string> tmpStatusMsg = new List<string>();
            if (moEntityStatus != null)
            {
                if (moEntityStatus.Contains(Enu_MOREQ_Status.PLANNED))
                    tmpStatusMsg.Add(ResManager.LoadKDString("计划", "004075030003790", SubSystemType.SCM));
                if (moEntityStatus.Contains(Enu_MOREQ_Status.CONFIRM))
                    tmpStatusMsg.Add(ResManager.LoadKDString("计划确认", "004075030003793", SubSystemType.SCM));
                if (moEntityStatus.Contains(Enu_MOREQ_Status.RELEASE))
                    tmpStatusMsg.Add(ResManager.LoadKDString("下达", "004075030003796", SubSystemType.SCM));
                if (moEntityStatus.Contains(Enu_MOREQ_Status.PROCESSING))
                    tmpStatusMsg.Add(ResManager.LoadKDString("开工", "004075030003799", SubSystemType.SCM));
                if (moEntityStatus.Contains(Enu_MOREQ_Status.FINISHED))
                    tmpStatusMsg.Add(ResManager.LoadKDString("结案", "004075030003802", SubSystemType.SCM));
                if (moEntityStatus.Contains(Enu_MOREQ_Status.CMPD))
                    tmpStatusMsg.Add(ResManager.LoadKDString("完工", "004075030003805", SubSystemType.SCM));
            }

            return tmpStatusMsg;
        }
    }
}
