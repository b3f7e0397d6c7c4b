// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Contracts
{
    public interface IBusinessDataService
    {
        DynamicObject LoadBillTypePara(Context ctx, string paraFormId, string billTypeId, bool useCache);
    }

    public interface IDBService
    {
        DynamicObjectCollection ExecuteDynamicObject(Context ctx, string sql, DynamicObjectType resultType = null, IDictionary<string, Type> columnTypes = null, CommandType commandType = CommandType.Text, params SqlParam[] paramList);
    }

    public interface IQueryService
    {
        DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList = null);
    }

    public interface IViewService
    {
        DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type);

        DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter);

        DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para);

        DynamicObject LoadSingle(Context ctx, object pkValue, DynamicObjectType type, OperateOption option = null);
    }

    public interface IMetaDataService
    {
        object Load(Context ctx, string formId, bool loadBusinessInfo = true);
    }

    public interface ISysReportService
    {
        DataTable GetData(Context ctx, BusinessInfo info, RptParams rptParams, bool loadAll);
    }

    public interface IBusinessFlowDataService
    {
        List<long> BillIsPush(Context ctx, string formId, string entityKey, Dictionary<long, List<long>> entryIds, Dictionary<string, int> exceptTargetTables);

        ReadInstDatasWithHisResult LoadInstDatasWithHis(Context ctx, ReadInstDatasWithHisArgs args);
    }

    public interface IFunctionService
    {
        FunctionManage GetFunctionLib(Context ctx);
    }

    // The material auxiliary-property service; the files reach it only through ServiceFactory.GetFlexService.
    public interface IFlexService
    {
        Dictionary<long, Dictionary<long, string>> GetAuxPropIdInAllOrgs(Context ctx);
    }

    // Resolves through the same registry as ServicesContainer (StandIn.Services).
    public static class ServiceFactory
    {
        public static T GetService<T>(Context ctx)
        {
            return StandIn.Services.Get<T>();
        }

        public static IMetaDataService GetMetaDataService(Context ctx)
        {
            return StandIn.Services.Get<IMetaDataService>();
        }

        public static IFlexService GetFlexService(Context ctx)
        {
            return StandIn.Services.Get<IFlexService>();
        }
    }
}
