/*
 * Helpers that fill field values on a DynamicObject for base-data, lot, related flex-group and
 * assistant fields. Each setter decides whether the incoming value counts as set. If it does, the
 * setter loads the referenced object through LoadReferenceData, which calls
 * IViewService.LoadSingle with throw-on-not-found turned off, and writes both the object property
 * and the reference ID property. Otherwise it clears both properties. AddInfoField appends a field
 * only when the business info defines it, and GetReferenceData exposes the same loading logic
 * publicly.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Utils
{
    public static class FieldUtils
    {
        /// <summary>
        /// 将指定的字段加到List集合中(如果存在的话)
        /// </summary>
        /// <param name="lstfields"></param>
        /// <param name="info"></param>
        /// <param name="key"></param>
        public static void AddInfoField(this List<Field> lstfields, BusinessInfo info, string key)
        {
            // An unknown key leaves the list unchanged, so callers may pass optional keys.
            Field field = info.GetField(key);
            if (field != null)
            {
                lstfields.Add(field);
            }
        }

        /// <summary>
        /// 设置BaseDataField字段的动态值工具方法,避免因不同BaseDataField子类的FRefIDFieldName属性未赋值引发的空值异常
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="field"></param>
        /// <param name="data"></param>
        /// <param name="value"></param>
        public static void SetBaseDataFieldValue(Context ctx, BaseDataField field, DynamicObject data, object value)
        {
            long id = 0;
            // value must not be null, since ToString is called on it. A failed parse leaves id at
            // 0.
            long.TryParse(value.ToString(), out id);

            // The value counts as set when its text is longer than one character or parses to a
            // positive long. For example, "5" loads, "0" and "" clear, "AB" loads, and a single
            // "A" clears.
            if (value.ToString().Length > 1 || id > 0)
            {
                var referenceData = LoadReferenceData(ctx, field.RefFormDynamicObjectType, value);

                field.DynamicProperty.SetValue(data, referenceData);
                // The raw value, not the parsed id, is written, so string keys pass through
                // unchanged.
                field.RefIDDynamicProperty.SetValue(data, value);
            }
            else
            {
                field.DynamicProperty.SetValue(data, null);
                // The cleared state stores a null object and a reference ID of 0.
                field.RefIDDynamicProperty.SetValue(data, 0);
            }
        }

        /// <summary>
        /// 设置LotField批次字段的动态值工具方法
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="field"></param>
        /// <param name="data"></param>
        /// <param name="value"></param>
        public static void SetLotFieldValue(Context ctx, LotField field, DynamicObject data, long value)
        {
            // Only positive IDs load; 0 or a negative value clears the object, sets the ID to 0
            // and sets the text to "".
            if (value > 0)
            {
                var referenceData = LoadReferenceData(ctx, field.RefFormDynamicObjectType, value);
                // Throws if no lot is found, since referenceData is then null.
                string number = (string)field.GetRefPropertyValue(referenceData, field.NumberProperty.Key);
                field.DynamicProperty.SetValue(data, referenceData);
                field.RefIDDynamicProperty.SetValue(data, value);
                // The text property gets the lot number read from the loaded object, keeping the
                // text, ID and object consistent.
                field.TextDynamicProperty.SetValue(data, number);
            }
            else
            {
                field.DynamicProperty.SetValue(data, null);
                field.RefIDDynamicProperty.SetValue(data, 0);
                field.TextDynamicProperty.SetValue(data, "");
            }
        }


        /// <summary>
        /// 设置RelatedField联动基础资料字段的动态值工具方法
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="field"></param>
        /// <param name="data"></param>
        /// <param name="value"></param>
        public static void SetRelatedFieldValue(Context ctx, RelatedFlexGroupField field, DynamicObject data, long value)
        {
            // The object type comes from the field's own complex property type rather than from a
            // referenced form type.
            DynamicObjectType dtype = (DynamicObjectType)field.DynamicProperty.ComplexPropertyType;
            if (value > 0)
            {
                var referenceData = LoadReferenceData(ctx, dtype, value);

                field.DynamicProperty.SetValue(data, referenceData);
                field.RefIDDynamicProperty.SetValue(data, value);
            }
            else
            {
                // Clearing stores an empty DynamicObject of that type and a null ID, unlike the
                // other setters, which store a null object.
                field.DynamicProperty.SetValue(data, new DynamicObject(dtype));
                field.RefIDDynamicProperty.SetValue(data, null);
            }
        }

        /// <summary>
        /// 设置AssistantField辅助资料字段的动态值工具方法,避免因不同AssistantField子类的FRefIDFieldName属性未赋值引发的空值异常
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="field"></param>
        /// <param name="data"></param>
        /// <param name="value"></param>
        public static void SetAssistantFieldValue(Context ctx, AssistantField field, DynamicObject data, object value)
        {
            // Only length is checked here: a value must be longer than one character to load, so a
            // single-character value such as "5" is cleared.
            if (value.ToString().Length > 1)
            {
                var referenceData = LoadReferenceData(ctx, field.RefFormDynamicObjectType, value);

                field.DynamicProperty.SetValue(data, referenceData);
                field.RefIDDynamicProperty.SetValue(data, value);
            }
            else
            {
                field.DynamicProperty.SetValue(data, null);
                // The cleared reference ID is null here, not 0 as in SetBaseDataFieldValue.
                field.RefIDDynamicProperty.SetValue(data, null);
            }
        }

        private static DynamicObject LoadReferenceData(Context ctx, DynamicObjectType dt, object pkValue)
        {
            // Keys that ObjectUtils.IsEmptyPrimaryKey treats as empty return null without calling
            // the view service.
            if (ObjectUtils.IsEmptyPrimaryKey(pkValue))
            {
                return null;
            }
            else
            {
                OperateOption option = OperateOption.Create();
                // With throw-on-not-found disabled, a missing record does not raise from
                // LoadSingle, and the setters store whatever it yields.
                OperateOptionUtils.SetThrowExceptionWhenNotFind(option, false);

                var service = ServiceHelper.GetService<IViewService>();
                return service.LoadSingle(ctx, pkValue, dt, option);
            }
        }

        /// <summary>
        /// Duplicates LoadReferenceData for outside callers, so keep the two in step when changing
        /// the load options.
        /// </summary>
        public static DynamicObject GetReferenceData(Context ctx, DynamicObjectType dt, object pkValue)
        {
            if (ObjectUtils.IsEmptyPrimaryKey(pkValue))
            {
                return null;
            }
            else
            {
                OperateOption option = OperateOption.Create();
                OperateOptionUtils.SetThrowExceptionWhenNotFind(option, false);

                var service = ServiceHelper.GetService<IViewService>();
                return service.LoadSingle(ctx, pkValue, dt, option);
            }
        }
    }
}
