/*
 * Checks the dates of inventory bills against per-organization date limits before an operation
 * goes ahead. Validate collects the stock organization and owner organization ids of the bills. It
 * then fetches, in one batch each, every organization's stock start date, stock close date,
 * accounting close date and in-progress closing date. For each bill it takes the latest date that
 * applies and requires the bill date to be on or after a start date, or strictly after a close
 * date. GetBillStockOrgAndOwner supplies the org, owner and owner type for both the id collection
 * and the per-bill check. On Save, stored bills are reloaded so that ValidatePreperiodDateChanged
 * can reject date changes on bills already inside a closed period.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.SCM.App.Validator
{
    // 库存单据日期，按照货主组织、关账日期判断是否允许保存、提交、审核
    public class StockBillDateValidator : AbstractValidator
    {
        /// <summary>
        /// Compared with ValidateContext.OperationNumber; only Save reloads stored bills and checks
        /// whether their dates were changed.
        /// </summary>
        public static readonly string SAVEOPERNUM = "Save";

        /// <summary>
        /// Comma-separated keys published through NeedfieldKeys. Validate and its helpers index
        /// NeedFields by FDate, FBillNo, FStockOrgId, FOwnerIdHead, FOwnerTypeIdHead and
        /// FDocumentStatus, so a missing entry throws KeyNotFoundException.
        /// </summary>
        private const string needFieldKeys = "FStockOrgId,FDate,FOwnerIdHead,FBillNo,FOwnerTypeIdHead,FOwnerId,FDocumentStatus";
        /// <summary>
        /// The date field also fixes where other fields are read: a field whose EntityKey matches
        /// this one's is read from the validated entity itself, otherwise from its parent object.
        /// </summary>
        private const string keyFieldKey = "FDate";
        /// <summary>
        /// Property read from transfer bills; together with the form id and the stock org field,
        /// its value decides whether the bill is skipped.
        /// </summary>
        private const string VestonWayProKey = "VESTONWAY";

        /// <summary>
        /// Maps a logical key to the form's actual field and must be filled before Validate runs.
        /// FStockOrgId may map to a field with another Key, such as FStockInOrgId or
        /// FStockOutOrgId, which the transfer-bill rule tests.
        /// </summary>
        public Dictionary<string, Field> NeedFields { get; set; }
        public static IEnumerable<string> NeedfieldKeys
        {
            // Split builds a new array on every read, so callers may change the result without
            // affecting the constant.
            get { return needFieldKeys.Split(new char[] { ',' }); }
        }
        public static string NoFetchFieldErrInfo
        {
            get
            {
                // Localized message listing the fields a stock bill must carry; ResManager
                // resolves it on each read.
                return ResManager.LoadKDString("库存单据必须包含库存组织(FStockOrgId)、日期(FDate)、单据编号(FBillNo)、明细货主类型(FOwnerTypeId)、明细货主(FOwnerId)、单据状态(FDocumentStatus)等字段", "004075030008970", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
            }
        }

        public static string KeyFieldKey
        {
            get { return keyFieldKey; }
        }
        /// <summary>
        /// Optional; when set, only the entities it returns are checked, instead of the whole input
        /// array.
        /// </summary>
        public FiltDataEntities DataEntitiesFilter { get; set; }
        public delegate IEnumerable<ExtendedDataEntity> FiltDataEntities(ExtendedDataEntity[] dataEntities);

        /// <summary>
        /// Failures are added to validateContext rather than thrown, and each entity gets at most
        /// one error: a missing start date, a changed closed-period date, or a date outside the
        /// allowed range.
        /// </summary>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            IEnumerable<ExtendedDataEntity> entities;

            #region 当前单据过滤
            // A null or empty array leaves nothing to check.
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            entities = dataEntities;
            if (DataEntitiesFilter != null)
            {
                // The filter's result replaces the input for every later step, including the id
                // collection and the reload.
                entities = DataEntitiesFilter(dataEntities);
            }
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length == 0)
            {
                return;
            }
            #endregion

            #region 当前单据过滤
            string billNo = "";
            Int64 orgId = 0, ownerId = 0;
            string ownerType = "";
            //获取当前单据的库存组织ID和货主ID集合
            List<long> orgIds = GetOrgIds(entities.ToArray());
            if (orgIds.Count() <= 0)
            {
                return;
            }
            //库存服务
            ICommonService service = ServiceFactory.GetCommonService(ctx);

            #region 查询组织的最大关账日期
            // Each lookup runs once for all orgs, and the loop searches the results per bill; this
            // one gives the stock close dates ("STK") keyed by org id.
            IEnumerable<KeyValuePair<long, DateTime>> lstLastClose = service.GetMaxCloseDateByOrgId(ctx, orgIds, "STK");

            //月结日期预审查，判断是否在月结过程中
            IStockCloseService closeService = ServiceFactory.GetStockCloseService(ctx);
            // Dates of closings still in progress, per org; the result may be null, which the loop
            // allows for.
            IEnumerable<KeyValuePair<long, DateTime>> markDates = closeService.GetOrgOperatingInfo(ctx, "STKCLOSING", orgIds);

            IStartStockService startStockService = ServiceFactory.GetStartStockService(ctx);
            //查询初始化日期
            Dictionary<string, Object> dicStartDate = startStockService.GetBatchStockDate(ctx, orgIds);

            // Same query with "HS"; the loop uses it only for the owner organization's close date.
            IEnumerable<KeyValuePair<long, DateTime>> lstOwnerLastClose = service.GetMaxCloseDateByOrgId(ctx, orgIds, "HS");
            #endregion


            // Stays null for every operation other than Save, which turns off the changed-date
            // check below.
            DynamicObject[] oldDynamicObjects = null;
            //保存操作，取库存单据旧数据
            if (validateContext.OperationNumber == SAVEOPERNUM)
            {
                // Only the date and status are reloaded: the date to compare with the new value,
                // the status to choose which stored bills count.
                List<string> needFieldKeys = new List<string> { this.NeedFields[keyFieldKey].Key, this.NeedFields["FDocumentStatus"].Key };
                oldDynamicObjects = ReloadOldData(ctx, validateContext, entities, needFieldKeys);
            }
            #endregion

            #region 当前单据判断
            // The form id decides whether the transfer-bill exemption below applies.
            string operateFormId = validateContext.BusinessInfo.GetForm().Id;
            string vestonWay = "";
            foreach (ExtendedDataEntity item in entities)
            {
                #region 详细版调客户控库存，只通过入库更新库存，因此库存服务只对转入单生效
                if (StringUtils.EqualsIgnoreCase(operateFormId, "STK_TRANSFEROUT") || StringUtils.EqualsIgnoreCase(operateFormId, "STK_TRANSFERIN"))
                {
                    // Reassigned for each entity; a missing value becomes "", which matches
                    // neither "A" nor "B".
                    vestonWay = item.DataEntity[VestonWayProKey] == null ? "" : item.DataEntity[VestonWayProKey].ToString();
                    // 交货方式为客户控库存，转出单不判断
                    if (StringUtils.EqualsIgnoreCase(operateFormId, "STK_TRANSFEROUT") && this.NeedFields.Keys.Contains("FStockOrgId") && StringUtils.EqualsIgnoreCase(NeedFields["FStockOrgId"].Key, "FStockInOrgId") && vestonWay.Equals("A")
                            || StringUtils.EqualsIgnoreCase(operateFormId, "STK_TRANSFERIN") && this.NeedFields.Keys.Contains("FStockOrgId") && StringUtils.EqualsIgnoreCase(NeedFields["FStockOrgId"].Key, "FStockOutOrgId") && vestonWay.Equals("B"))
                    {
                        // The entity gets no date check at all. This happens for a transfer-out
                        // bill checked against its inbound org with delivery mode "A", or a
                        // transfer-in bill checked against its outbound org with mode "B".
                        continue;
                    }
                }
                #endregion

                // A missing bill number becomes "" and then shows as empty in the error messages.
                billNo = item.DataEntity[NeedFields["FBillNo"].PropertyName] == null ? "" : item.DataEntity[NeedFields["FBillNo"].PropertyName].ToString();
                //当前单据日期
                DateTime preDocDate = Convert.ToDateTime(item[NeedFields[keyFieldKey].PropertyName]);
                //当前单据的组织ID和 货主ID
                GetBillStockOrgAndOwner(ref orgId, ref ownerId, ref ownerType,  item);
                // The helper overwrites orgId, ownerId and ownerType for every entity; an entity
                // is checked unless both ids are negative.
                if (orgId >= 0 || ownerId >= 0)
                {
                    DateTime tSysDate = KDTimeZone.MinSystemDateTime; //组织最大关账日期 会计期间
                    // When the org has no entry, FirstOrDefault returns a default pair whose value
                    // is DateTime.MinValue. That never exceeds the floor, so tSysDate keeps the
                    // floor.
                    var model = lstLastClose.FirstOrDefault(p => p.Key == orgId); //库存组织的最大关账日期
                    if (model.Value > KDTimeZone.MinSystemDateTime)
                    {
                        tSysDate = model.Value;
                    }

                    // Same floor-and-lookup pattern for a closing in progress; the null and count
                    // check covers a missing result.
                    DateTime markClosedate = KDTimeZone.MinSystemDateTime;  //月结过程日期控制
                    if (markDates != null && markDates.Count() > 0)
                    {
                        var markModel = markDates.FirstOrDefault(p => p.Key == orgId);
                        if (markModel.Value > KDTimeZone.MinSystemDateTime)
                        {
                            markClosedate = markModel.Value;
                        }
                    }

                    DateTime startStockDate = KDTimeZone.MinSystemDateTime;
                    object opdate;
                    // A missing key leaves opdate null, and a blank value also keeps the floor;
                    // both lead to the start-date error below.
                    dicStartDate.TryGetValue(orgId.ToString(), out opdate);
                    if (opdate != null && !string.IsNullOrWhiteSpace(opdate.ToString()))
                    {
                        startStockDate = Convert.ToDateTime(opdate);
                    }
                    // 库存关账采用等同于会计系统的管理方式
                    // 库存关账时间=Max（库存组织的启用日期，库存组织的最大关账日期，货主组织在核算系统的最后关账日期，库存组织正在关账的日期）

                    //库存组织为空的单据，无法匹配库存组织对应的启用日期，报库存组织还未设置启用日期
                    if (startStockDate == KDTimeZone.MinSystemDateTime)
                    {
                        // Without a start date no limit can be computed, so the bill fails here
                        // and the close dates are not consulted.
                        ValidationErrorInfo error = new ValidationErrorInfo("", item.DataEntity["Id"].ToString(), item.DataEntityIndex, 0, "StockBillTemplate000",
                                                     ResManager.LoadKDString("库存组织还未设置启用日期", "004075030003859", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]), "", ErrorLevel.Error);
                        validateContext.AddError(item.DataEntity, error);
                    }
                    else
                    {
                        // The owner close date counts only for owner type "BD_OwnerOrg" with a
                        // positive id; other owners keep the floor, so that date cannot win in
                        // GetMaxDate.
                        DateTime ownerMaxDate = KDTimeZone.MinSystemDateTime;  //货主组织在核算系统中的最后会计关账期间
                        if (ownerType == "BD_OwnerOrg" && ownerId > 0)
                        {

                            var ownerModel = lstOwnerLastClose.FirstOrDefault(p => p.Key == ownerId);
                            if (ownerModel.Value > KDTimeZone.MinSystemDateTime)
                            {
                                ownerMaxDate = ownerModel.Value;
                            }
                        }
                  
                        int type = 0;
                        // type is the array index of the winning date: 0 start, 1 stock close, 2
                        // owner close, 3 closing in progress. Example: start on day 1, stock close
                        // on day 31, owner close on day 15 and no closing give tdate day 31 and
                        // type 1.
                        DateTime tdate = GetMaxDate(new DateTime[] { startStockDate, tSysDate, ownerMaxDate, markClosedate }, out type); //以各日期中最大的日期提示

                       #region 日期校验
                        bool isPreDateFlag = false;
                        string preDateInfo = "";
                        if (oldDynamicObjects != null)
                        {
                            // Runs only on Save. For a stored bill already inside the closed
                            // period it returns an error text if the date was changed, and it sets
                            // isPreDateFlag either way.
                            preDateInfo = ValidatePreperiodDateChanged(Convert.ToInt64(item.DataEntity["Id"]), billNo, preDocDate, oldDynamicObjects, NeedFields[keyFieldKey], tdate, type, out isPreDateFlag);
                        }

                        if (!string.IsNullOrWhiteSpace(preDateInfo))
                        {
                            // A date change on a closed-period bill is reported in place of the
                            // ordinary range check.
                            ValidationErrorInfo error = new ValidationErrorInfo("", item.DataEntity["Id"].ToString(), item.DataEntityIndex, 0, "StockBillTemplate002", preDateInfo, "", ErrorLevel.Error);
                            validateContext.AddError(item.DataEntity, error);
                        }
                        else
                        {
                            bool failFlag = false;
                            string fail = string.Empty;
                            string dateName = "";
                            // With isPreDateFlag set, cases 1 to 3 leave failFlag false, so an
                            // unchanged stored bill inside the closed period still passes; case 0
                            // ignores the flag.
                            switch (type)
                            {
                                case 0:
                                    dateName = ResManager.LoadKDString("库存组织启用日期", "004075030003862", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                    // The start date is inclusive: a bill dated exactly on it
                                    // passes.
                                    failFlag = preDocDate < tdate;
                                    fail = ResManager.LoadKDString("单据{0}日期{1}必须大于或等于{2}{3}", "004075030003865", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                    break;
                                case 1:
                                    if (!isPreDateFlag)
                                    {
                                        dateName = ResManager.LoadKDString("库存组织最后关账日期", "004075030003868", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                        // Close dates are exclusive: with tdate on day 31, the
                                        // bill date must be at least day 32, since
                                        // tdate.AddDays(1) is the first allowed value.
                                        failFlag = preDocDate < tdate.AddDays(1);
                                        fail = ResManager.LoadKDString("单据{0}日期{1}必须大于{2}{3}", "004075030003871", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                    }
                                    break;
                                case 2:
                                    if (!isPreDateFlag)
                                    {
                                        dateName = ResManager.LoadKDString("货主组织在核算系统最后关账日期", "004075030003874", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                        // Same exclusive rule, applied to the owner organization's
                                        // accounting close date.
                                        failFlag = preDocDate < tdate.AddDays(1);
                                        fail = ResManager.LoadKDString("单据{0}日期{1}必须大于{2}{3}", "004075030003871", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                    }
                                    break;
                                case 3:
                                    if (!isPreDateFlag)
                                    {
                                        dateName = ResManager.LoadKDString("库存组织正在进行的库存关账日期", "004075000022493", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                        // Same exclusive rule, applied to a stock closing still in
                                        // progress.
                                        failFlag = preDocDate < tdate.AddDays(1);
                                        fail = ResManager.LoadKDString("单据{0}日期{1}必须大于{2}{3}", "004075030003871", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]);
                                    }
                                    break;
                                default:
                                    break;
                            }
                           
                            if (failFlag)
                            {
                                    // The format arguments are the bill number, the bill date, the
                                    // name of the winning date and that date, both dates as short
                                    // dates.
                                    ValidationErrorInfo error = new ValidationErrorInfo("", item.DataEntity["Id"].ToString(), item.DataEntityIndex, 0, "StockBillTemplate002", string.Format(fail, billNo, preDocDate.ToShortDateString(), dateName, tdate.ToShortDateString()), "", ErrorLevel.Error);
                                    validateContext.AddError(item.DataEntity, error);
                            }
                        }
                        #endregion
                    }
                    #endregion                
                }
            }
        }

        /// <summary>
        /// Returns an error text, or "" when the save may proceed. A new bill (id 0), an empty
        /// oldBills array, or a bill absent from oldBills returns "" with the flag false. For types
        /// 1 to 3, a stored date on or before compareDate sets the flag, and any change away from
        /// that date is rejected; type 0 never sets it.
        /// </summary>
        private string ValidatePreperiodDateChanged(long billId, string billNo, DateTime billDate, DynamicObject[] oldBills, Field billDatefield, DateTime compareDate,
            int dateType, out bool isPreperiodBill)
        {
            isPreperiodBill = false;
            if (billId == 0)
            {
                return "";
            }
            if (oldBills == null || oldBills.Length < 1)
            {
                return "";
            }
            // Old bills are matched to the current one by Id converted to long.
            DynamicObject oldBill = oldBills.FirstOrDefault(p => (billId == Convert.ToInt64(p["Id"])));
            if (oldBill == null)
            {
                return "";
            }

            string strInfo = "";
            DateTime oldBillDate = Convert.ToDateTime(oldBill[billDatefield.PropertyName]);
            switch (dateType)
            {
                case 1:
                    // Example: close on day 31 and a stored date of day 30 set the flag. A new
                    // date of day 35 differs, so it is rejected even though day 35 would pass the
                    // range check.
                    if (oldBillDate < compareDate.AddDays(1))
                    {
                        isPreperiodBill = true;
                        if (oldBillDate.CompareTo(billDate) != 0)
                        {
                            // Here compareDate is formatted with default DateTime formatting,
                            // unlike the short dates used in Validate's messages.
                            strInfo = string.Format(ResManager.LoadKDString("单据{0}库存组织最后关账日期为{1}，不允许修改此日期及以前单据的日期！", "004075030008992", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]), billNo, compareDate);
                        }
                    }
                    break;
                case 2:
                    if (oldBillDate < compareDate.AddDays(1))
                    {
                        isPreperiodBill = true;
                        if (oldBillDate.CompareTo(billDate) != 0)
                        {
                            strInfo = string.Format(ResManager.LoadKDString("单据{0}货主组织在核算系统最后关账日期为{1}，不允许修改此日期及以前单据的日期！", "004075030008993", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]), billNo, compareDate);
                        }
                    }
                    break;
                case 3:
                    if (oldBillDate < compareDate.AddDays(1))
                    {
                        isPreperiodBill = true;
                        if (oldBillDate.CompareTo(billDate) != 0)
                        {
                            strInfo = string.Format(ResManager.LoadKDString("单据{0}库存组织正在执行库存关账的日期为{1}，不允许修改此日期及以前单据的日期！", "004075030008994", Kingdee.BOS.Resource.SubSystemType.SCMC, new object[0]), billNo, compareDate);
                        }
                    }
                    break;
                default:
                    break;
            }

            return strInfo;
        }

        /// <summary>
        /// 重新加载旧数据
        /// </summary>
        /// <param name="validateContext"></param>
        /// <param name="entities"></param>
        /// <param name="selKeys">需要加载的字段</param>
        /// <returns></returns>
        private DynamicObject[] ReloadOldData(Kingdee.BOS.Context ctx,ValidateContext validateContext, IEnumerable<ExtendedDataEntity> entities, List<string> selKeys)
        {
            // Only ids above zero are loaded, so unsaved bills never appear in the result;
            // Distinct keeps each id once.
            List<object> lstId = entities.Where(p => Convert.ToInt64(p.DataEntity["Id"]) > 0).Select(p => p.DataEntity["Id"]).Distinct().ToList();
            if (lstId == null || lstId.Count < 0)
            {
                return null;
            }
           
            var viewService = Kingdee.BOS.App.ServiceHelper.GetService<Kingdee.BOS.Contracts.IViewService>();
            // The loaded type is built from a sub business info limited to selKeys, so only those
            // fields are read back.
            DynamicObject[] oldBaseInfos = viewService.Load(ctx, lstId.ToArray(), validateContext.BusinessInfo.GetSubBusinessInfo(selKeys).GetDynamicObjectType());
            if (oldBaseInfos != null && oldBaseInfos.Length > 0)
            {
                // Only stored bills whose status equals "C" are returned; when nothing was loaded
                // the method returns null.
                return oldBaseInfos.Where(p => "C".Equals(p[NeedFields["FDocumentStatus"].DynamicProperty.Name].ToString())).ToArray();
            }

            return null;
        }

        /// <summary>
        /// 取最大日期及对应的索引
        /// </summary>
        private DateTime GetMaxDate(DateTime[] dates, out int index)
        {
            // Each date is paired with its position in the array so the caller can tell which
            // source supplied the latest date.
            List<KeyValuePair<DateTime, int>> sortDateList = new List<KeyValuePair<DateTime, int>>();
            int i = 0;
            foreach (DateTime item in dates)
            {
                sortDateList.Add(new KeyValuePair<DateTime, int>(item, i));
                i++;
            }
            sortDateList.Sort((a, b) => b.Key.CompareTo(a.Key));
            // After the descending sort the first pair is the latest date. An empty array would
            // make this index throw ArgumentOutOfRangeException; Validate always passes four
            // dates.
            index = sortDateList[0].Value;
            return sortDateList[0].Key;
        }

        /// <summary>
        /// 获取当前单据集合的库存组织和货主的ID的集合
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <returns></returns>
        private List<long> GetOrgIds(ExtendedDataEntity[] dataEntities)
        {            
            // Ids are kept in first-seen order, and ids of zero or below are ignored. Example:
            // bills with stock org 100 and owners 200 and 100, both of type "BD_OwnerOrg", yield
            // [100, 200].
            List<Int64> orgIds = new List<long>();
            Int64 orgId = 0, ownerId = 0;
            string ownerType = "";
            foreach (ExtendedDataEntity item in dataEntities)
            {
                GetBillStockOrgAndOwner(ref orgId, ref ownerId, ref ownerType, item);
                if (orgId > 0 && !orgIds.Contains(orgId))
                {
                    orgIds.Add(orgId);
                }

                if (ownerType.Equals("BD_OwnerOrg") && ownerId > 0 && !orgIds.Contains(ownerId))
                {
                    orgIds.Add(ownerId);
                }
            }
            return orgIds;
        }

        /// <summary>
        /// 获取当前单据对应的库存组织、货主类型和OwnerID
        /// </summary>
        /// <param name="orgId">库存组织FID</param>
        /// <param name="ownerId">业务数据所属组织FID</param>
        /// <param name="ownerType">货主类型</param>
        /// <param name="dataEntity"></param>
        private void GetBillStockOrgAndOwner(ref Int64 orgId, ref Int64 ownerId, ref string ownerType, ExtendedDataEntity dataEntity)
        {
            #region 取库存组织ID

            // A field on the same entity as the date is read directly; otherwise it is read from
            // the parent, which must then be a DynamicObject. The "_Id" suffix reads the
            // referenced record's id property.
            if (StringUtils.EqualsIgnoreCase(this.NeedFields["FStockOrgId"].EntityKey, this.NeedFields[keyFieldKey].EntityKey))
            {
                orgId = Convert.ToInt64(dataEntity.DataEntity[this.NeedFields["FStockOrgId"].PropertyName + "_Id"]);
            }
            else
            {
                orgId = Convert.ToInt64(((DynamicObject)dataEntity.DataEntity.Parent)[this.NeedFields["FStockOrgId"].PropertyName + "_Id"]);
            }
            #endregion

            #region 取货主ID
            if (StringUtils.EqualsIgnoreCase(this.NeedFields["FOwnerIdHead"].EntityKey, this.NeedFields[keyFieldKey].EntityKey))
            {
                ownerId = Convert.ToInt64(dataEntity.DataEntity[this.NeedFields["FOwnerIdHead"].PropertyName + "_Id"]);
            }
            else
            {
                ownerId = Convert.ToInt64(((DynamicObject)dataEntity.DataEntity.Parent)[this.NeedFields["FOwnerIdHead"].PropertyName + "_Id"]);
            }
            #endregion

            #region 取货主类型
            if (StringUtils.EqualsIgnoreCase(this.NeedFields["FOwnerTypeIdHead"].EntityKey, this.NeedFields[keyFieldKey].EntityKey))
            {
                ownerType = dataEntity.DataEntity[this.NeedFields["FOwnerTypeIdHead"].PropertyName] == null ? "" : dataEntity.DataEntity[this.NeedFields["FOwnerTypeIdHead"].PropertyName].ToString();
            }
            else
            {
                ownerType = ((DynamicObject)dataEntity.DataEntity.Parent)[this.NeedFields["FOwnerTypeIdHead"].PropertyName] == null ? "" : ((DynamicObject)dataEntity.DataEntity.Parent)[this.NeedFields["FOwnerTypeIdHead"].PropertyName].ToString();
            }
            //单据体的库存组织都不存在，直接用表头的
            if (orgId < 0 && ownerId < 0)
            {
                // When both ids are negative, the owner type is read from the parent even if its
                // field sits on the entity itself.
                ownerType = ((DynamicObject)dataEntity.DataEntity.Parent)[this.NeedFields["FOwnerTypeIdHead"].PropertyName] == null ? "" : ((DynamicObject)dataEntity.DataEntity.Parent)[this.NeedFields["FOwnerTypeIdHead"].PropertyName].ToString();
            }
            #endregion
        }

        /// <summary>
        /// 是否为库存组织
        /// </summary>
        /// <param name="dyOrg"></param>
        /// <returns></returns>
        private bool IsStockOrgId(DynamicObject dyOrg)
        {
            // A null organization object yields false without reading any property.
            if (dyOrg == null)
            {
                return false;
            }

            // FORGFUNCTIONS is read as a comma-separated list of codes, and the method returns
            // true when any entry equals "103" exactly. A null property value would throw at
            // ToString.
            string orgFunctions = dyOrg["FORGFUNCTIONS"].ToString();
            string[] functionCodes = orgFunctions.Split(',');
            foreach (var item in functionCodes)
            {
                if (item == "103")
                {
                    return true;
                }
            }
            return false;
        }

    }


}
