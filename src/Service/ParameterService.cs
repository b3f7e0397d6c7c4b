/*
 * Holds one instance method, GetAutoCloseDeliveryOrg, which returns a constant empty string
 * without reading any context or parameter.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.Contracts;


namespace Kingdee.K3.SCM.App.Service
{
    public class ParameterService
    {
        public string GetAutoCloseDeliveryOrg()
        {
            return "";
        }
    }
}
