/*
 * Reads field values and entity rows from bill data by resolving a field key through the business
 * metadata to the entity key or property name that holds it. A key the metadata cannot resolve
 * raises KDException, while the methods that check for a blank key return null for one. The
 * set-based GetValue finds the field's entity rows through GetFieldDataEntities and reads only the
 * first of them. ValidateFilterExpression evaluates a condition formula against one object with a
 * function library that is loaded once per database id and then reused from a static dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.SCM.App.Utils
{
	/// <summary>
	/// 表单数据读取类
	/// </summary>
	public static class FormDataReadUtil
	{
		/// <summary>
		/// 获取字段对应的数据实体
		/// </summary>
		/// <param name="info">单据元数据</param>
		/// <param name="dataEntitySet">表单数据容器</param>
		/// <param name="key">字段标识</param>
		/// <returns>返回的字段对应的数据实体</returns>
		public static ExtendedDataEntity[] GetFieldDataEntities(BusinessInfo info, ExtendedDataEntitySet dataEntitySet, string key)
		{
			// 取出字段对象
			Field field = info.GetField(key);
			// An unknown field is treated as an error, not an empty result, so callers never
			// receive null from this method.
			if (field == null)
				throw new KDException("", ResManager.LoadKDString("找不到字段对应关系实体键", "004001030001630", SubSystemType.SCM));
			// Rows are selected by the entity the field belongs to, so every row of that entity
			// comes back whatever the field holds.
			return dataEntitySet.FindByEntityKey(field.EntityKey);
		}

		/// <summary>
		/// 获取字段对应的数据实体的标识
		/// </summary>
		/// <param name="info">单据元数据</param>
		/// <param name="key">字段标识</param>
		/// <returns>返回的字段对应的数据实体的标识</returns>
		public static string GetFieldDataEntitiesId(BusinessInfo info, string key)
		{
			// 取出字段对象
			Field field = info.GetField(key);
			if (field == null)
				throw new KDException("", ResManager.LoadKDString("找不到字段对应关系实体键", "004001030001630", SubSystemType.SCM));
			return field.EntityKey;
		}

		/// <summary>
		/// 获取单据体数据表
		/// </summary>
		/// <param name="info">单据元数据</param>
		/// <param name="item">扩展数据实体</param>
		/// <param name="key">字段标识</param>
		/// <returns>返回单据体数据表</returns>
		public static DynamicObjectCollection GetLinkTable(BusinessInfo info, ExtendedDataEntity item, string key)
		{
			// A blank key returns null before the metadata is consulted, so an unset optional key
			// is not an error here.
			if (string.IsNullOrWhiteSpace(key))
				return null;
			// 取出字段对象
			Field field = info.GetField(key);
			if (field == null)
				throw new KDException("", ResManager.LoadKDString("找不到字段对应关系实体键", "004001030001630", SubSystemType.SCM));
			try
			{
				// The link collection is read from the property named by the entity key plus
				// "_Link", e.g. FEntity gives FEntity_Link; a missing property throws and is
				// turned into null, and a value that is not a collection also gives null through
				// the as cast.
				return item[field.EntityKey + "_Link"] as DynamicObjectCollection;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// 获取字段值
		/// </summary>
		/// <param name="info">单据元数据</param>
		/// <param name="key">字段标识</param>
		/// <param name="dyObj">数据实体动态对象</param>
		/// <returns>返回字段值</returns>
		public static object GetValue(BusinessInfo info, string key, ExtendedDataEntity dyObj)
		{
			if (string.IsNullOrWhiteSpace(key))
				return null;
			// 取出字段对象
			Field field = info.GetField(key);
			if (field == null)
				throw new KDException("", ResManager.LoadKDString("找不到字段对应关系实体键", "004001030001630", SubSystemType.SCM));
			// The object is indexed by the field's PropertyName, which may differ from the key the
			// caller passed.
			return dyObj[field.PropertyName];
		}

		/// <summary>
		/// 获取字段值,兼容实体里面有多行情况，此方法只返回首行
		/// </summary>
		/// <param name="info">单据元数据</param>
		/// <param name="key">字段标识</param>
		/// <param name="dataEntitySet">数据实体集合</param>
		/// <returns>返回字段值</returns>
		public static object GetValue(BusinessInfo info, string key, ExtendedDataEntitySet dataEntitySet)
		{
			if (string.IsNullOrWhiteSpace(key))
				return null;
			// 取出字段对象
			Field field = info.GetField(key);
			if (field == null)
				throw new KDException("", ResManager.LoadKDString("找不到字段对应关系实体键", "004001030001630", SubSystemType.SCM));
			// The key is resolved again inside GetFieldDataEntities, so a blank key only reaches
			// this point after the check above.
			ExtendedDataEntity[] dataEntities = GetFieldDataEntities(info, dataEntitySet, field.Key);
			// Only the first row's value is returned even when the entity has several rows; a null
			// or empty result gives null.
			if (dataEntities != null && dataEntities.Count() > 0)
				return GetValue(info, key, dataEntities[0]);
			else
				return null;
		}

		/// <summary>
		/// 加载返回表单数据（数据很大，慎用）
		/// </summary>
		/// <param name="info">单据元数据</param>
		/// <param name="dataEntity">动态对象</param>
		/// <returns>返回数据容器</returns>
		public static ExtendedDataEntitySet LoadExtendedData(BusinessInfo info, DynamicObject dataEntity)
		{
			ExtendedDataEntitySet extendedDataEntitySet = new ExtendedDataEntitySet();
			// Parse takes an array, so the single object is wrapped; the resulting set holds every
			// entity of the bill, which is why it can be large.
			DynamicObject[] dataEntities = new DynamicObject[] { dataEntity };
			extendedDataEntitySet.Parse(dataEntities, info);
			return extendedDataEntitySet;
		}

		/// <summary>
		/// 获取动态对象Id
		/// </summary>
		/// <param name="dynamicObject">动态对象</param>
		/// <param name="key">引用属性名称</param>
		/// <returns>Id数值</returns>
		public static long GetDynamicObjectId(DynamicObject dynamicObject, string key)
		{
			// A null object gives 0 instead of throwing, and Convert.ToInt64 also turns a null
			// property value into 0.
			if (dynamicObject == null)
				return 0;
			return Convert.ToInt64(dynamicObject[key]);
		}

		/// <summary>
		/// Resolves the key the same way as GetValue but hands back the property name, for callers
		/// that index objects themselves.
		/// </summary>
		internal static string GetPropertyName(BusinessInfo info, string key)
		{
			if (string.IsNullOrWhiteSpace(key))
				return null;
			// 取出字段对象
			Field field = info.GetField(key);
			if (field == null)
				throw new KDException("", ResManager.LoadKDString("找不到字段对应关系实体键", "004001030001630", SubSystemType.SCM));
			return field.PropertyName;
		}

		/// <summary>
		/// Cached per database id and never evicted; the dictionary is shared across calls, which may
		/// come at the same time, so it is a concurrent one.
		/// </summary>
		static ConcurrentDictionary<string, FunctionManage> _funcManageCache;
		/// <summary>
		/// 检查过滤单据数据的条件是否满足规则。
		/// </summary>
		/// <param name="ctx">上下文。</param>
		/// <param name="dataEntity">dynamic实体。</param>
		/// <param name="sFormula">条件规则表达式（非关系符的参数必须用[]括起来）。</param>
		/// <returns>满足过滤条件返回bool: true:满足，false:不满足。</returns>
		public static bool ValidateFilterExpression(Context ctx, BusinessInfo info, DynamicObject dataEntity, string sFormula)
		{
			bool result = false;
			// A null or empty formula counts as satisfied and returns true without loading any
			// function library.
			if (sFormula != null && sFormula.Length > 0)
			{
				FunctionManage funcManage = GetFunctionLib(ctx);
				result = ConditionParser.VerifyExpression(dataEntity, info, ctx, sFormula, funcManage);
			}
			else
			{
				return true;
			}
			return result;
		}

		/// <summary>
		/// Looks up the library by ctx.DBId, so contexts on different databases get separate
		/// libraries; on a miss it loads one from IFunctionService and stores it for later calls.
		/// </summary>
		private static FunctionManage GetFunctionLib(Context ctx)
		{
			if (_funcManageCache == null)
			{
				_funcManageCache = new ConcurrentDictionary<string, FunctionManage>();
			}

			FunctionManage funcManage = null;
			_funcManageCache.TryGetValue(ctx.DBId, out funcManage);
			if (funcManage == null)
			{
				IFunctionService svc = ServiceHelper.GetService<IFunctionService>();
				funcManage = svc.GetFunctionLib(ctx);
				// The indexer overwrites instead of adding, so if two calls miss at once the later
				// store simply replaces the earlier one.
				_funcManageCache[ctx.DBId] = funcManage;
			}
			return funcManage;
		}
	}
}
