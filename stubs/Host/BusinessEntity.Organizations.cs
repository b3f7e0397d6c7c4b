// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.BusinessEntity.Organizations
{
    public class Organization
    {
        // The row comes from the ORG_Organizations form, whose FOrgFunctions field has the property OrgFunctions.
        public Organization(DynamicObject dataEntity)
        {
            this.OrgFunctions = DynamicObjectUtils.Contains(dataEntity, "OrgFunctions") ? Convert.ToString(dataEntity["OrgFunctions"]) : null;
        }

        public string OrgFunctions { get; set; }
    }
}
