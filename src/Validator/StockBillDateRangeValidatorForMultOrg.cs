/*
 * Checks that each stock bill's business date falls within an allowed window around its creation
 * date, using the date-control settings of two organizations on the bill. Validate reads both
 * organization ids and both dates from each bill and adds an error when a date is missing.
 * Otherwise it calls CheckFDateRangeForMultOrg and turns any non-empty returned message into an
 * error for that bill. That method loads STK_StockParameter settings for both organizations,
 * merges their before and after day limits by taking the stricter one, and tests the date against
 * the resulting inclusive range.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;

namespace Kingdee.K3.SCM.App.Validator
{
    #region 库存单据提前录单期、事后补录期、创建日期校验--in,out,交补
    public class StockBillDateRangeValidatorForMultOrg : AbstractValidator
    {
        /// <summary>
        /// Property names of the two organization fields; Validate appends "_Id" to read their
        /// numeric ids.
        /// </summary>
        public string FOrganizationId { get; set; }

        public string FOrganizationOtherId { get; set; }

        /// <summary>
        /// 单据日期
        /// </summary>
        public string FDate { get; set; }
        /// <summary>
        /// Property name of the creation date, which anchors the allowed range.
        /// </summary>
        public string FCreateDate { get; set; }

        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            string emptyFDataDateMsg = ResManager.LoadKDString("未获取到单据头的业务日期！", "001002000005375", SubSystemType.SCM);
            string emptyFCreateDateMsg = ResManager.LoadKDString("未获取到单据头的创建日期！", "001002000005376", SubSystemType.SCM);

            for (int i = 0; i < dataEntities.Length; ++i)
            {
                DynamicObject dataEntity = dataEntities[i].DataEntity;
                // A null id converts to 0, which CheckFDateRangeForMultOrg reports as a missing
                // main organization once date control is on.
                Int64 fOrganizationId = Convert.ToInt64(dataEntity[FOrganizationId + "_Id"]);
                Int64 fOrganizationOtherId = Convert.ToInt64(dataEntity[FOrganizationOtherId + "_Id"]);

                // Each failing branch ends with continue, so a bill gets at most one error and is
                // never range-checked without both dates.
                if (dataEntity[FDate] == null)
                {
                    ValidationErrorInfo errInfo = new ValidationErrorInfo(
                                            "",
                                            dataEntities[i].DataEntity["Id"].ToString(),
                                            dataEntities[i].DataEntityIndex,
                                            0,
                                            "StockBillDateRangeValidator",
                                            emptyFDataDateMsg,
                                            "",
                                            ErrorLevel.Error);
                    validateContext.AddError(dataEntity, errInfo);
                    continue;
                }

                DateTime fDate = Convert.ToDateTime(dataEntity[FDate]);

                if (dataEntity[FCreateDate] == null)
                {
                    ValidationErrorInfo errInfo = new ValidationErrorInfo(
                                            "",
                                            dataEntities[i].DataEntity["Id"].ToString(),
                                            dataEntities[i].DataEntityIndex,
                                            0,
                                            "StockBillDateRangeValidator",
                                            emptyFCreateDateMsg,
                                            "",
                                            ErrorLevel.Error);
                    validateContext.AddError(dataEntity, errInfo);
                    continue;
                }

                DateTime fCreateDate = Convert.ToDateTime(dataEntity[FCreateDate]);

                string checkResult = CheckFDateRangeForMultOrg(ctx, fOrganizationId, fOrganizationOtherId, fDate, fCreateDate);
                if (!String.IsNullOrEmpty(checkResult))
                {
                    ValidationErrorInfo errInfo = new ValidationErrorInfo(
                                            "",
                                            dataEntities[i].DataEntity["Id"].ToString(),
                                            dataEntities[i].DataEntityIndex,
                                            0,
                                            "StockBillDateRangeValidator",
                                            checkResult,
                                            "",
                                            ErrorLevel.Error);
                    validateContext.AddError(dataEntity, errInfo);
                }
            }
        }


        /// <summary>
        /// Returns an empty string when the date passes or when neither organization enables date
        /// control, and otherwise the message to show. The main organization id is checked only
        /// after the enable flags, so a missing one is reported only when at least one organization
        /// has control on.
        /// </summary>
        public string CheckFDateRangeForMultOrg(Context ctx, Int64 orgId, Int64 orgOtherId, DateTime fDate, DateTime fCreateDate)
        {
            ICommonService srv = ServiceHelper.GetService<Kingdee.K3.SCM.Contracts.ICommonService>();
            object FStockEnableDateControl = srv.GetSystemProfile(ctx, orgId, "STK_StockParameter", "EnableDateControl", false);
            object FStockOtherEnableDateControl = srv.GetSystemProfile(ctx, orgOtherId, "STK_StockParameter", "EnableDateControl", false);
            bool FEnableDateControl = false;
            bool FOtherEnableDateControl = false;

            //控制信息
            if (FStockEnableDateControl != null && Convert.ToBoolean(FStockEnableDateControl) == true)
            {
                FEnableDateControl = true;
            }
            if (FStockOtherEnableDateControl != null && Convert.ToBoolean(FStockOtherEnableDateControl) == true)
            {
                FOtherEnableDateControl = true;
            }
            if (FEnableDateControl == false && FOtherEnableDateControl == false)
            {
                return "";
            }
            if (orgId <= 0)
            {
                return ResManager.LoadKDString("未获取到单据头的主业务组织！", "004001000024550", SubSystemType.SCM);
            }

            //获取可录入期限信息
            object FOrgAllowBeforeDays = srv.GetSystemProfile(ctx, orgId, "STK_StockParameter", "AllowBeforeDays", false);
            object FOrgAllowAfterDays = srv.GetSystemProfile(ctx, orgId, "STK_StockParameter", "AllowAfterDays", false);
            object FOrgOtherAllowBeforeDays = srv.GetSystemProfile(ctx, orgOtherId, "STK_StockParameter", "AllowBeforeDays", false);
            object FOrgOtherAllowAfterDays = srv.GetSystemProfile(ctx, orgOtherId, "STK_StockParameter", "AllowAfterDays", false);

            // -1 remains for an organization whose control is off or whose setting is missing or
            // negative.
            Int64 AllowBeforeDays = -1;
            Int64 AllowAfterDays = -1;
            Int64 OtherAllowBeforeDays = -1;
            Int64 OtherAllowAfterDays = -1;
            if (FEnableDateControl && FOrgAllowBeforeDays != null && Convert.ToInt64(FOrgAllowBeforeDays) >= 0)
            {
                AllowBeforeDays = Convert.ToInt64(FOrgAllowBeforeDays);
            }
            if (FOtherEnableDateControl && FOrgOtherAllowBeforeDays != null && Convert.ToInt64(FOrgOtherAllowBeforeDays) >= 0)
            {
                OtherAllowBeforeDays = Convert.ToInt64(FOrgOtherAllowBeforeDays);
            }

            //取其中日期范围较小的
            if (FOtherEnableDateControl)
            {
                // Picks the smaller non-negative limit of the two organizations. Example: main 3
                // and other 5 give 3; main -1 and other 5 give 5; both -1 stay -1. When the other
                // organization's control is off, the main value is kept unchanged.
                AllowBeforeDays = ((AllowBeforeDays >= 0 && (OtherAllowBeforeDays < 0 || AllowBeforeDays < OtherAllowBeforeDays)) ? AllowBeforeDays : OtherAllowBeforeDays);
            }
            if (FEnableDateControl && FOrgAllowAfterDays != null && Convert.ToInt64(FOrgAllowAfterDays) >= 0)
            {
                AllowAfterDays = Convert.ToInt64(FOrgAllowAfterDays);
            }
            if (FOtherEnableDateControl && FOrgOtherAllowAfterDays != null && Convert.ToInt64(FOrgOtherAllowAfterDays) >= 0)
            {
                OtherAllowAfterDays = Convert.ToInt64(FOrgOtherAllowAfterDays);
            }

            //取其中日期范围较小的
            if (FOtherEnableDateControl)
            {
                AllowAfterDays = ((AllowAfterDays >= 0 && (OtherAllowAfterDays < 0 || AllowAfterDays < OtherAllowAfterDays)) ? AllowAfterDays : OtherAllowAfterDays);
            }

            //校验可录入期限
            DateTime check_fDate = fDate.Date;
            DateTime check_fCreateDate = fCreateDate.Date;
            DateTime check_minDate = check_fCreateDate.AddDays(-AllowAfterDays);
            DateTime check_maxDate = check_fCreateDate.AddDays(AllowBeforeDays);

            // Placeholders: {0} business date, {1} earliest allowed date, {2} creation date, {3}
            // after days, {4} latest allowed date, {5} before days. The message is built even when
            // the date passes.
            string promptMsg = ResManager.LoadKDString("业务日期{0}需满足：{1}（创建日期{2}-事后补录期限天数{3}）<=业务日期<={4}（创建日期{2}+提前录单期限天数{5}）", "004076000024548", SubSystemType.SCM);
            promptMsg = string.Format(promptMsg, check_fDate.ToShortDateString(), check_minDate.ToShortDateString(), check_fCreateDate.ToShortDateString(), AllowAfterDays, check_maxDate.ToShortDateString(), AllowBeforeDays);

            if (check_fDate >= check_minDate && check_fDate <= check_maxDate)
            {
                return "";
            }
            else
            {
                return promptMsg;
            }
        }
    }
    #endregion
}
