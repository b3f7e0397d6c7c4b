// Stand-in for the host platform: the database service, over the same database as DBUtils.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace StandIn
{
    public class DBService : IDBService
    {
        public DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, DynamicObjectType resultType = null, IDictionary<string, Type> columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            return DBUtils.ExecuteDynamicObject(ctx, sql, resultType, columnTypes, commandType, paramList);
        }
    }
}
