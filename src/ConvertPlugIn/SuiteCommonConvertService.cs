/*
 * Adds suite parent rows to the target bill when the source rows being converted include child
 * ("Son") rows. This only happens when two sales system parameters, read for the first source
 * row's organization, are both on. OnInitVariable resolves the source and target entry entities
 * that carry FRowType, the column aliases for the entry sequence and for the entry and header
 * primary keys, and the field maps of the default policy. OnGetSourceData and OnGetDrawSourceData
 * call GetParentRows, which takes out parent rows whose sons are in the batch, queries other named
 * parents, and keeps both in needAppedRows. OnFieldMapping then runs CreateTargetBillData once per
 * target creation to insert a parent entry before each parent's first son and rebuild the list of
 * target entry entities.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.K3.SCM.App.ConvertPlugIn
{
    /// <summary>
    /// 套件业务自动携带父项公共插件
    /// </summary>
    [Description("套件业务自动携带父项公共插件：依赖套件业务参数：不成套出库携带套件父项")]
    public partial class SuiteCommonConvertService : AbstractConvertPlugIn
    { 
        /// <summary>
        /// Source entry entity that holds FRowType; its Key prefixes the entrySeq and entryPkKey
        /// column aliases.
        /// </summary>
        Entity entryEntity;

        /// <summary>
        /// Target entry entity that holds FRowType; CreateTargetBillData reads this bill entry
        /// collection and the extended entities stored under its key.
        /// </summary>
        Entity targertEntryEntity;

        /// <summary>
        /// GetParmBringParent sets both flags from the system profile; GetParentRows collects
        /// parent rows, and OnBeforeFieldMapping turns on mapping events, only when both are true.
        /// </summary>
        bool parm_BringParentWhenOutStock = false;

        bool para_UseSuiteProduct = false;
 
        /// <summary>
        /// Query column aliases built as "&lt;entity key&gt;_&lt;field key&gt;", for example entity
        /// key E and sequence field S give "E_S". They stay empty when FRowType or its entity is
        /// not found, and an empty entrySeq skips the sort in the source-data hooks.
        /// </summary>
        string entrySeq = string.Empty; 
        string tarEntrySeq = string.Empty;
        /// <summary>
        /// Primary key name of the entity that holds the bill number field, used to read each
        /// source row's bill id.
        /// </summary>
        string headerPKFieldKey = string.Empty;

        //源单分录主键。
        string entryPkKey = string.Empty;
         
        /// <summary>
        /// Parent source rows that CreateTargetBillData turns into target entries; each
        /// GetParentRows call that has source rows replaces the list before filling it.
        /// </summary>
        List<DynamicObject> needAppedRows = new List<DynamicObject>();
         
        /// <summary>
        /// Kept from OnInitVariable because the field mapping step only receives the extended data
        /// set.
        /// </summary>
        BusinessInfo SourceBussinessInfo;
        BusinessInfo TargetGetBussinessInfo;

        //是否已经执行下推了。
        bool isDrawAppendRows = false;

        /// <summary>
        /// Deduplicated union of the head, entry and sub-entry group keys. It is never cleared, so
        /// it keeps growing across OnBeforeGroupBy calls. GetNeedSetToParentFields copies the son's
        /// values of mapped group fields onto each added parent source.
        /// </summary>
        public List<string> GroupFields = new List<string>();

        /// <summary>
        /// 字段映射
        /// </summary>
        public Collection<FieldMapElement> FieldMaps;

        /// <summary>
        /// Runs before the source data is read, so every key and business info used later is set
        /// here.
        /// </summary>
        public override void OnInitVariable(InitVariableEventArgs e)
        {
            //获取源单、目标单的字段
            var sourceFieldmap = e.SourceBusinessInfo.GetField("FRowType");
            SourceBussinessInfo = e.SourceBusinessInfo;
            var targetFieldmap = e.TargetBusinessInfo.GetField("FRowType");

            //获取明细的附加属性的Key和PK的key
            if (sourceFieldmap != null)
            {
                string entityKey = sourceFieldmap.EntityKey;
                entryEntity = e.SourceBusinessInfo.GetEntryEntity(entityKey);
                if (entryEntity != null)
                {
                    entrySeq = entryEntity.Key + "_" + entryEntity.SeqFieldKey;
                    entryPkKey = entryEntity.Key + "_" + entryEntity.EntryPkFieldName;
                }
            }

            if (targetFieldmap != null)
            {
                string entityKey = targetFieldmap.EntityKey;
                targertEntryEntity = e.TargetBusinessInfo.GetEntryEntity(entityKey);
                if (targertEntryEntity != null)
                {
                    tarEntrySeq = targertEntryEntity.Key + "_" + targertEntryEntity.SeqFieldKey;
                }
            }

            //单据头的主键的key
            var headerfield = e.SourceBusinessInfo.GetBillNoField();
            if (headerfield != null)
            {
                headerPKFieldKey = headerfield.Entity.EntryPkFieldName;
            }

            TargetGetBussinessInfo = e.TargetBusinessInfo;

            // Only a policy whose runtime type is exactly DefaultConvertPolicyElement is taken.
            // Without one, FieldMaps stays null and GetNeedSetToParentFields returns an empty
            // list.
            var policy = e.Rule.Policies.Where(w => w.GetType() == typeof(DefaultConvertPolicyElement)).FirstOrDefault() as DefaultConvertPolicyElement;
            if (policy != null)
            {
                FieldMaps = policy.FieldMaps;
            }
            base.OnInitVariable(e);
        } 
         
        /// <summary>
        /// Both source-data hooks do the same work, for draw and for push.
        /// </summary>
        public override void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
            //获取源单数据
            int srcCnt = e.SourceData.Count;

            // Parent rows that have sons in this batch are removed from e.SourceData here and held
            // for later insertion.
            GetParentRows(this.Context, e.SourceBusinessInfo, e.QueryBuilderParemeter, e.SourceData);

            //将数据按照单据内码和分录序号排序。

            if (e.SourceData.Count > srcCnt
                && (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.entrySeq))
                && (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(headerPKFieldKey)))
            {
                // The sort key is the bill id and entry sequence joined as text and then parsed,
                // for example bill 100 with sequence 3 gives "1003", that is 1003.
                e.SourceData.Sort(p => Convert.ToInt64((Convert.ToString(p[this.headerPKFieldKey]) + Convert.ToString(p[this.entrySeq]))));
            }
        }


        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            //获取源单数据
            int srcCnt = e.SourceData.Count;

            GetParentRows(this.Context, e.SourceBusinessInfo, e.QueryBuilderParemeter, e.SourceData);

            //将数据按照单据内码和分录序号排序。

            if (e.SourceData.Count > srcCnt
                && (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.entrySeq))
                && (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(headerPKFieldKey)))
            {
                e.SourceData.Sort(p => Convert.ToInt64((Convert.ToString(p[this.headerPKFieldKey]) + Convert.ToString(p[this.entrySeq]))));
            }
        }

        public override void OnCreateTarget(CreateTargetEventArgs e)
        {
            // Resetting the flag lets OnFieldMapping insert parents again for each new target
            // creation.
            isDrawAppendRows = false;
            base.OnCreateTarget(e);
        }

        public override void OnCreateDrawTarget(CreateDrawTargetEventArgs e)
        {
            // Same reset as OnCreateTarget, for the draw path.
            isDrawAppendRows = false;
            base.OnCreateDrawTarget(e);
        }
         

        public override void OnBeforeGroupBy(BeforeGroupByEventArgs e)
        {

            //在单身分组前，将分录的分组条件重新拷贝一份，带入到GroupFields，解决生成的下游单据重复的问题。

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.HeadGroupKey))
            {
                // Group keys arrive as comma-separated field keys and are appended after
                // splitting.
                GroupFields.AddRange(e.HeadGroupKey.Split(new char[] { ',' }));
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.EntryGroupKey))
            {
                GroupFields.AddRange(e.EntryGroupKey.Split(new char[] { ',' }));
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.SubEntryGroupKey))
            {
                GroupFields.AddRange(e.SubEntryGroupKey.Split(new char[] { ',' }));
            }

            // Distinct drops keys repeated across the three levels or carried over from earlier
            // calls.
            GroupFields = GroupFields.Distinct().ToList();

        }


        public override void OnBeforeFieldMapping(BeforeFieldMappingEventArgs e)
        {
            // Field mapping events are enabled only when both suite parameters are on, so the
            // parent insertion hangs on both flags.
            e.FireFieldMappingEvent = this.parm_BringParentWhenOutStock && this.para_UseSuiteProduct;
            base.OnBeforeFieldMapping(e);
        }


        /// <summary>
        /// 字段映射后，向目标单增行。
        /// </summary>
        /// <param name="e"></param>
        public override void OnFieldMapping(FieldMappingEventArgs e)
        {
            // The flag limits CreateTargetBillData to one run per target creation; it is set after
            // the first mapped event.
            if (!isDrawAppendRows)
            {
                //给目标单添加SON物料对应的父项行物料。
                e.TargetExtendDataEntitySet = CreateTargetBillData(e.TargetExtendDataEntitySet, this.TargetGetBussinessInfo);
                //已执行 
                isDrawAppendRows = true;
            }

            base.OnFieldMapping(e);
        }
 
        /// <summary>
        /// 获取系统参数
        /// </summary> 
        private void GetParmBringParent(DynamicObject data, BusinessInfo sourceBusiness)
        {
            // Null data leaves both flags at their previous values.
            if (data != null)
            {
                List<long> orgIds = new List<long>();
                Field curOrgField = sourceBusiness.MainOrgField;
                if (curOrgField != null && data.DynamicObjectType.Properties.Contains(curOrgField.Key))
                {
                    orgIds.Add(Convert.ToInt64(data[curOrgField.Key]));
                }
                // When the source has no main org field, or the row lacks that column, the current
                // organization is used, so orgIds always holds one id when the Count > 0 check
                // runs.
                if (orgIds.Count <= 0)
                {
                    orgIds.Add(this.Context.CurrentOrganizationInfo.ID);
                }
                if (orgIds.Count > 0)
                {
                    ICommonService commonService = ServiceHelper.GetService<ICommonService>();
                    // Both profile reads default to false, and a null result also gives false.
                    object useSuiteProduct = commonService.GetSystemProfile(this.Context, orgIds[0], "SAL_SystemParameter", "UseSuiteProduct", false);
                    para_UseSuiteProduct = useSuiteProduct != null && Convert.ToBoolean(useSuiteProduct);
                    object bringParentWhenOutStock = commonService.GetSystemProfile(this.Context, orgIds[0], "SAL_SystemParameter", "BringParentWhenOutStock", false);
                    parm_BringParentWhenOutStock = bringParentWhenOutStock != null && Convert.ToBoolean(bringParentWhenOutStock);
                }
            }
        }

        /// <summary>
        /// Splits the source rows into sons and parents, moves parents that have sons in this batch
        /// into needAppedRows, and queries parents that sons name but the batch lacks. The result
        /// is used by CreateTargetBillData.
        /// </summary>
        public void GetParentRows(Context context, BusinessInfo sourceBusiness,
                        QueryBuilderParemeter queryBuilderParemeter,
                        DynamicObjectCollection sourData,
                        string entryKey = "FSaleOrderEntry"
            )
        {
            if (sourData == null || sourData.Count <= 0)
            {
                return;
            }
            needAppedRows = new List<DynamicObject>();
            // The parameters come from the first row's organization only, and rows of other
            // organizations in the batch follow its settings.
            this.GetParmBringParent(sourData[0], sourceBusiness);
            if (!this.parm_BringParentWhenOutStock || !this.para_UseSuiteProduct)
            {
                return;
            }

            try
            {

                List<DynamicObject> sonRows = new List<DynamicObject>();
                List<DynamicObject> batchParents = new List<DynamicObject>();
                Dictionary<long, List<long>> entryIds = new Dictionary<long, List<long>>();
                List<int> delIndex = new List<int>();

                long billId, entryId;
                foreach (var item in sourData)
                {
                    billId = Convert.ToInt64(item[this.headerPKFieldKey]);
                    entryId = Convert.ToInt64(item[this.entryPkKey]);

                    // Sons are indexed by bill id with distinct entry ids; only the bill ids are
                    // used later, to narrow the parent query.
                    if (StringUtils.EqualsIgnoreCase(Convert.ToString(item["FRowType"]), "Son"))
                    {
                        sonRows.Add(item);

                        if (!entryIds.ContainsKey(billId))
                        {
                            entryIds[billId] = new List<long>();
                        }
                        if (!entryIds[billId].Contains(entryId))
                        {
                            entryIds[billId].Add(entryId);
                        }
                    }
                    else if (StringUtils.EqualsIgnoreCase(Convert.ToString(item["FRowType"]), "Parent"))
                    {
                        //定位出该父项仍然有子项未出库，则保留下来要出库
                        string parentRowId = Convert.ToString(item["FRowId"]);
                        // A parent is moved out only if some son in this batch names its FRowId in
                        // FParentRowId. Parents without sons here stay in sourData and convert as
                        // ordinary rows.
                        if (sourData.ToList().Exists(n => StringUtils.EqualsIgnoreCase(Convert.ToString(n["FRowType"]), "Son")
                        && StringUtils.EqualsIgnoreCase(Convert.ToString(n["FParentRowId"]), parentRowId)))
                        {
                            batchParents.Add(item);
                            delIndex.Add(sourData.IndexOf(item));
                            continue;
                        }
                    }
                }

                if (delIndex.Count > 0)
                {
                    // Removing from the highest index first keeps the lower indices valid. For
                    // example, with indices 1 and 4, removing 1 first would shift the row at 4 to
                    // 3.
                    delIndex = delIndex.OrderByDescending(n => n).ToList();
                    //倒序去除
                    foreach ( var index in delIndex)
                    {
                        sourData.RemoveAt(index);
                    }
                }
               
                //此时是需要多新增的。
                needAppedRows.AddRange(batchParents);
                // Sons whose parent is already held in batchParents need no database query. Only
                // sons with other parent ids end up in parentNeedAppendIds.
                List<string> parentIds = batchParents.Select(n => Convert.ToString(n["FRowId"])).ToList();
                //需要新增sourdata
                var parentNeedAppendIds = sonRows.Where(n => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(n["FParentRowId"])
                && !parentIds.Contains(Convert.ToString(n["FParentRowId"]))).Select(n => "'" + Convert.ToString(n["FParentRowId"]).Replace("'", "''") + "'").ToList();

                // Each id is wrapped in single quotes with any quote inside doubled, so A'1
                // becomes 'A''1'. A parent named by several sons appears that many times in the IN
                // list.
                if (parentNeedAppendIds.Count > 0)
                {
                    // The caller's filter is saved and put back after the query so the shared
                    // parameter object keeps its own filter; extra join tables are cleared for
                    // this query.
                    string oldCond = string.Copy(queryBuilderParemeter.FilterClauseWihtKey);
                    queryBuilderParemeter.FilterClauseWihtKey = string.Format("FRowId in({0})", string.Join(",", parentNeedAppendIds));
                    queryBuilderParemeter.ExtJoinTables.Clear();
                    if (entryIds.Keys.Count > 0)
                    {
                        // Bill ids of the sons limit the query to the same bills, for example sons
                        // from bills 7 and 9 add AND FID in ('7','9').
                        List<string> billIds = entryIds.Keys.Where(n => !ObjectUtils.IsNullOrEmptyOrWhiteSpace(n)).Select(n => "'" + n.ToString() + "'").ToList();
                        if (billIds.Count > 0)
                        {
                            queryBuilderParemeter.FilterClauseWihtKey += string.Format(" AND FID in ({0})", string.Join(",", billIds));
                        }
                    }

                    var queryService = Kingdee.BOS.Contracts.ServiceFactory.GetService<IQueryService>(context);
                    DynamicObjectCollection queriedParents = queryService.GetDynamicObjectCollection(context, queryBuilderParemeter, null);
                    if ((queriedParents != null))
                    {
                        needAppedRows.AddRange(queriedParents.Distinct().ToList());
                    }

                    queryBuilderParemeter.FilterClauseWihtKey = oldCond;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged under SCM and not rethrown, so the conversion goes on with
                // whatever sourData and needAppedRows hold at that point.
                Logger.Error("SCM", ex.Message, ex);
            }
        }

        /// <summary>
        /// Changes the row in place: each QtyField of the business info that the row has is set to
        /// 0, and the same row is returned.
        /// </summary>
        private DynamicObject SetZeroQtyField(BusinessInfo businessInfo, DynamicObject sourceRow)
        {
            List<Field> feildList = businessInfo.GetFieldList().Where(n => n is QtyField).ToList();
            if (feildList.Count > 0)
            {
                string fieldKey = string.Empty;
                foreach (var item in feildList)
                {
                    fieldKey = item.Key;
                    if (sourceRow.DynamicObjectType.Properties.Contains(fieldKey))
                    {
                        sourceRow[fieldKey] = 0;
                    }
                }
            }
            return sourceRow;
        }
        /// <summary>
        /// Does nothing unless the flag is set and parents were gathered. For each target bill it
        /// inserts one entry per missing parent before that parent's first son, with the parent's
        /// source row as its ConvertSource, then replaces the set's entry entities with the rebuilt
        /// list.
        /// </summary>
        private ExtendedDataEntitySet CreateTargetBillData(ExtendedDataEntitySet targetExtendedDataEntities, BusinessInfo targetBusinessInfo)
        {
            if (this.parm_BringParentWhenOutStock)
            {
                if (needAppedRows != null && needAppedRows.Count > 0)
                {
                    // FRowId must be unique across needAppedRows, because ToDictionary throws on a
                    // repeated key.
                    Dictionary<string, DynamicObject> dicRow = needAppedRows.ToDictionary(k => Convert.ToString(k["FRowId"]), v => v);
                    // Entity 0 is taken as the bill header, so targetBills holds one extended
                    // entity per target bill.
                    Kingdee.BOS.Core.ExtendedDataEntity[] targetBills = targetExtendedDataEntities.FindByEntityKey(targetBusinessInfo.GetEntity(0).Key);

                    // Flat list of all target entry entities in bill order; parents are inserted
                    // into it, and at the end it replaces the set's entries.
                    List<ExtendedDataEntity> lstTargetEntrys = targetExtendedDataEntities.FindByEntityKey(targertEntryEntity.Key).ToList();
                    List<string> parentRowids = new List<string>();
                    int addedIndex = 0;
                    // Computed once for all bills and passed to SetValueToParentSource for each
                    // added parent.
                    var defParentFields = GetNeedSetToParentFields(this.SourceBussinessInfo, targetBusinessInfo);
                    for (int i = 0; i < targetBills.Length; i++)
                    {
                        //每个目标单分录，根据下游分录包含套件关系的数据，新加一个parent ，数量是
                        //FSourceParentRowId,上游要关联源单的最原始父项RowId；
                        //上游的parent合表会有一条最原始的母项记录，必定是第0个。（上游的源父项需要返回，并且作为新下游的源父项行）
                        //队列是parent   son  son  son  parent son son 

                        var entry = targetBills[i][targertEntryEntity.EntryName] as DynamicObjectCollection;
                        if (entry != null && entry.Count > 0)
                        {
                            parentRowids.Clear();//每次清理掉
                            List<string> addedParents = new List<string>();
                            List<string> curBillParentRows = new List<string>();
                            // ConvertSource holds the source rows behind this bill's entries.
                            // Parents already present among them as rows are listed so they are
                            // not added a second time.
                            List<DynamicObject> lstSourceData = targetBills[i]["ConvertSource"] as List<DynamicObject>;
                            if (lstSourceData != null)
                            {
                                curBillParentRows.AddRange(lstSourceData.Where(n => StringUtils.EqualsIgnoreCase(Convert.ToString(n["FRowType"]), "Parent")).Select(n => Convert.ToString(n["FRowId"])));
                                parentRowids.AddRange(lstSourceData.Where(n => StringUtils.EqualsIgnoreCase(Convert.ToString(n["FRowType"]), "Son")).Select(n => Convert.ToString(n["FParentRowId"])));
                                parentRowids = parentRowids.Distinct().ToList();
                                var targetEntryData = new DynamicObject(entry.DynamicCollectionItemPropertyType);
                                // A template entry is built only when some son names a parent;
                                // each added parent gets its own copy.
                                if (parentRowids.Count > 0)
                                {
                                    targetEntryData = CreateTargBillDefaultEntryData(targetBusinessInfo, this.targertEntryEntity);
                                }
                                foreach (var item in parentRowids)
                                {
                                    // A parent is added only if it was gathered, is not already a
                                    // row of this bill, and the bill has source rows.
                                    if (dicRow.ContainsKey(item) && !curBillParentRows.Contains(item)
                                        && lstSourceData.Count > 0)//父项行包括了下级的
                                    {
                                        if (!entry.DynamicCollectionItemPropertyType.Properties.Contains("Seq"))
                                        {
                                            // Without a Seq property the source rows are ordered
                                            // by FID before positions are taken from them.
                                            lstSourceData = lstSourceData.OrderBy(x => Convert.ToInt64(x["FID"])).ToList();
                                        }
                                        for (int j = 0; j < lstSourceData.Count; j++)
                                        {
                                            if (StringUtils.EqualsIgnoreCase(Convert.ToString(lstSourceData[j]["FRowType"]), "Son")
                                                  && StringUtils.EqualsIgnoreCase(Convert.ToString(lstSourceData[j]["FParentRowId"]), item)
                                                  && !addedParents.Contains(item))
                                            {
                                                var addedBilldata = ObjectUtils.CreateCopy(targetEntryData) as DynamicObject;

                                                int pos = j;
                                                // On Draw, the position is counted back from the end
                                                // of the entry collection, treating the source rows
                                                // as its last rows. For example, 5 entries and 3
                                                // sources with j = 0 give position 2.
                                                if (StringUtils.EqualsIgnoreCase(base.OperationNumber, "Draw"))
                                                {
                                                    pos = entry.Count - (lstSourceData.Count - j);

                                                }

                                                entry.Insert(pos, addedBilldata);//将Son下面插入Parent项;
                                                ExtendedDataEntity addedEntity = new ExtendedDataEntity(addedBilldata, i, j);

                                                // The copy is taken before the shared row is zeroed
                                                // below. So the first bill that receives a parent
                                                // keeps its source quantities, and later bills get
                                                // zero-quantity copies.
                                                var parentSource = ObjectUtils.CreateCopy(dicRow[item]) as DynamicObject;
                                                //主子项用户自定义的字段也映射过来
                                                this.SetValueToParentSource(lstSourceData[j], parentSource, defParentFields);
                                                //赋值给转换上下文
                                                addedEntity["ConvertSource"] = new List<DynamicObject>() { parentSource };
                                                //标记下为新增数据 ，后面插入关系时使用用这个标志，兼容
                                                addedEntity["_Convert_IsNewEntity_"] = true;
                                                // addedIndex is the entry count of the earlier
                                                // bills, used as the offset into the flat list of all
                                                // target entries.
                                                lstTargetEntrys.Insert(addedIndex + j, addedEntity);
                                                // Inserting the parent source at j keeps
                                                // lstSourceData in step with the entries. The son
                                                // moves to j + 1, which the increment below then
                                                // steps past.
                                                lstSourceData.Insert(j, parentSource);
                                                addedParents.Add(item);
                                                //不改变transfer的数据策略，只把源单父项数据的数量置零。
                                                dicRow[item] = SetZeroQtyField(this.SourceBussinessInfo, dicRow[item]);
                                                j += 1;
                                                if (j > lstSourceData.Count)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Seq is rewritten as 1..n in the current order, so an inserted
                                // parent keeps its place; a parent inserted before the first son
                                // gets 1 and that son gets 2.
                                if (entry.DynamicCollectionItemPropertyType.Properties.Contains("Seq"))
                                {
                                    //设置seq
                                    for (int r = 0; r < entry.Count; r++)
                                    {
                                        entry[r]["Seq"] = (r + 1);
                                    }

                                    entry.Sort(n => (Convert.ToInt32(n["Seq"])));
                                }
                            }
                            // Counted after insertion, so the next bill's offset into
                            // lstTargetEntrys includes the parents added here.
                            addedIndex += entry.Count;
                        }
                    }
                    // All entry entities are removed by taking index 0 until none remain, then the
                    // rebuilt list is added, so their order follows lstTargetEntrys.
                    while (targetExtendedDataEntities.FindByEntityKey(targertEntryEntity.Key).Length > 0)
                    {
                        targetExtendedDataEntities.RemoveExtendedDataEntity(targertEntryEntity.Key, 0);
                    }
                    targetExtendedDataEntities.AddExtendedDataEntities(targertEntryEntity.Key, lstTargetEntrys.ToArray());
                }
            }
            return targetExtendedDataEntities;

        }

        /// <summary>
        /// Copies each listed field that the son row has onto the parent source, overwriting the
        /// parent's value; a null list is computed on the spot.
        /// </summary>
        private void SetValueToParentSource(DynamicObject sonSourceData, DynamicObject parentSourceData, List<string> fields)
        {
            if (fields == null)
            {
                fields = GetNeedSetToParentFields(this.SourceBussinessInfo, this.TargetGetBussinessInfo);
            }

            foreach (var item in fields)
            {
                if (sonSourceData.DynamicObjectType.Properties.ContainsKey(item))
                {
                    parentSourceData[item] = sonSourceData[item];
                }
            }
        }

        /// <summary>
        /// Returns the source field keys whose son values replace the parent's. These are mapped
        /// sources of target header org fields that are not source header fields, the source of a
        /// main org field placed on the target entry, and mapped group fields. The list is empty
        /// when FieldMaps is null.
        /// </summary>
        private List<string> GetNeedSetToParentFields(BusinessInfo sourceBusinessInfo, BusinessInfo targetBusinessInfo)
        {
            List<string> defaultConvert = new List<string>();

            if (FieldMaps != null)
            {
                HeadEntity targetHeadEntity = (HeadEntity)targetBusinessInfo.Entrys.Where(n => n is HeadEntity).FirstOrDefault();
                HeadEntity sourceHeadEntity = (HeadEntity)sourceBusinessInfo.Entrys.Where(n => n is HeadEntity).FirstOrDefault();

                if (targetHeadEntity != null) //解决orgid的问题导致的重复度，只取的一个值的时候可兼容 审核单据到出库单
                {
                    List<string> targHeadFields = targetHeadEntity.Fields.Where(n => n is OrgField).Select(n => n.Key).ToList();//目标单这些字段已经写入值了无需再覆盖
                    List<string> soruceHeaderFields = new List<string>();
                    if (sourceHeadEntity != null)
                    {
                        soruceHeaderFields = sourceHeadEntity.Fields.Select(n => n.Key).ToList();
                    }
                    //表头 不为空的 源单有这个字段
                    var headOrgsourceFieldKey = FieldMaps.ToList().Where(n => targHeadFields.Contains(n.TargetFieldKey)
                     && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(n.SourceFieldKey) && (!soruceHeaderFields.Contains(n.SourceFieldKey))
                    ).Select(n => n.SourceFieldKey).ToList();
                    if (targetBusinessInfo.MainOrgField != null
                        && FieldMaps.ToList().Exists(n => n.TargetFieldKey == targetBusinessInfo.MainOrgField.Key && !(targetBusinessInfo.MainOrgField.Entity is HeadEntity))//明细的组织字段，体现在目标单将源单组织赋值给分录组织
                    )
                    {
                        // FirstOrDefault finds a map here because the Exists check above matched
                        // the same target key.
                        headOrgsourceFieldKey.Add(FieldMaps.ToList().FirstOrDefault(n => n.TargetFieldKey == targetBusinessInfo.MainOrgField.Key).SourceFieldKey);
                    }
                    defaultConvert.AddRange(headOrgsourceFieldKey);

                }

                // Uses GroupFields as filled by the OnBeforeGroupBy calls made so far; an empty
                // list adds nothing.
                var groupByFields = FieldMaps.Where(n => this.GroupFields.Contains(n.SourceFieldKey) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(n.SourceFieldKey)
                ).Select(n => n.SourceFieldKey).ToList();

                defaultConvert.AddRange(groupByFields);

                // Distinct removes a key picked up both as an org source and as a group field.
                defaultConvert = defaultConvert.Distinct().ToList();

            }
            return defaultConvert;
        }
    }
}
