// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.App.Data
{
    public static class DBUtils
    {
        public static int Execute(Context ctx, string sql)
        {
            throw new NotImplementedException();
        }

        public static int ExecuteWithNewCn(Context ctx, string sql, bool autoCommit)
        {
            throw new NotImplementedException();
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] paramList)
        {
            throw new NotImplementedException();
        }

        public static IDataReader ExecuteReader(Context ctx, string sql, params SqlParam[] paramList)
        {
            throw new NotImplementedException();
        }

        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, DynamicObjectType resultType = null, IDictionary<string, Type> columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList)
        {
            throw new NotImplementedException();
        }

        public static string CreateSessionTemplateTable(Context ctx, string tableName, string columns)
        {
            throw new NotImplementedException();
        }

        public static void CreateSessionTemplateTableIndex(Context ctx, string indexSql)
        {
            throw new NotImplementedException();
        }

        public static void DropSessionTemplateTable(Context ctx, string tableName)
        {
            throw new NotImplementedException();
        }

        public static void BulkInserts(Context ctx, DataTable table)
        {
            throw new NotImplementedException();
        }
    }

    public class SessionScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
