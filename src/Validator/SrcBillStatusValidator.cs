/*
 * Stops an operation on a downstream bill when any of its linked source bills has a status other
 * than 'C'. Validate finds the link entity and the source-bill-type field in the Info metadata and
 * collects the distinct source bill ids from each row's link records. It then loads the source
 * form's metadata to find its status field and runs one SQL query per bill; a hit adds a
 * bill-level error. Bills with no links, with certain CRM or CP source types, or whose source form
 * has no status field are skipped.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Validator
{
    public class SrcBillStatusValidator : AbstractServiceValidator
    {
        /// <summary>
        /// Metadata of the downstream form. The link set and the source type field are taken from
        /// here rather than from validateContext.BusinessInfo, so this property must be set before
        /// Validate runs.
        /// </summary>
        public BusinessInfo Info { get; set; }
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }

            base.Validate(dataEntities, validateContext, ctx);
            string entryEntityKey = this.Info.GetEntity(0).TableName;
            string linkEntityKey = "";
            string linkTableKey = "";
            // Only the first link entity is used. Its table name decides whether the check runs at
            // all, and its Key reads each row's link collection.
            if (Info.GetForm().LinkSet.LinkEntitys != null)
            {
                linkEntityKey = Info.GetForm().LinkSet.LinkEntitys[0].TableName;
                linkTableKey = Info.GetForm().LinkSet.LinkEntitys[0].Key;
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(linkEntityKey))
            {
                return;
            }
            // The entity that holds the first SourceBillTypeField is the one whose rows are
            // scanned for links.
            SourceBillTypeField sourceBillTypeField = GetSrcBillTypeField(Info);
            if (ObjectUtils.IsNullOrEmpty(sourceBillTypeField))
            {
                return;
            }
            Entity srcBillEntity = sourceBillTypeField.Entity;


            // srcBillIds and srchead are cleared for each bill, so a bill's query covers only its own
            // source IDs.
            List<Int64> srcBillIds = new List<Int64>();
            string srchead = "";
            long fid = 0;
            foreach (var dataEntity in dataEntities)
            {
                srcBillIds.Clear();
                srchead = "";
                var entryRows = dataEntity.DataEntity[srcBillEntity.DynamicProperty] as DynamicObjectCollection;
                string fBillId = Convert.ToString(dataEntity["Id"]);
                if (entryRows != null && entryRows.Count > 0)
                { 
                    foreach (var row in entryRows)
                    {
                       
                        var linkEntity = row[linkTableKey] as DynamicObjectCollection;
                        
                        // Each row overwrites srchead, so after the loop it holds the source form
                        // key of the last row read.
                        srchead = Convert.ToString(sourceBillTypeField.GetFieldValue(row));
                        if (linkEntity != null && linkEntity.Count >= 1)
                        {
                            foreach (var rowLink in linkEntity)
                            {
                                // A link record without SBillId adds 0 to the list; repeated ids
                                // are kept out here.
                                fid = rowLink["SBillId"] != null ? Convert.ToInt64(rowLink["SBillId"]) : 0;
                                if (!srcBillIds.Contains(fid))
                                {
                                    srcBillIds.Add(fid);
                                }
                            }
                           
                        }
                    }
                }
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(srchead) && srcBillIds.Count > 0)
                {
                    //委外日计划反向生成采购申请单时，采购申请单的来源类型是特殊处理的
                    if(srchead.ToUpperInvariant()=="CRM_REPAIRORDER" || srchead.ToUpperInvariant() == "CRM_OPP_OPPORTUNITY" || srchead.ToUpperInvariant() == "CRM_CONTRACT" || srchead.ToUpperInvariant() == "CP_BBCRETURNREQ")
                    {
                        // These source types are not checked; the later bills in the batch still are.
                        continue;
                    }
                    
                    IMetaDataService service = ServiceHelper.GetService<IMetaDataService>();
                    FormMetadata srcMeta = (FormMetadata)service.Load(ctx, srchead);
                    BusinessInfo srcInfo = srcMeta.BusinessInfo;
                    
                    Field srcStatusField = srcInfo.GetField("FDocumentStatus");
                    if (srcStatusField == null)
                    {
                        srcStatusField = srcInfo.GetField("FBillStatus");
                    }
                    if (srcStatusField == null)//采购申请没有单据状态，源头取为空
                    {
                        // When the source form has neither status field, this bill is likewise
                        // skipped.
                        continue;
                    }
                    // Selects '1' for any row of the status field's table whose entity primary key
                    // is in the id list and whose status is not 'C'. The cardinality hint passes
                    // the distinct id count. Only a '1' result adds the error.
                    string sql = string.Format("select '1' from {0} where {1} in (SELECT /*+ cardinality(b {2})*/ FID FROM table(fn_StrSplit(@FID, ',',1))b) and {3} <> 'C'", srcStatusField.TableName, srcStatusField.Entity.EntryPkFieldName, srcBillIds.Distinct().Count(), srcStatusField.FieldName);
                    List<SqlParam> param = new List<SqlParam>();
                    param.Add(new SqlParam("@FID", KDDbType.udt_inttable, srcBillIds.Distinct().ToArray()));
                    string unauditedFlag = DBUtils.ExecuteScalar<string>(this.Context, sql, "0", param.ToArray());
                    if (unauditedFlag == "1")
                    {
                        validateContext.AddError(null, new ValidationErrorInfo("", fBillId, dataEntity.DataEntityIndex, 0, "SCMValid031", ResManager.LoadKDString("上游单据存在未审核状态，当前单据（下游）不允许执行操作！", "004075000018451", SubSystemType.SCM), "", ErrorLevel.Error));
                    }
                }
                
            }
        }
        /// <summary>
        /// Returns the first field of type SourceBillTypeField in the field list, or null when
        /// there is none, in which case Validate returns without checking.
        /// </summary>
        private SourceBillTypeField GetSrcBillTypeField(BusinessInfo info)
        {
            foreach (var field in info.GetFieldList())
            {
                if (field is SourceBillTypeField)
                {
                    return (SourceBillTypeField)field;
                }
            }
            return null;

        }
    }
}
