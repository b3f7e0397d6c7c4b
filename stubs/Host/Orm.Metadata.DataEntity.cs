// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            this.Name = name;
            this.Properties = new KeyedCollectionBase<string, DynamicProperty>(p => p.Name, StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; set; }

        public KeyedCollectionBase<string, DynamicProperty> Properties { get; private set; }
    }

    public class DynamicMetadata
    {
        public string Name { get; set; }
    }

    public class DynamicProperty : DynamicMetadata
    {
        // propertyType is the value's type: typeof(DynamicObject) for a reference or sub-object,
        // typeof(DynamicObjectCollection) for an entry; complexPropertyType is then the type of
        // the referenced object or of the entry's rows.
        public DynamicProperty(string name, Type propertyType, DynamicObjectType complexPropertyType = null)
        {
            this.Name = name;
            this.PropertyType = propertyType;
            this.ComplexPropertyType = complexPropertyType;
        }

        public Type PropertyType { get; set; }

        public DynamicObjectType ComplexPropertyType { get; set; }

        public T GetValue<T>(DynamicObject dataEntity)
        {
            object value = dataEntity[this];
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            return ObjectUtils.ConvertTo<T>(value);
        }

        public object GetValueFast(DynamicObject dataEntity)
        {
            return dataEntity[this];
        }

        public void SetValue(DynamicObject dataEntity, object value)
        {
            dataEntity[this] = value;
        }
    }
}
