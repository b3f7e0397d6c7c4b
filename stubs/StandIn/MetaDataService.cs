// Stand-in for the host platform: the metadata service, answered from the form files.
using Kingdee.BOS;
using Kingdee.BOS.Contracts;

namespace StandIn
{
    public class MetaDataService : IMetaDataService
    {
        // The FormMetadata of the form file; null when the folder has no file for the form.
        public object Load(Context ctx, string formId, bool loadBusinessInfo = true)
        {
            return FormFiles.Load(formId);
        }
    }
}
