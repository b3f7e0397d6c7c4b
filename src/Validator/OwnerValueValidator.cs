/*
 * Checks that the owner types and owners on a bill's entry lines agree with its header, using
 * field keys supplied through the five string properties, which must be set before Validate runs.
 * For each bill, Validate reads the header owner type and owner id and the entry collection named
 * by EntryName. It first rejects the bill as a whole when its organisation-type lines carry more
 * than one owner, or when the header type is organisation and the line owner differs from the
 * header owner. It then rejects each line whose owner type differs from the header type, and
 * GetOwnerTypeName turns the type codes into localised names for that message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.BusinessRule;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Resource;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.K3.SCM.Core;
using Kingdee.BOS.Orm;
using System.Data;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.App.Core.PlugInProxy;
using Kingdee.K3.Core.SCM.PUR;
using Kingdee.BOS.Core.DependencyRules.RowModel;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata.FieldElement.Control.Filter;
using Kingdee.K3.Core.SCM.PUR.Parameter;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 货主转移单列表校验器
    /// </summary>
    public class OwnerValueValidator : AbstractServiceValidator //需要继承类AbstractServiceValidator
    {
        /// <summary>
        /// 表头的货主类型字段Key
        /// </summary>
        public string OwnerTypeIdHead { get; set; }

        /// <summary>
        /// 供应链标准的表头货主标识字段Key
        /// </summary>
        public string OwnerTypeId { get; set; }

        /// <summary>
        /// 表头的货主字段Key
        /// </summary>
        public string OwnerIdHead { get; set; }

        /// <summary>
        /// 供应链标准的表头货主字段Key
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// 货主转移单单据体名称
        /// </summary>
        public string EntryName { get; set; }

        /// <summary>
        /// 覆盖基类的Validate方法,处理校验逻辑
        /// </summary>
        /// <param name="dataEntities">表单数据包</param>
        /// <param name="validateContext">校验上下文，包含一些基础数据</param>
        /// <param name="ctx">Context</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // A null or empty batch returns without adding any error.
            if (dataEntities.IsNullOrEmpty() || dataEntities.Length == 0)
            {
                return;
            }

            // 定义提示语
            string errMsg = string.Empty;

            // Each bill is checked on its own, and every error it raises is tagged with that
            // bill's Id and BillNo.
            foreach (var ed in dataEntities)
            {
                DynamicObjectCollection entrys = ed[this.EntryName] as DynamicObjectCollection;
                string type = Convert.ToString(ed[this.OwnerTypeIdHead]);
                // Reference fields are read through the key plus "_Id", which holds the referenced
                // record's id, so owners are compared as long ids rather than as objects.
                long orgId = Convert.ToInt64(ed[this.OwnerIdHead + "_Id"]);

                // 根据零售模块要求，管理业务组织只能选择一个业务组织作为货主。
                // 当“货主类型=业务组织”时，两者不能不一致。
                List<long> owenrs = entrys.Where(p => StringUtils.EqualsIgnoreCase(Convert.ToString(p[this.OwnerTypeId]), "BD_OwnerOrg")).Select(p => Convert.ToInt64(p[this.OwnerId + "_Id"])).Distinct().ToList();
                // Two cases are rejected. In the first, lines of type BD_OwnerOrg carry more than
                // one owner. In the second, the header type is BD_OwnerOrg and the first line
                // owner differs from the header owner. With no BD_OwnerOrg lines there is no line
                // owner to differ.
                if ((owenrs != null && owenrs.Count > 1) || (StringUtils.EqualsIgnoreCase(type, "BD_OwnerOrg") && owenrs != null && owenrs.Count > 0 && owenrs.FirstOrDefault() != orgId))
                {
                    errMsg = ResManager.LoadKDString("货主类型=业务组织时，表头和表体的货主需要相同，否则不允许保存。", "004107000033549", SubSystemType.SCM);
                    // This whole-bill error is raised at most once per bill, with both the row
                    // index and the row inner code passed as 0.
                    validateContext.AddError(null, new ValidationErrorInfo(
                        string.Empty, //// 校验对象的Id，如果是单据的校验可以为空
                        Convert.ToString(ed["Id"]),  ////数据包Id
                        0, ////数据包行索引，如果是整单的校验填：-1
                        0, //// 数据包行内码，如果是整单的校验或是单据体整行校验填：-1
                        "StockOwner001", ////错误编码,用来定位错误,错误编码相同的错误在一个单据体是同一个错误
                        errMsg, ////错误信息
                        ed.BillNo, ////错误引入字段的标识
                        ErrorLevel.Error));	 ////错误等级

                    // errMsg is cleared after each report so that the next error builds its own
                    // text.
                    errMsg = string.Empty;
                }
                // A bill without lines has nothing for the per-line type check, so it moves on to
                // the next bill.
                if ((entrys == null || entrys.Count == 0))
                {
                    continue;
                }
                foreach (DynamicObject row in entrys)
                {
                    /// 校验货主和货主类型
                    if (!Convert.ToString(row[this.OwnerTypeId]).Equals(type))
                    {    //// 返回错误信息
                        // The placeholders are filled with the line's Seq, the line's type name
                        // and the header's type name.
                        errMsg = string.Format(ResManager.LoadKDString("第{0}行的货主类型“{1}”与表头的货主类型“{2}”不一致，保存不成功。", "004107000033381", SubSystemType.SCM), Convert.ToString(row["Seq"]), GetOwnerTypeName(Convert.ToString(row[this.OwnerTypeId])), GetOwnerTypeName(type)); //// %1行的货主类型%2与表头的货主类型%3不一致，保存不成功。
                        validateContext.AddError(null, new ValidationErrorInfo(
                            string.Empty, //// 校验对象的Id，如果是单据的校验可以为空
                            Convert.ToString(ed["Id"]),  ////数据包Id
                            0, ////数据包行索引，如果是整单的校验填：-1
                            0, //// 数据包行内码，如果是整单的校验或是单据体整行校验填：-1
                            "StockOwner002", ////错误编码,用来定位错误,错误编码相同的错误在一个单据体是同一个错误
                            errMsg, ////错误信息
                            ed.BillNo, ////错误引入字段的标识
                            ErrorLevel.Error));	 ////错误等级

                        errMsg = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// 获取货主类型描述
        /// </summary>
        /// <param name="OwnerType"></param>
        /// <returns></returns>
        private string GetOwnerTypeName(string OwnerType)
        {
            string result = string.Empty;
            // Only the three known owner type codes map to localised names; any other value,
            // including null or empty, yields a single space so that the message still formats.
            switch (Convert.ToString(OwnerType))
            {
                case "BD_OwnerOrg":
                    result = ResManager.LoadKDString("业务组织", "004107000033382", SubSystemType.SCM);// 业务组织
                    break;
                case "BD_Supplier":
                    result = ResManager.LoadKDString("供应商", "004107000033383", SubSystemType.SCM);// 供应商
                    break;
                case "BD_Customer":
                    result = ResManager.LoadKDString("客户", "004107000033384", SubSystemType.SCM);// 客户
                    break;
                default:
                    result = " ";
                    break;
            }
            return result;
        }
    }
}
