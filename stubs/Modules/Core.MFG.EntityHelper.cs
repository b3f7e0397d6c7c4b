// Stand-in for the manufacturing module: only the members the project calls.
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.K3.Core.MFG.EntityHelper
{
    public static class DynamicObjectExtension
    {
        public static T GetDynamicObjectItemValue<T>(this DynamicObject obj, string propertyName, T defValue)
        {
            if (obj == null || obj.DynamicObjectType == null || !obj.DynamicObjectType.Properties.ContainsKey(propertyName))
            {
                return defValue;
            }
            object value = obj[propertyName];
            return value == null || value is DBNull ? defValue : ObjectUtils.ConvertTo<T>(value);
        }

        public static T GetDynamicValue<T>(this DynamicObject obj, string propertyName, T defValue)
        {
            return obj.GetDynamicObjectItemValue<T>(propertyName, defValue);
        }
    }
}
