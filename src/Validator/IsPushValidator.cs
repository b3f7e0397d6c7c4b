/*
 * Stops an operation on bills that already have downstream bills pushed from their entry rows,
 * adding error SCMValid011 for each such bill. Validate finds the source entry entity from
 * SrcEntryKey, or from the form's first link entity, and collects header and entry IDs from the
 * incoming entities. It then asks IBusinessFlowDataService.BillIsPush which headers have been
 * pushed, passing a map of target tables to leave out that is built from GetIOSPushFormId. For
 * SAL_OUTSTOCK and PUR_MRB bills of business type DRPSALE, direct SQL checks first look for linked
 * downstream bills row by row. Info and BillFormId must be set before Validate runs.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.App.Core.Utils;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.Core.BD.ReqCommon.BD;
using Kingdee.K3.Core.SCM.IOS;
using Kingdee.K3.SCM.Contracts;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using KResource = Kingdee.BOS.Resource.ResManager;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 是否允许推式转单
    /// </summary>
    public class IsPushValidator : AbstractServiceValidator
    {
        /// <summary>
        /// 单据form
        /// </summary>
        public string BillFormId { get; set; }

        /// <summary>
        /// 例外的目标单 传参用
        /// </summary>
        public List<string> ExceptTargetFormId { get; set; }
        /// <summary>
        /// 单据业务信息缓存
        /// </summary>
        public BusinessInfo Info { get; set; }
        /// <summary>
        /// 根据entityKey 获取form信息；
        /// 如果没有传参，默认取获取单据第一分录
        /// </summary>
        public string SrcEntryKey { get; set; }
        /// <summary>
        /// A bill can get two SCMValid011 errors: one from its DRPSALE SQL check and one from the
        /// BillIsPush result.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            //数据为空，直接返回，不执行校验
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            base.Validate(dataEntities, validateContext, ctx);
            // When SrcEntryKey is empty, the entry key is the ParentEntityKey of the form's first
            // link entity. If the form has no link set or no link entities, validation ends
            // without errors.
            String entityKey = SrcEntryKey;
            if (ObjectUtils.IsNullOrEmpty(entityKey))
            {
                //如果没有定义分录，则取第一分录
                if (ObjectUtils.IsNullOrEmpty(Info.GetForm().LinkSet) || Info.GetForm().LinkSet.LinkEntitys.Count < 1)
                {
                    return;
                }
                entityKey = Info.GetForm().LinkSet.LinkEntitys[0].ParentEntityKey;
            }
            Entity _srcEntity = Info.GetEntity(entityKey);
            // The entry name is the property used below to read each bill's entry collection from
            // its data entity.
            string entryName = _srcEntity.EntryName;
            string tableName = _srcEntity.TableName;
            string keyFieldName = Info.GetForm().PkFieldName;
            string entryKeyFieldName = _srcEntity.EntryPkFieldName;

            // Maps a target table number to its FSeq. It stays empty when there are no exception
            // forms, and it is passed to BillIsPush either way.
            Dictionary<string, int> exceptTargetFormIdTables = new Dictionary<string, int>();
            #region 其他非IOS模式下的例外业务校验。
            // ExceptTargetFormId is overwritten here from the settlement configuration, so a value
            // the caller assigned before Validate is not used.
            ExceptTargetFormId = GetIOSPushFormId();
            #region 建立表排序索引

            if (ExceptTargetFormId != null && ExceptTargetFormId.Count > 0)
            {
                // The cardinality hint gets the count of distinct form IDs, so three distinct IDs
                // give cardinality(b 3). The same distinct IDs go in as a varchar table parameter
                // that fn_StrSplit joins against the table definitions.
                string skeySql = string.Format(@" select distinct t1.FTABLENUMBER,t1.FSeq from T_BF_TABLEDEFINE t1 
                inner join (select /*+ cardinality(b {0})*/ FID FROM table(fn_StrSplit(@FID, ',', 2))b) TD ON t1.FFormId = TD.FID",
                this.ExceptTargetFormId.Distinct().Count());
                //条件接口
                SqlParam skeyp = new SqlParam("@FID", KDDbType.udt_varchartable, this.ExceptTargetFormId.Distinct().ToArray());
                //提取数据
                using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, skeySql, skeyp))
                {
                    while (dataReader.Read())
                    {
                        // If a table number comes back with more than one FSeq, the value read
                        // last is kept, because the indexer overwrites.
                        exceptTargetFormIdTables[Convert.ToString(dataReader["FTABLENUMBER"])] = ObjectUtils.Object2Int(dataReader["FSeq"], 0);
                    }
                    dataReader.Close();
                }
            }
            #endregion
            #endregion
            // fIDs holds the distinct header IDs, fEntryIds the distinct entry IDs across all
            // bills, entryIdsMapping maps an entry ID to its header ID, and entryIDsDic maps a
            // header ID to its own entry IDs, which is the map BillIsPush receives.
            List<object> fIDs = new List<object>();
            List<long> fEntryIds = new List<long>();
            Dictionary<long, long> entryIdsMapping = new Dictionary<long, long>();
            Dictionary<long, List<long>> entryIDsDic = new Dictionary<long, List<long>>();
            foreach (ExtendedDataEntity dataEntity in dataEntities)
            {
                long tempId = Convert.ToInt64(dataEntity["Id"]);
                if (!fIDs.Contains(tempId))
                {
                    fIDs.Add(tempId);
                }
                List<long> idsDetail = new List<long>();
                DynamicObjectCollection entryObjs = dataEntity.DataEntity[entryName] as DynamicObjectCollection;
                foreach (DynamicObject entryObj in entryObjs)
                {
                    long tempEntryId = Convert.ToInt64(entryObj["Id"]);
                    // An entry ID already taken by an earlier entity is skipped, so it is kept
                    // only under the first header that listed it. This also stops
                    // entryIdsMapping.Add from throwing on a duplicate key.
                    if (fEntryIds.Contains(tempEntryId))
                    {
                        continue;
                    }
                    fEntryIds.Add(tempEntryId);
                    entryIdsMapping.Add(tempEntryId, tempId);
                    idsDetail.Add(tempEntryId);
                }
                // The indexer lets a repeated header ID replace its earlier list instead of
                // throwing. The replacement can be shorter, because entries already seen were
                // skipped above.
                entryIDsDic[tempId] = idsDetail;

                // 销售出库单业务类型为分销销售时，判断分录是否已生成入库单
                if (StringUtils.EqualsIgnoreCase(BillFormId, "SAL_OUTSTOCK"))
                {
                    string BussinessType = Convert.ToString(dataEntity.DataEntity["BussinessType"]);
                    if (StringUtils.EqualsIgnoreCase(BussinessType, "DRPSALE"))//业务类型：分销销售
                    {
                        // The query yields 1 when an inbound bill has cancel status 'A', document
                        // status other than 'Z' and FISGENFORIOS '0', and has an entry with source
                        // type SAL_OUTSTOCK whose link row's FSID is one of this bill's entry IDs.
                        string sql = @"SELECT 1 FROM T_STK_INSTOCK TH
                        JOIN T_STK_INSTOCKFIN THF ON TH.FID = THF.FID AND THF.FISGENFORIOS = '0'
                        JOIN T_STK_INSTOCKENTRY TER ON TH.FID = TER.FID AND TER.FSRCBILLTYPEID = 'SAL_OUTSTOCK'
                        JOIN T_STK_INSTOCKENTRY_LK TLK ON TER.FENTRYID = TLK.FENTRYID 
                        JOIN  table(fn_StrSplit(@FID,',',1))  TS ON TLK.FSID = TS.FID 
                        WHERE TH.FCANCELSTATUS = 'A' And TH.FDocumentStatus<>'Z'  ";
                        SqlParam p = new SqlParam("@FID", KDDbType.udt_inttable, idsDetail.ToArray());
                        // The default of 0 applies when no row matches, and then no error is
                        // added. Only a result of exactly 1 raises the error.
                        int outStockGenInDrp = DBUtils.ExecuteScalar<int>(ctx, sql, 0, p);
                        if (outStockGenInDrp == 1)
                        {
                            ValidationErrorInfo errInfo = new ValidationErrorInfo(
                                    "", tempId.ToString(), dataEntity.DataEntityIndex, dataEntity.RowIndex,
                                    "SCMValid011",
                                    KResource.LoadKDString("该单据已经下推了其他单据！", "004075030003820",
                                    SubSystemType.SCM, new object[] { }),
                                    "",
                                    ErrorLevel.Error);
                            validateContext.AddError(dataEntity.DataEntity, errInfo);
                        }
                    }
                }

                if (StringUtils.EqualsIgnoreCase(BillFormId, "PUR_MRB"))
                {
                    string businessType = Convert.ToString(dataEntity.DataEntity["BusinessType"]);
                    if (StringUtils.EqualsIgnoreCase(businessType, "DRPSALE"))//采购退料单的业务类型：分销销售
                    {
                        //sql语句判断 该采购退料单有没有被销售退货单的分销退货下推过
                        string sql = @" SELECT 1
                                        FROM   T_SAL_RETURNSTOCK TH
                                               JOIN T_SAL_RETURNSTOCKFIN THF
                                                 ON TH.FID = THF.FID
                                                    AND THF.FISGENFORIOS = '0'
                                               JOIN T_SAL_RETURNSTOCKENTRY TER
                                                 ON TH.FID = TER.FID
                                               JOIN T_SAL_RETURNSTOCKENTRY_lk TLK
                                                 ON TER.FENTRYID = TLK.FENTRYID
                                                    AND TLK.FSTABLENAME = 'T_PUR_MRBENTRY'
                                               JOIN Table(fn_StrSplit(@FID, ',', 1)) TS
                                                 ON TLK.FSID = TS.FID
                                        WHERE  TH.FCANCELSTATUS = 'A'
                                               AND TH.FDocumentStatus <> 'Z' ";
                        // The query above looks for a return-stock bill with cancel status 'A',
                        // document status other than 'Z' and FISGENFORIOS '0'. Its link rows must
                        // come from T_PUR_MRBENTRY and point at one of this bill's entry IDs,
                        // which are sent as an int table parameter.
                        SqlParam p = new SqlParam("@FID", KDDbType.udt_inttable, idsDetail.ToArray());
                        int outStockGenInDrp = DBUtils.ExecuteScalar<int>(ctx, sql, 0, p);
                        if (outStockGenInDrp == 1)
                        {
                            // Unlike the SAL_OUTSTOCK message, this one is formatted with the bill
                            // number.
                            ValidationErrorInfo errInfo = new ValidationErrorInfo(
                                    "", tempId.ToString(), dataEntity.DataEntityIndex, dataEntity.RowIndex,
                                    "SCMValid011",
                                    string.Format(KResource.LoadKDString("单据编号为【{0}】的订单已有下游关联的单据，不允许反审核！", "004075030037762",
                                    SubSystemType.SCM, new object[] { }), dataEntity.BillNo),
                                    "",
                                    ErrorLevel.Error);
                            validateContext.AddError(dataEntity.DataEntity, errInfo);
                        }
                    }
                }
            }
            // This point is reached with an empty list when no entity had entry rows. BillIsPush
            // is then not called and no further errors are added.
            if (fEntryIds == null || fEntryIds.Count <= 0)
            {
                return;
            }
            IBusinessFlowDataService bfds = Kingdee.BOS.App.ServiceHelper.GetService<IBusinessFlowDataService>();
            // The returned IDs are matched against each entity's "Id" below, so they are treated
            // as header IDs. A null or empty result means no bill is flagged.
            List<long> toBePushIds = bfds.BillIsPush(this.Context, this.BillFormId, entityKey, entryIDsDic, exceptTargetFormIdTables);
            if (toBePushIds == null || toBePushIds.Count == 0)
            {
                return;
            }

            foreach (ExtendedDataEntity item in dataEntities)
            {
                long id = Convert.ToInt64(item["Id"]);
                if (toBePushIds.Contains(id))
                {
                    // Entities without a DataEntity get no error, since AddError is keyed by that
                    // object.
                    if (item.DataEntity != null)
                    {
                        ValidationErrorInfo errInfo = new ValidationErrorInfo(
                                "", id.ToString(), item.DataEntityIndex, item.RowIndex,
                                "SCMValid011",
                               KResource.LoadKDString("该单据已经下推了其他单据！", "004075030003820",
                               SubSystemType.SCM, new
                               object[] { }),
                               "",
                               ErrorLevel.Error);
                        validateContext.AddError(item.DataEntity, errInfo);
                    }
                }
            }
        }

        /// <summary>
        /// 获取能始发于IOS单据的FormID
        /// </summary>
        /// <returns></returns>
        private List<string> GetIOSPushFormId()
        {
            // Reads the settlement configurations whose FFormId equals BillFormId and collects
            // each distinct FTsFromID from their config entries, in first-seen order. When no
            // configuration matches, the list stays empty.
            List<string> exceptTargetFormId = new List<string>();
            IOverOrgAccountService service = ServiceHelper.GetService<IOverOrgAccountService>();
            // BillFormId is embedded in a literal filter, so single quotes are doubled and a null
            // value is treated as an empty string.
            string filterWhereSql = string.Format(" FFormId = '{0}' ", (this.BillFormId ?? string.Empty).Replace("'", "''"));
            List<SettlementConfig> settleConfig = service.GetSpeicalConfig(this.Context, filterWhereSql);//结算协议获取
            if (!ObjectUtils.IsNullOrEmpty(settleConfig) && settleConfig.Count > 0)
            {
                foreach (SettlementConfig config in settleConfig)
                {
                    if (!ObjectUtils.IsNullOrEmpty(config.ConfigEntityList) && config.ConfigEntityList.Count > 0)
                    {
                        foreach (ConfigEntity entityItem in config.ConfigEntityList)
                        {
                            if (!exceptTargetFormId.Contains(entityItem.FTsFromID))
                            {
                                exceptTargetFormId.Add(entityItem.FTsFromID);
                            }
                        }
                    }
                }
            }
            return exceptTargetFormId;
        }
    }
}
