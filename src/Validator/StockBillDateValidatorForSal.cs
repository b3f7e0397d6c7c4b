/*
 * Checks stock bill dates against organization dates and adds a blocking error to the validation
 * context for each breach. Each bill header date is checked against three dates of its stock
 * organization: the start date, the last close date, and the date of a stock close that is in
 * progress. Each entry row is checked against the last accounting close date of its owner
 * organization. Validate first collects every stock and owner organization id with GetOrgIds and
 * fetches all the dates for those ids in batch calls. It then loops over the bills; on Save,
 * ReloadOldData and ValidatePreperiodDateChanged find bills whose stored date already lies inside
 * a closed period. The NeedFields dictionary must hold every required key before Validate runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.K3.SCM.Contracts;
using Kingdee.K3.SCM.Core;
using Kingdee.BOS.Orm.Metadata.EntityElement;
using Kingdee.BOS.Contracts;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// 库存基础资料校验器-日期检查器
    /// 
    /// 该校验器用于校验当前单据的日期是否满足以下条件：
    /// 1、表头：大于库存组织最后关账日期；
    /// 2、表头：大于库存组织的启用日期；
    /// 3、表体：其中的一项大于货主组织在核算系统中的最后关账日期；
    /// 4、表头：不能小于库存组织正在执行库存（财务）关账的关账日期；
    /// 5、表头：当日期变更导致此单据不满足上述条件时，提示不允许修改库存（财务）关账关账日期及以前单据的日期；
    /// 6、表体：当日期变更导致此单据不满足上述条件时，提示不允许修改货主组织核算关账日期及以前单据的日期；
    /// </summary>
    public class StockBillDateValidatorForSal : AbstractValidator
    {
        /// <summary>
        /// 所需字段键，以逗号隔开
        /// </summary>
        private const string needFieldKeys = "FStockOrgId,FDate,FBillNo,FOwnerTypeId,FOwnerId,FDocumentStatus";

        /// <summary>
        /// 确保当所处理的实体记录集并不是当前业务单据类型（可能为单据体类型）时，
        /// Validator能通过关键字段键获取到相应的据实体(如FDate)
        /// </summary>
        private const string keyFieldKey = "FDate";

        /// <summary>
        /// 必须存在的save操作编码
        /// </summary>
        public static readonly string SAVEOPERNUM = "Save";

        /// <summary>
        /// 必须存在的字段字典
        /// 使用方法：NeedFields[keyFieldKey].PropertyName
        /// </summary>
        private Dictionary<string, Field> needFields;

        #region Validator

        /// <summary>
        /// 表体行需特别检查的委托
        /// </summary>
        /// <param name="entryRow"></param>
        /// <returns></returns>
        public delegate bool EntryNeedCheck(DynamicObject entryRow);

        /// <summary>
        /// 实体过滤器
        /// 在循环之前，对单据实体进行过滤
        /// </summary>
        public FiltDataEntities DataEntitiesFilter { get; set; }

        /// <summary>
        /// 获取或设置原始的需要的列对象
        /// </summary>
        public Dictionary<string, Field> NeedFields
        {
            // Validate and every helper read fields through this dictionary by the keys in
            // needFieldKeys, so it must be filled before validation runs; a missing key makes the
            // indexer throw KeyNotFoundException.
            get { return needFields; }
            set { this.needFields = value; }
        }

        /// <summary>
        /// 表体行特别检查的委托
        /// 如果该检查器不为空，则只需要检查复合该检查器的表体
        /// </summary>
        public EntryNeedCheck EntryNeedChecker { get; set; }

        #endregion

        #region Property

        /// <summary>
        /// 验证器的必须存在的字段键集合
        /// </summary>
        public static IEnumerable<string> NeedfieldKeys
        {
            // Splitting the constant gives the six required keys in their written order, with no
            // trimming, so the constant must not contain spaces.
            get { return needFieldKeys.Split(','); }
        }

        /// <summary>
        /// 验证器缺少必须字段时的提示信息
        /// </summary>
        public static string NoFetchFieldErrInfo
        {
            get { return ResManager.LoadKDString("库存单据必须包含库存组织(FStockOrgId)、日期(FDate)、单据编号(FBillNo)" +
                                                 "、明细货主类型(FOwnerTypeId)、明细货主(FOwnerId)、单据状态(FDocumentStatus)等字段", "004075030008970", SubSystemType.SCM); }
        }

        /// <summary>
        /// 字典中对应记录集关键字段的索引
        /// </summary>
        public static string KeyFieldKey
        {
            get { return keyFieldKey; }
        }

        #endregion
        #region 验证
        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="dataEntities">一个业务单据类型下的记录, 注：必须是同一个业务类型(表头或者表体)</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="ctx">上下文</param>
        /// <remarks></remarks>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            // A null or empty batch ends validation at once with no errors.
            if (ObjectUtils.IsNullOrEmpty((object)dataEntities) || dataEntities.Length == 0)
                return;

            // Starts from all entities; a filter that is set replaces this sequence, and only the
            // filtered entities are checked below.
            var checkEntities = dataEntities.AsEnumerable();
            //在循环之前，对单据实体进行过滤
            if (this.DataEntitiesFilter != null)
                checkEntities = DataEntitiesFilter(dataEntities);
            if (ObjectUtils.IsNullOrEmpty((object)dataEntities) || dataEntities.Length == 0)
                return;

            string billNo = "";
            long orgId = 0; //组织ID
            long ownerId = 0;
            string ownertypeId = "";
            //表头或表体的所有组织ID集
            List<long> orgIds = this.GetOrgIds(checkEntities.ToArray());
            // With no positive organization id there is nothing to look up, so the whole batch
            // passes.
            if (orgIds.Count() <= 0)
                return;

            //获取库存组织对应的最大关账日期（按组织分组）
            ICommonService commonService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetCommonService(ctx);
            var orgMaxCloseDates = commonService.GetMaxCloseDateByOrgId(ctx, orgIds, "STK");
            //获取库存组织对应的启用日期（按组织分组）
            IStartStockService startStockService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetStartStockService(ctx);
            // Start dates come back keyed by the organization id as a string, which is why the
            // lookup below uses orgId.ToString().
            Dictionary<string, object> orgdates = startStockService.GetBatchStockDate(ctx, orgIds);
            //获取库存组织正在执行库存关账的关账日期（按组织分组）
            IStockCloseService stockCloseService = Kingdee.K3.SCM.Contracts.ServiceFactory.GetStockCloseService(ctx);
            // Only organizations with a stock close in progress are expected in this result; other
            // organizations keep the MinSystemDateTime default below.
            IEnumerable<KeyValuePair<long, DateTime>> orgStockCloseDates = stockCloseService.GetOrgOperatingInfo(ctx, "STKCLOSING", orgIds);
            //货主组织最大关账日期
            IEnumerable<KeyValuePair<long, DateTime>> ownerMaxCloseDates = commonService.GetMaxCloseDateByOrgId(ctx, orgIds, "HS");
            //单据原始记录集，用于检查是否为业务发生后的单据
            DynamicObject[] oldBills = null;
            // Stored values are reloaded only for the Save operation. For any other operation
            // oldBills stays null, so the changed-date check is skipped and isPreperiodBill stays
            // false.
            if (validateContext.OperationNumber == SAVEOPERNUM)
            {
                List<string> selKeys = new List<string>() { 
                    //用于检查是否为业务发生后的单据
                    this.needFields[keyFieldKey].Key,
                    this.needFields["FDocumentStatus"].Key
                };
                // Only the date and status fields are loaded, which keeps the reload to the two
                // values the changed-date check needs.
                oldBills = ReloadOldData(ctx, validateContext, checkEntities, selKeys);
            }

            string msg = "";
            //以表头为单位检查单据日期
            foreach (ExtendedDataEntity head in checkEntities)
            {
                billNo = head.DataEntity[this.needFields["FBillNo"].PropertyName] == null ? "" : head.DataEntity[this.needFields["FBillNo"].PropertyName].ToString();
                // The date is read through the extended entity's indexer with the key field's
                // property name, so it works whether the entity is the header or an entry.
                DateTime billDate = Convert.ToDateTime(head[this.needFields[keyFieldKey].PropertyName]);

                // The stock organization comes from the entity itself or from its parent,
                // depending on where the stock organization field lives.
                this.GetBillStockOrg(ref orgId, head);
                if (orgId < 0)
                    continue;

                DateTime orgMaxCloseDate = KDTimeZone.MinSystemDateTime, //库存组织对应最后关账日期
                    orgBeginDate = KDTimeZone.MinSystemDateTime, //库存组织对应启用日期
                    orgStockCloseDate = KDTimeZone.MinSystemDateTime; //库存组织正在执行库存关账的关账日期

                //获取库存组织对应的最后关账日期（按组织分组）
                var orgclosedate = orgMaxCloseDates.FirstOrDefault(p => p.Key == orgId);
                // When no pair matches, FirstOrDefault returns a default pair whose Value is
                // DateTime.MinValue. Only a value later than MinSystemDateTime replaces the
                // default.
                if (orgclosedate.Value > KDTimeZone.MinSystemDateTime)
                    orgMaxCloseDate = orgclosedate.Value;

                //获取库存组织对应的启用日期（按组织分组）
                object orgdate;
                // A missing key leaves orgdate null, and a blank value is ignored too; either case
                // leaves the start date at its minimum and leads to the error below.
                orgdates.TryGetValue(orgId.ToString(), out orgdate);
                if (orgdate != null && !string.IsNullOrWhiteSpace(orgdate.ToString()))
                    orgBeginDate = Convert.ToDateTime(orgdate);
                // A missing start date makes every later comparison meaningless, so the bill gets
                // this single error and the loop moves on to the next bill.
                if (orgBeginDate == KDTimeZone.MinSystemDateTime)
                {
                    ValidationErrorInfo error = new ValidationErrorInfo(
                       "",
                       //唯一标识这个单据体数据的标识，方便处理提示信息
                       head.DataEntity["Id"].ToString(),
                       head.DataEntityIndex,
                       0,
                       "StockBillDateValidatorForSal000",
                       ResManager.LoadKDString("库存组织还未设置启用日期", "004075030003859", SubSystemType.SCM),
                       "",
                       ErrorLevel.SuccessStopOp);
                    //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                    //添加单据体级别的错误
                    validateContext.AddError(head.DataEntity, error);
                    continue;
                }

                //获取库存组织正在执行库存关账的关账日期（按组织分组）
                if (orgStockCloseDates != null && orgStockCloseDates.Count() > 0)
                {
                    // Uses the same default-pair rule as the last close date above: no match means
                    // the MinSystemDateTime default stays.
                    var orgstockclosedate = orgStockCloseDates.FirstOrDefault(p => p.Key == orgId);
                    if (orgstockclosedate.Value > KDTimeZone.MinSystemDateTime)
                        orgStockCloseDate = orgstockclosedate.Value;
                }

                bool isPreperiodBill = false;
                // DateTime.MaxValue stays here when no stored record is found. The row checks
                // below read that as "no earlier date" and fall through to the plain date
                // comparison.
                DateTime billOldDate = DateTime.MaxValue;//单据日期变更前上日期
                // The array order matters: the index of the latest date is passed on as dateType.
                // Index 0 is the start date (no comparison), 1 is the last close date and 2 is the
                // in-progress close date.
                DateTime[] maxDates = new DateTime[] { orgBeginDate, orgMaxCloseDate, orgStockCloseDate };
                int maxIdx = 0;
                // For example, start day 1, last close day 10 and closing day 12 give maxDate day
                // 12 with maxIdx 2.
                DateTime maxDate = GetMaxDate(maxDates, out maxIdx);//拿到这个序列中的最大值，
                //需要与之比较的日期
                string compareDateHashMsg = "";
                if (oldBills != null)
                    compareDateHashMsg = ValidatePreperiodDateChanged(Convert.ToInt64(head.DataEntity["Id"]), billNo, billDate, oldBills, needFields[keyFieldKey], maxDate, maxIdx, out isPreperiodBill, out billOldDate);
                // Changing the date of a bill inside a closed period blocks it outright, and the
                // header and row checks that follow are skipped.
                if (!string.IsNullOrWhiteSpace(compareDateHashMsg))
                {
                    ValidationErrorInfo error = new ValidationErrorInfo(
                        "",
                         //唯一标识这个单据体数据的标识，方便处理提示信息
                        head.DataEntity["Id"].ToString(),
                        head.DataEntityIndex,
                        0,
                        "StockBillTemplate002",
                        compareDateHashMsg,
                        "",
                        ErrorLevel.SuccessStopOp);
                    //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                    //添加单据体级别的错误
                    validateContext.AddError(head.DataEntity, error);
                    continue;
                }

                string titleKey = string.Empty;
                string titlePara = "";
                string primaryKeyValue = head.DataEntity["Id"].ToString();
                //表头单据日期校验库存组织的启用、关账日期
                if (!isPreperiodBill && billDate < orgBeginDate)
                {
                    titlePara = ResManager.LoadKDString("库存组织启用日期", "004075030003862", SubSystemType.SCM);
                    titleKey = ResManager.LoadKDString("单据{0}日期{1}必须大于或等于{2}{3}", "004075030003865", SubSystemType.SCM);
                    msg = string.Format(titleKey, billNo, billDate.ToShortDateString(), titlePara, orgBeginDate.ToShortDateString());
                    ValidationErrorInfo error = new ValidationErrorInfo(
                       "",
                       //唯一标识这个单据体数据的标识，方便处理提示信息
                       primaryKeyValue,
                       head.DataEntityIndex,
                       0,
                       "StockBillDateValidatorForSal001",
                       msg,
                       "",
                       ErrorLevel.SuccessStopOp);
                    //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                    //添加单据体级别的错误
                    validateContext.AddError(head.DataEntity, error);
                }

                // Adding one day turns the comparison into "after the close date" while the bill
                // date keeps its time part. For example, with a close date of day 10, a bill date
                // of day 10 at 15:00 is before day 11 at midnight and is rejected; day 11 passes.
                if (!isPreperiodBill && billDate < orgMaxCloseDate.AddDays(1))
                {
                    titlePara = ResManager.LoadKDString("库存组织最后关账日期", "004075030003868", SubSystemType.SCM);
                    titleKey = ResManager.LoadKDString("单据{0}日期{1}必须大于{2}{3}", "004075030003871", SubSystemType.SCM);
                    msg = string.Format(titleKey, billNo, billDate.ToShortDateString(), titlePara, orgMaxCloseDate.ToShortDateString());
                    ValidationErrorInfo error = new ValidationErrorInfo(
                       "",
                       //唯一标识这个单据体数据的标识，方便处理提示信息
                       primaryKeyValue,
                       head.DataEntityIndex,
                       0,
                       "StockBillDateValidatorForSal002",
                       msg,
                       "",
                       ErrorLevel.SuccessStopOp);
                    //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                    //添加单据体级别的错误
                    validateContext.AddError(head.DataEntity, error);
                }

                // The date of a stock closing that is running counts like the last close date.
                if (!isPreperiodBill && billDate < orgStockCloseDate.AddDays(1))
                {
                    titlePara = ResManager.LoadKDString("库存组织正在进行的库存关账日期", "004075000022493", SubSystemType.SCM);
                    titleKey = ResManager.LoadKDString("单据{0}日期{1}必须大于{2}{3}", "004075030003871", SubSystemType.SCM);
                    msg = string.Format(titleKey, billNo, billDate.ToShortDateString(), titlePara, orgStockCloseDate.ToShortDateString());
                    // None of the header checks uses continue, so one bill can collect several
                    // header errors and then still go on to the row checks.
                    validateContext.AddError(head.DataEntity, new ValidationErrorInfo("", primaryKeyValue, head.DataEntityIndex, 0, "StockBillDateValidatorForSal002", msg, "", ErrorLevel.SuccessStopOp));
                }

                // The entry collection is the entity that holds the FOwnerId field, read from the
                // header by that entity's property name.
                DynamicObjectCollection entryDyCol = head.DataEntity[needFields["FOwnerId"].Entity.DynamicProperty.Name] as DynamicObjectCollection;
                int rowIndex = 0;
                foreach (DynamicObject row in entryDyCol)
                {
                    // The index counts from 1 because it appears in user messages as the row
                    // number.
                    rowIndex++;
                    // The _Id suffix reads the raw id of the owner reference rather than the
                    // referenced object.
                    ownerId = Convert.ToInt64(row[needFields["FOwnerId"].PropertyName + "_Id"]);
                    ownertypeId = row[needFields["FOwnerTypeId"].PropertyName].ToString();
                    if (ownerId < 0)
                        continue;

                    // With no checker set, every row is checked; otherwise only rows the delegate
                    // accepts are checked.
                    if (EntryNeedChecker == null || EntryNeedChecker(row))
                    {
                        DateTime ownerMaxCloseDate = KDTimeZone.MinSystemDateTime; //货主组织对应的最大关账日期

                        // Only organization owners with a positive id get a close date; other
                        // owner types keep MinSystemDateTime.
                        if (ownertypeId == "BD_OwnerOrg" && ownerId > 0)
                        {
                            //获取货主组织对应的最大关账日期（按组织分组）
                            var ownerclosedate = ownerMaxCloseDates.FirstOrDefault(p => p.Key == ownerId);
                            if (ownerclosedate.Value > KDTimeZone.MinSystemDateTime)
                                ownerMaxCloseDate = ownerclosedate.Value;
                        }

                        // This branch is taken only when a stored date exists and lies on or
                        // before the owner's close date. Such a row errors only if the bill date
                        // was changed; keeping the old date passes.
                        if (billOldDate < ownerMaxCloseDate.AddDays(1))
                        {
                            //判断单据日期是否修改
                            if (billOldDate.CompareTo(billDate) != 0)
                            {
                                titleKey = ResManager.LoadKDString("单据{0}表体第{1}行货主组织在核算系统最后关账日期为{2}，不允许修改此日期及以前单据的日期！", "004075030008995", SubSystemType.SCM);
                                msg = string.Format(titleKey, billNo, rowIndex.ToString(), ownerMaxCloseDate.ToShortDateString());
                                ValidationErrorInfo error = new ValidationErrorInfo(
                                        "",
                                        //唯一标识这个单据体数据的标识，方便处理提示信息
                                        primaryKeyValue,
                                        head.DataEntityIndex,
                                        0,
                                        "StockBillDateValidatorForSal004",
                                        msg,
                                        "",
                                        ErrorLevel.SuccessStopOp);
                                //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                                //添加单据体级别的错误
                                validateContext.AddError(null, error);
                            }

                        }
                        else if (billDate < ownerMaxCloseDate.AddDays(1))
                        {
                            titlePara = ResManager.LoadKDString("货主组织在核算系统最后关账日期", "004075030003874", SubSystemType.SCM);
                            titleKey = ResManager.LoadKDString("单据{0}日期{1}必须大于表体第 {2} 行{3}{4}", "004075000018754", SubSystemType.SCM);
                            msg = string.Format(titleKey, billNo, billDate.ToShortDateString(), rowIndex.ToString(), titlePara, ownerMaxCloseDate.ToShortDateString());
                            ValidationErrorInfo error = new ValidationErrorInfo(
                                    "",
                                    //唯一标识这个单据体数据的标识，方便处理提示信息
                                    primaryKeyValue,
                                    head.DataEntityIndex,
                                    0,
                                    "StockBillDateValidatorForSal003",
                                    msg,
                                    "",
                                    ErrorLevel.SuccessStopOp);
                            //设置标识，阻断后面的操作，如果设置为ErrorLevel.SimpleMessage，则不阻断后面的操作

                            //添加单据体级别的错误
                            validateContext.AddError(null, error);
                        }
                    }
                }
            }
        }
        #endregion

        #region Inner Method
        /// <summary>
        /// 获取表头和表体的所有组织ID集
        /// </summary>
        /// <param name="dataEntities"></param>
        /// <returns></returns>
        private List<long> GetOrgIds(ExtendedDataEntity[] dataEntities)
        {
            // Ids are kept unique in first-seen order, so each organization is queried once even
            // when many bills share it.
            List<long> orgIds = new List<long>();

            long tmpOrgId = 0; //组织ID
            long tmpOnwerId = 0;
            string tmpOnwerTypeId = "";
            foreach (ExtendedDataEntity head in dataEntities)
            {
                // tmpOrgId is overwritten on each pass by the ref call, so the value from an
                // earlier bill is never reused.
                this.GetBillStockOrg(ref tmpOrgId, head);
                if (tmpOrgId > 0 && !orgIds.Contains(tmpOrgId))
                    orgIds.Add(tmpOrgId);

                DynamicObjectCollection entryDyCol = head.DataEntity[needFields["FOwnerId"].Entity.DynamicProperty.Name] as DynamicObjectCollection;
                foreach (DynamicObject row in entryDyCol)
                {
                    tmpOnwerId = Convert.ToInt64(row[needFields["FOwnerId"].PropertyName + "_Id"]);
                    tmpOnwerTypeId = row[needFields["FOwnerTypeId"].PropertyName].ToString();
                    // Owners of other types are left out, since only organization owners have an
                    // accounting close date to fetch.
                    if (tmpOnwerTypeId.Equals("BD_OwnerOrg") && tmpOnwerId > 0 && !orgIds.Contains(tmpOnwerId))
                        orgIds.Add(tmpOnwerId);
                }
            }
            return orgIds;
        }

        /// <summary>
        /// 获取单据库存组织ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="dataEntity"></param>
        private void GetBillStockOrg(ref long orgId, ExtendedDataEntity dataEntity)
        {
            //如果业务对象相等
            if (StringUtils.EqualsIgnoreCase(this.needFields["FStockOrgId"].EntityKey, this.needFields[keyFieldKey].EntityKey))
                orgId = Convert.ToInt64(dataEntity.DataEntity[needFields["FStockOrgId"].PropertyName + "_Id"]);
            else
                orgId = Convert.ToInt64(((DynamicObject)dataEntity.DataEntity.Parent)[needFields["FStockOrgId"].PropertyName + "_Id"]);
        }

        /// <summary>
        /// 返回日期数组中最大的那个
        /// </summary>
        /// <param name="dates">日期数组</param>
        /// <param name="index">最大日期在数组中的下标</param>
        /// <returns></returns>
        private DateTime GetMaxDate(DateTime[] dates, out int index)
        {
            // Each date is paired with its position so the caller learns which source supplied the
            // latest date.
            List<KeyValuePair<DateTime, int>> sortDateList = new List<KeyValuePair<DateTime, int>>();
            int j = 0;
            foreach (DateTime date in dates)
            {
                sortDateList.Add(new KeyValuePair<DateTime, int>(date, j));
                j++;
            }
            //对提取出来的日期数组进行排序，Key是日期，Value是数组下标
            sortDateList.Sort((KeyValuePair<DateTime, int> a, KeyValuePair<DateTime, int> b) =>
            {
                // Comparing b to a sorts in descending order, so element 0 is the latest date. The
                // array must not be empty, or the index below throws.
                return b.Key.CompareTo(a.Key);
            }
            );
            index = sortDateList[0].Value;
            return sortDateList[0].Key;//提取出最大日期返回
        }

        /// <summary>
        /// 检查操作前后的日期变动
        /// </summary>
        /// <param name="billId">当前单据ID</param>
        /// <param name="billNo">单据编号</param>
        /// <param name="billDate">单据日期</param>
        /// <param name="oldBills">原数据集合</param>
        /// <param name="billDatefield">日期字段描述</param>
        /// <param name="compareDate">进行比较的日期</param>
        /// <param name="dateType">int型参数，=1表示比较日期为库存组织最后关账日期，=2表示比较日期为正在进行库存关账操作的日期，其它值不比较</param>
        /// <param name="isPreperiodBill">单据原日期是否在比较日期及以前</param>
        /// <param name="billOldDate">单据修改前的日期</param>
        /// <returns>单据原日期在比较日期及以前且日期被修改时返回错误信息，否则返回空串</returns>
        private string ValidatePreperiodDateChanged(long billId, string billNo, DateTime billDate,
                                                   DynamicObject[] oldBills,
                                                   Field billDatefield, DateTime compareDate, int dateType, out bool isPreperiodBill, out DateTime billOldDate)
        {
            // The out values are set before any early return, so callers always get MaxValue and
            // false when no stored record applies.
            billOldDate = DateTime.MaxValue;
            isPreperiodBill = false;//是否为特殊业务
            // An id of 0 marks a bill that has not been saved yet, so it has no stored date to
            // compare with.
            if (billId == 0)//区分单据是新增还是修改
                return "";
            if (oldBills == null || oldBills.Length < 1)
                return "";

            // Only bills that ReloadOldData kept, matched by id, are found; any other bill returns
            // an empty message.
            var oldBill = oldBills.FirstOrDefault(p => billId == Convert.ToInt64(p["Id"]));
            //如果单据已经发生业务，则匹配出该单据
            if (oldBill == null)
                return "";

            string errMsg = "";

            //判断该单据加载出来的日期（还没有修改之前的日期）
            billOldDate = Convert.ToDateTime(oldBill[billDatefield.PropertyName]);
            switch (dateType)
            {
                //表明比较日期是最后关账日期，那么当前日期是否在最后关账截至日期之前
                case 1:
                    // A stored date on or before the last close date marks the bill as
                    // prior-period even when its date is unchanged. The error message is produced
                    // only when the date differs.
                    if (billOldDate < compareDate.AddDays(1))
                    {
                        if (billOldDate.CompareTo(billDate) != 0)//如果单据日期发生修改
                        {
                            //单据在库存组织最后关账日期之前，不允许修改日期
                            errMsg = string.Format(ResManager.LoadKDString("单据{0}库存组织最后关账日期为{1}，不允许修改此日期及以前单据的日期！", "004075030008992", SubSystemType.SCM), billNo, compareDate);
                        }
                        isPreperiodBill = true; //单据在库存组织最后关账日期之前，把它当做特殊业务处理
                    }
                    break;
                //表明比较日期是正在执行库存关账的日期，那么当前日期是否在执行库存关账的日期之前
                case 2:
                    // Works like case 1, but against the date of the stock close that is in
                    // progress, with its own message.
                    if (billOldDate < compareDate.AddDays(1))
                    {
                        isPreperiodBill = true; //单据在库存组织当前执行关账日期之前，把它当做特殊业务处理
                        if (billOldDate < compareDate.AddDays(1) && billOldDate.CompareTo(billDate) != 0)
                        {
                            //单据在库存组织当前执行关账日期之前，不允许操作
                            errMsg = string.Format(ResManager.LoadKDString("单据{0}库存组织正在执行库存关账的日期为{1}，不允许修改此日期及以前单据的日期！", "004075030008994", SubSystemType.SCM), billNo, compareDate);
                        }
                    }
                    break;
                //不比较日期
                case 0:
                // Index 0 means the start date is the latest of the three, so no stored-date rule
                // applies and the bill goes through the normal header checks.
                default:
                    break;
            }
            return errMsg;
        }

       
        /// <summary>
        /// 当保存时，根据校验选择的键，重新查询单据取得单据的日期值字段和单据状态等字段的值
        /// 其它操作的单据已经是最新的数据
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="validateContext">校验上下文</param>
        /// <param name="entities">需要重新加载的单据</param>
        /// <param name="selKeys">需要加载的字段键</param>
        private DynamicObject[] ReloadOldData(Context ctx, ValidateContext validateContext, IEnumerable<ExtendedDataEntity> entities, List<string> selKeys)
        {
            // Only bills with a positive id are looked up, since unsaved bills have no stored
            // record.
            List<object> pkList = entities.Where(p => Convert.ToInt64(p.DataEntity["Id"]) > 0).Select(p => p.DataEntity["Id"]).Distinct().ToList();
            if (pkList == null || pkList.Count < 0)
                return null;

            //在数据库中加载以前的单据值，缓存结果集
            IViewService service = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
            // A sub business info built from the selected keys limits the load to the date and
            // status fields of the listed bills.
            DynamicObject[] loadedBillObj = service.Load(ctx, pkList.ToArray(), validateContext.BusinessInfo.GetSubBusinessInfo(selKeys).GetDynamicObjectType());
            if (loadedBillObj != null && loadedBillObj.Length > 0)
            {
                //过滤业务发生后的单据
                return loadedBillObj.Where(p => "C".Equals(p[needFields["FDocumentStatus"].DynamicProperty.Name].ToString())).ToArray();
            }
            return null;
        }
        #endregion
    }
}
