/*
 * Rejects bills whose customer is frozen for the configured freeze type. Each entity that has the
 * custId field and a DocumentStatus of Z has its customer id read. A nonzero id is queried against
 * the customer extension table for a freeze-limit text containing freezeType. A match adds a
 * serious error tied to the entity's Id. billHeadOrm, freezeType and custId must all be set, or
 * nothing is checked.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 冻结客户校验
    /// </summary>
    [Description("判断单据上的客户是否已被冻结")]
    public class FreezeCustValidator : AbstractServiceValidator
    {
        /// <summary>
        /// 头对象标识
        /// </summary>
        /// <value>The bill head ORM.</value>
        public string billHeadOrm { get; set; }
        /// <summary>
        /// 冻结类型
        /// </summary>
        /// <value>The type of the freeze.</value>
        public string freezeType { get; set; }
        /// <summary>
        /// 客户标识
        /// </summary>
        /// <value>The cust identifier.</value>
        public string custId { get; set; }

        /// <summary>
        /// <inheritdoc/>
        /// </summary>
        /// <param name="dataEntities">数据集合</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">服务端上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // A null or empty entity array, or any unset field name, ends the check at once.
            if (dataEntities == null || dataEntities.Count() < 1
                || ObjectUtils.IsNullOrEmptyOrWhiteSpace(billHeadOrm)
                || ObjectUtils.IsNullOrEmptyOrWhiteSpace(freezeType) 
                || ObjectUtils.IsNullOrEmptyOrWhiteSpace(custId))
            
                return;

            string strDocStatus = "Z"; //If FDocumentStatus is C, not check.

            string sql;
            object objCustId;
            long longCustId;
            string fId;
            string strFreezeLimit;

            foreach (ExtendedDataEntity curDataEntity in dataEntities)
            {
                sql = "";
                // Entities whose type lacks the configured customer field are skipped.
                if (curDataEntity.DataEntity.DynamicObjectType.Properties.ContainsKey(custId))
                {
                    // Find FDocumentStatus Directly
                    strDocStatus = (DynamicObjectUtils.Contains(curDataEntity.DataEntity, "DocumentStatus")) ? Convert.ToString(curDataEntity.DataEntity["DocumentStatus"]) : "";

                    // DocumentStatus is read from the entity itself and is empty when absent, so
                    // only a Z status, compared case-insensitively, leads to the freeze query.
                    if (StringUtils.EqualsIgnoreCase(strDocStatus, "Z"))
                    {
                        objCustId = curDataEntity.DataEntity[custId];

                        if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objCustId))
                        {
                            longCustId = 0;
                            if (objCustId != null)
                            {
                                longCustId = Convert.ToInt64(objCustId);
                            }

                            // A customer value that converts to 0 counts as no customer and is
                            // skipped.
                            if (longCustId != 0)
                            {
                                // 取主键
                                fId = Convert.ToString(curDataEntity["Id"]);

                                // 找冻结类型
                                sql = "SELECT '1' FROM T_BD_CUSTOMEREXT WHERE FCustId = @CustId AND FFreezeLimit LIKE @FreezeLimit";
                                // Returns "0" when no row matches; the pattern wraps freezeType in
                                // %, so freezeType B matches any FFreezeLimit text containing B,
                                // such as "AB".
                                strFreezeLimit = DBUtils.ExecuteScalar<string>(Context, sql, "0",
                                    new SqlParam("@CustId", KDDbType.Int64, longCustId),
                                    new SqlParam("@FreezeLimit", KDDbType.String, "%" + freezeType + "%"));

                                if (strFreezeLimit == "1")
                                {
                                    // The error carries no entity object and row index 0, and is
                                    // tied to the bill only through its Id and DataEntityIndex.
                                    validateContext.AddError(null,
                                                             new ValidationErrorInfo("",
                                                                                     fId,
                                                                                     curDataEntity.DataEntityIndex,
                                                                                     0,
                                                                                     "ScmFreezeCustValidator",
                                                                                     ResManager.LoadKDString("客户已被冻结，不能操作！",
                                                                                                             "004075000017623",
                                                                                                             SubSystemType.SCM),
                                                                                     "",
                                                                                     ErrorLevel.SerioursError));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
