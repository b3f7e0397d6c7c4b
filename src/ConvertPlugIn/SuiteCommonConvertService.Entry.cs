/*
 * Creates a fresh row of a target entity's data type and fills it from the defaults declared on
 * the target form's fields of that entity. Reference defaults are resolved with the service's
 * Context.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.App.Utils;
using System.Linq;

namespace Kingdee.K3.SCM.App.ConvertPlugIn
{
    public partial class SuiteCommonConvertService
    {
        //按目标单分录的数据类型新建一行，并填入元数据给出的字段默认值。
        private DynamicObject CreateTargBillDefaultEntryData(BusinessInfo targetBusinessInfo, Entity entity)
        {
            DynamicObject entryData = new DynamicObject(entity.DynamicObjectType);
            // Fields are matched to the entity by key without regard to case; fields of other
            // entities are ignored.
            foreach (Field field in targetBusinessInfo.GetFieldList().Where(n => StringUtils.EqualsIgnoreCase(n.EntityKey, entity.Key)))
            {
                object defaultValue = field.DefaultValue;
                // Fields without a dynamic property have nowhere to store a value. Null, empty or
                // whitespace defaults are skipped too, so those properties are not set here.
                if (field.DynamicProperty == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(defaultValue))
                {
                    continue;
                }
                // Reference fields also get the referenced data loaded along with the id.
                if (field is AssistantField assistantField)
                {
                    FieldUtils.SetAssistantFieldValue(this.Context, assistantField, entryData, defaultValue);
                }
                else if (field is BaseDataField baseDataField)
                {
                    FieldUtils.SetBaseDataFieldValue(this.Context, baseDataField, entryData, defaultValue);
                }
                else
                {
                    // Any other field takes the default value as it is, with no conversion.
                    field.DynamicProperty.SetValue(entryData, defaultValue);
                }
            }
            return entryData;
        }
    }
}
