/*
 * Supplies report data to the warning service. The warn condition's filter string drives a system
 * report query, and the resulting table is attached to the warn message.
 */
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Warn;
using Kingdee.BOS.Core.Warn.PlugIn;
using Kingdee.BOS.Core.Warn.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System.ComponentModel;
using System.Data;

namespace Kingdee.K3.SCM.App.Warn
{
    [Description("报表预警数据提供插件")]
    public class RptWarnServicePlugIn : AbstractWarnServicePlugIn
    {

        public override void ExcuteWarnParse(ExcuteWarnParseEventArgs e)
        {
            e.WarnMessage.WarnObjectSysReportData = this.LoadReportData(this.WarnDataSourceBusinessInfo, e.WarnCondition.FilterString);
        }

        /// <summary>
        /// Builds report parameters that match the form's report mode, starting at row 0 with end
        /// row -1. It adds an empty custom filter object typed from the form's filter object, or
        /// from BOS_CommonFilter when the form names none. DealCustomerFiler can then fill that
        /// filter before the report service runs.
        /// </summary>
        public DataTable LoadReportData(BusinessInfo info, string filterString)
        {
            RptParams rptParams = this.CreateRptParams(info.GetForm().ModeTypeSubId);
            rptParams.FormId = info.GetForm().Id;
            rptParams.EndRow = -1;
            rptParams.StartRow = 0;
            rptParams.FilterParameter = new FilterParameter(filterString, null);
            string filterFormId = info.GetForm().FilterObject;
            if (StringUtils.IsEmpty(filterFormId))
            {
                filterFormId = "BOS_CommonFilter";
            }
            rptParams.FilterParameter.CustomFilter = new DynamicObject(this.GetFormMetadata(filterFormId).BusinessInfo.GetDynamicObjectType());
            this.DealCustomerFiler(rptParams.FilterParameter.CustomFilter);
            ISysReportService service = ServiceHelper.GetService<ISysReportService>();
            return service.GetData(base.Context, info, rptParams, true);
        }

        /// <summary>
        /// Empty hook; subclasses can override it to set values on the custom filter before the
        /// query runs.
        /// </summary>
        public virtual void DealCustomerFiler(DynamicObject customFilter)
        {
        }
        private RptParams CreateRptParams(int modeTypeSubId)
        {
            // Mode 902 gets MoveRptParams and 901 gets TreeRptParams; 900, 903 and every other
            // mode get plain RptParams.
            if (modeTypeSubId != 900 && modeTypeSubId != 903)
            {
                if (modeTypeSubId == 902)
                {
                    return new MoveRptParams();
                }
                if (modeTypeSubId != 901)
                {
                    return new RptParams();
                }
                return new TreeRptParams();
            }
            return new RptParams();
        }
        private FormMetadata GetFormMetadata(string formid)
        {
            return ServiceHelper.GetService<IMetaDataService>().Load(base.Context, formid, true) as FormMetadata;
        }
    }
}
