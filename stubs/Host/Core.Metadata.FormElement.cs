// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class FormBusinessService
    {
        private readonly Dictionary<string, object> cacheData = new Dictionary<string, object>();

        public string ActionId { get; set; }

        public string PushClassName { get; set; }

        // The stand-in's own data for a push service: the entity whose rows it runs for and its condition.
        public string EntityKey { get; set; }

        public string Condition { get; set; }

        public bool TryGetCacheData<T>(string key, out T value)
        {
            if (this.cacheData.TryGetValue(key, out object data) && data is T typed)
            {
                value = typed;
                return true;
            }
            value = default(T);
            return false;
        }

        public void SetCacheData(string key, object value)
        {
            this.cacheData[key] = value;
        }
    }

    public class FormBusinessServiceType
    {
        public string Id { get; set; }

        public string PushClassName { get; set; }
    }

    public class FormOperation
    {
        public string Operation { get; set; }

        public LocaleValue OperationName { get; set; }
    }

    // The form element that BusinessInfo.GetForm() returns; the given files never name its type.
    public class Form
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string PkFieldName { get; set; }

        public int ModeTypeSubId { get; set; }

        public string FilterObject { get; set; }

        public LinkSet LinkSet { get; set; }

        public List<FormOperation> Operations { get; set; } = new List<FormOperation>();

        public FormOperation GetOperation(string operation)
        {
            return this.Operations.FirstOrDefault(o => string.Equals(o.Operation, operation, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class LinkSet
    {
        public List<LinkEntity> LinkEntitys { get; set; } = new List<LinkEntity>();
    }
}
