// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }

        public LocaleValue Name { get; set; }

        public string PropertyName { get; set; }

        public string FieldName { get; set; }

        public string TableName { get; set; }

        public string EntityKey { get; set; }

        public Entity Entity { get; set; }

        public DynamicProperty DynamicProperty { get; set; }

        public object DefaultValue { get; set; }

        // The type of the field's own value (not used for reference fields).
        internal Type ValueType { get; set; }

        public object GetFieldValue(DynamicObject dataObject)
        {
            return dataObject[this.PropertyName];
        }

        internal Field Clone()
        {
            return (Field)this.MemberwiseClone();
        }
    }

    public class LookUpObject
    {
        public string FormId { get; set; }
    }

    public class BaseDataField : Field
    {
        public LookUpObject LookUpObject { get; set; }

        public string SrcDisplayFieldName { get; set; }

        public DynamicProperty RefIDDynamicProperty { get; set; }

        public DynamicObjectType RefFormDynamicObjectType { get; set; }
    }

    public class OrgField : BaseDataField
    {
        public string OrgFuncs { get; set; }

        public string OrgBizRel { get; set; }

        public string OrgBizRelField { get; set; }

        public string OrgBizRelWay { get; set; }
    }

    public class LotField : BaseDataField
    {
        public DynamicProperty TextDynamicProperty { get; set; }

        public Field NumberProperty { get; set; }

        // key is a field key of the referenced form (or a property name of the referenced object).
        public object GetRefPropertyValue(DynamicObject refObject, string key)
        {
            FormMetadata refForm = this.LookUpObject == null ? null : StandIn.FormFiles.Load(this.LookUpObject.FormId);
            Field refField = refForm == null ? null : refForm.BusinessInfo.GetField(key);
            return refObject[refField == null ? key : refField.PropertyName];
        }
    }

    public class AssistantField : BaseDataField
    {
    }

    public class RelatedFlexGroupField : BaseDataField
    {
    }

    public class SourceBillTypeField : Field
    {
    }

    public class DecimalField : Field
    {
    }

    public class AmountField : DecimalField
    {
        public Field ControlField { get; set; }
    }

    public class BillNoField : Field
    {
    }

    public class MulAssistantField : AssistantField
    {
    }

    public class MulBaseDataField : BaseDataField
    {
    }

    public class PriceField : DecimalField
    {
        public Field ControlField { get; set; }
    }

    public class ProxyField : Field
    {
    }

    public class QtyField : DecimalField
    {
        public Field ControlField { get; set; }
    }
}
