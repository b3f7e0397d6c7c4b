// Stand-in for the host platform: bill-type parameters, read from the parameter form's own table.
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    // The parameters of a bill type are the head row of the parameter form (a form file) whose primary key
    // is the bill type's id; null when the form has no such row. Each call reads the table (no cache).
    public class BusinessDataService : IBusinessDataService
    {
        public DynamicObject LoadBillTypePara(Context ctx, string paraFormId, string billTypeId, bool useCache)
        {
            FormMetadata metadata = FormFiles.Load(paraFormId);
            if (metadata == null)
            {
                throw new InvalidOperationException("The parameter form " + paraFormId + " has no form file in " + FormFiles.Folder + ".");
            }
            if (string.IsNullOrWhiteSpace(billTypeId))
            {
                return null;
            }
            return Services.Get<IViewService>().Load(ctx, new object[] { billTypeId }, metadata.BusinessInfo.GetDynamicObjectType()).FirstOrDefault();
        }
    }
}
