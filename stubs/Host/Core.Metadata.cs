// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class BusinessInfo
    {
        public Form Form { get; set; }

        public List<Entity> Entrys { get; set; } = new List<Entity>();

        public string MainOrgFieldKey { get; set; }

        public OrgField MainOrgField
        {
            get { return string.IsNullOrEmpty(this.MainOrgFieldKey) ? null : this.GetField(this.MainOrgFieldKey) as OrgField; }
        }

        public Form GetForm()
        {
            return this.Form;
        }

        public List<Field> GetFieldList()
        {
            return this.Entrys.SelectMany(e => e.Fields).ToList();
        }

        public Field GetField(string key)
        {
            return this.GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public BillNoField GetBillNoField()
        {
            return this.GetFieldList().OfType<BillNoField>().FirstOrDefault();
        }

        public Entity GetEntity(int index)
        {
            return this.Entrys[index];
        }

        public Entity GetEntity(string key)
        {
            return this.Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public EntryEntity GetEntryEntity(string key)
        {
            return this.GetEntity(key) as EntryEntity;
        }

        public BusinessInfo GetSubBusinessInfo(List<string> fieldKeys)
        {
            return StandIn.FormFiles.GetSubBusinessInfo(this, fieldKeys);
        }

        // The head entity's type: the type of a whole bill.
        public DynamicObjectType GetDynamicObjectType()
        {
            Entity head = this.Entrys.OfType<HeadEntity>().FirstOrDefault() ?? this.Entrys.FirstOrDefault();
            return head == null ? null : head.DynamicObjectType;
        }
    }

    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }

    public interface IDataRow
    {
        bool ColumnContains(string fieldName);

        object this[string fieldName] { get; }
    }

    public class OQLFilter : List<OQLFilterHeadEntityItem>
    {
    }

    public class OQLFilterHeadEntityItem
    {
        public string FilterString { get; set; }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            this.Key = key;
        }

        public string Key { get; set; }

        public static List<SelectorItemInfo> CreateItems(string keys)
        {
            return keys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => new SelectorItemInfo(k))
                .ToList();
        }
    }
}
