// Stand-in for the host platform: the material auxiliary-property service, answered from the database.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;

namespace StandIn
{
    public class FlexService : IFlexService
    {
        // Organization id -> auxiliary property id -> the key of the field that holds the property's value
        // on BD_FLEXSITEMDETAILV, from the host table T_BD_AUXPROPFLEX.
        public Dictionary<long, Dictionary<long, string>> GetAuxPropIdInAllOrgs(Context ctx)
        {
            Dictionary<long, Dictionary<long, string>> result = new Dictionary<long, Dictionary<long, string>>();
            using (IDataReader reader = DBUtils.ExecuteReader(ctx, "SELECT FUSEORGID, FAUXPROPID, FFLEXNUMBER FROM T_BD_AUXPROPFLEX"))
            {
                while (reader.Read())
                {
                    long orgId = Convert.ToInt64(reader.GetValue(0));
                    Dictionary<long, string> properties;
                    if (!result.TryGetValue(orgId, out properties))
                    {
                        properties = new Dictionary<long, string>();
                        result[orgId] = properties;
                    }
                    properties[Convert.ToInt64(reader.GetValue(1))] = Convert.ToString(reader.GetValue(2));
                }
            }
            return result;
        }
    }
}
