/*
 * Fills a text template with values read from bills and returns it as one line with all line
 * breaks removed. The template names form fields by display name in braces.
 * ConvetToRunTimeValueContent first builds a field catalogue from the form metadata with
 * InitDynamicTextData, which must run before any parsing because later steps read the instance
 * fields it fills. It then rewrites display names to field keys and splits the template into
 * groups at lines that hold only "##". Each group is parsed into per-line placeholder lists and
 * checked so that no line mixes fields of two entries. SetLineVars then renders each group by
 * querying bill data and substituting values line by line.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Kingdee.K3.SCM.App
{
    /// <summary>
    /// 动态文本变量解析通用工具
    /// </summary>
    public class DynamicTextParseAppUtils
    {
        /// <summary>
        /// Wraps a DynamicObject so it can be passed where an IDataRow is expected; GetLineContent
        /// wraps each query row in it before calling FormatVal.
        /// </summary>
        private class DynamicDataRow : IDataRow
        {
            private DynamicObject dataEntity;

            public DynamicDataRow(DynamicObject dataEntity)
            {
                this.dataEntity = dataEntity;
            }

            public bool ColumnContains(string fieldName)
            {
                // A column counts as present when the object's type declares a property of that
                // name, whatever its value.
                return dataEntity.DynamicObjectType.Properties.ContainsKey(fieldName);
            }

            public object this[string fieldName]
            {
                get
                {
                    return dataEntity[fieldName];
                }
            }
        }

        /// <summary>
        /// 动态文本变量项
        /// </summary>
        private class DynamicTextVar
        {
            /// <summary>
            /// 字段KEY
            /// </summary>
            public string Key { get; set; }
            /// <summary>
            /// 字段标识
            /// </summary>
            public string Text { get; set; }

            /// <summary>
            /// 变量类型
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// 单据体主键
            /// </summary>
            public string TypeId { get; set; }
            /// <summary>
            /// 单据体名称
            /// </summary>
            public string TypeName { get; set; }

            /// <summary>
            /// 是否是数值类型
            /// </summary>
            public bool IsNumber { get; set; }
        }

        /// <summary>
        /// 动态文本变量行
        /// </summary>
        private class DynamicTextLineVar : DynamicTextVar
        {
            /// <summary>
            /// 行号
            /// </summary>
            public int LineNo { get; set; }
        }

        /// <summary>
        /// 变量类型_单据头
        /// </summary>
        private const string VarTypeBillHead = "BillHead";
        /// <summary>
        /// 变量类型_单据体
        /// </summary>
        private const string VarTypeBillEntry = "BillEntry";

        /// <summary>
        /// 设计态动态文本变量列表
        /// </summary>
        private DynamicTextVar[] designDynamicTextVars;
        /// <summary>
        /// 格式化文本用的数据元数据
        /// </summary>
        private BusinessInfo formatBusinseeInfo;
        /// <summary>
        /// 初始化动态文本数据
        /// </summary>
        /// <param name="busInfo"></param>
        private void InitDynamicTextData(BusinessInfo busInfo)
        {
            // The metadata is kept for CreateLinkDynamicTextLineVar, which resolves fields by key
            // during parsing; the catalogue built below replaces the previous one on every call.
            formatBusinseeInfo = busInfo;
            JSONArray headData = new JSONArray();
            JSONArray itemData = new JSONArray();
            List<DynamicTextVar> TextVarTmp = new List<DynamicTextVar>();
            List<Entity> entityList = busInfo.Entrys;
            string entityName = string.Empty;
            string entityType = string.Empty;

            // Only the header (root) entity and sub entities give variables; every other entity
            // type is skipped, so placeholders naming its fields stay as literal text.
            foreach (var v in entityList)
            {
                if (v.EntityType == EntityType.RootEntity)
                {
                    entityName = v.Name.ToString();
                    entityType = VarTypeBillHead;
                }
                else if (v.EntityType == EntityType.SubEntity)
                {
                    entityName = v.Name.ToString();
                    entityType = VarTypeBillEntry;
                }
                else
                {
                    continue;
                }
                foreach (var f in v.Fields)
                {
                    // Multi-select assistant, multi-select base data and proxy fields get no
                    // variable, so a placeholder naming them is left unreplaced.
                    if (f is MulAssistantField
                        || f is MulBaseDataField
                        || f is ProxyField
                        )
                    {
                        continue;
                    }

                    string fieldKey = f.Key;
                    string fieldName = f.Name.ToString();
                    // A base data field is addressed through its display property. If
                    // SrcDisplayFieldName is "FName", key "FMaterialId" becomes
                    // "FMaterialId.FName", which GetLineContent later reads from the query column
                    // "FMaterialId_FName".
                    if (f is BaseDataField bField)
                    {
                        fieldKey = $"{fieldKey}.{bField.SrcDisplayFieldName}";
                    }
                    var op = new JSONArray();
                    op.Add(entityName);
                    op.Add(fieldKey);
                    op.Add(fieldName);
                    op.Add(entityType);
                    itemData.Add(op);
                    if (entityType == VarTypeBillHead)
                    {
                        headData.Add(op);
                    }
                    // TypeId holds the entity id that CheckContentVars groups by, and IsNumber is
                    // set only for DecimalField instances so that FormatVal trims their values.
                    DynamicTextVar varItem = new DynamicTextVar()
                    {
                        Key = fieldKey,
                        Text = fieldName,
                        TypeId = v.Id,
                        Type = entityType,
                        TypeName = entityName,
                        IsNumber = (f is DecimalField)
                    };
                    TextVarTmp.Add(varItem);
                }
            }
            designDynamicTextVars = TextVarTmp.ToArray();
        }

        /// <summary>
        /// 根据内容设置对应变量行数据
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="busInfo"></param>
        /// <param name="beforeParseText"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public string ConvetToRunTimeValueContent(Context ctx, BusinessInfo busInfo, string beforeParseText, string[] ids)
        {
            // A blank template returns an empty string before any metadata or query work is done.
            if (string.IsNullOrWhiteSpace(beforeParseText))
            {
                return string.Empty;
            }

            //初始化动态文本数据
            InitDynamicTextData(busInfo);
            // From here on, placeholders hold field keys instead of display names, and every later
            // match is done by key.
            string currentFormBeforeCfg = DynamicTextDesignToRunTime(beforeParseText);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(currentFormBeforeCfg))
            {
                return currentFormBeforeCfg;
            }

            // The first entity's key field is both the column the ids are filtered on and the sort
            // column of every query, so ids must be values of that key.
            string pkFieldName = busInfo.Entrys[0].EntryPkFieldName;
            string formId = busInfo.GetForm().Id;

            // "\r\n", '\r' and '\n' each end a line, so a template saved with either line ending
            // gives the same lines.
            string[] varLines = currentFormBeforeCfg.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            StringBuilder returnContent = new StringBuilder(1024);
            StringBuilder body = new StringBuilder(1024);
            // bSingleLine flips at each "##". The group closed by the first, third, ... marker is
            // rendered with all ids at once, line by line. The group closed by the second, fourth,
            // ... marker is rendered whole for one id before the next.
            bool bSingleLine = false;

            int currentLineIdx = 0;
            int rowIdxInit = 0;
            // Example with ids 1 and 2 and the template "L1", "L2", "##", "L3", "L4", "##". The
            // first group gives L1(1), L1(2), L2(1), L2(2). The second gives L3(1), L4(1), L3(2),
            // L4(2).
            foreach (var line in varLines)
            {
                currentLineIdx++;
                // Only a line that is exactly "##", with no spaces, acts as a marker, and the
                // marker line itself never reaches the output.
                if (line.Equals("##"))
                {
                    #region 单组多行处理
                    if (bSingleLine == true)
                    {
                        bSingleLine = false;
                        var lineVarTuple = ParseDynamicText(body.ToString());
                        if (!CheckContentVars(lineVarTuple.Item1, lineVarTuple.Item2, rowIdxInit))
                        {
                            return string.Empty;
                        }
                        // Calling SetLineVars with one id at a time repeats the whole group per
                        // bill, at the cost of separate queries for each id and line.
                        foreach (var id in ids)
                        {
                            returnContent.Append(SetLineVars(ctx, formId, pkFieldName, new string[] { id },
                                lineVarTuple.Item1, lineVarTuple.Item2));
                        }
                        body.Clear();
                    }
                    else
                    {
                        bSingleLine = true;
                        var lineVarTuple = ParseDynamicText(body.ToString());
                        if (!CheckContentVars(lineVarTuple.Item1, lineVarTuple.Item2, rowIdxInit))
                        {
                            return string.Empty;
                        }
                        returnContent.Append(SetLineVars(ctx, formId, pkFieldName, ids, lineVarTuple.Item1, lineVarTuple.Item2));
                        body.Clear();
                    }
                    // rowIdxInit keeps the one-based template line number of the last marker so
                    // that CheckContentVars can report absolute line numbers.
                    rowIdxInit = currentLineIdx;
                    #endregion
                }
                else
                {
                    // Lines are rejoined with "\r" for ParseDynamicText to split again. Because
                    // the body always ends with "\r", each group gets one trailing empty line
                    // there.
                    body.Append(line);
                    body.Append("\r");
                }
            }
            // Text after the last marker, or the whole template when it has no marker, is rendered
            // with all ids together, like the group before an odd-numbered marker.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(body))
            {
                #region 解析最后一组
                var lineVarTuple = ParseDynamicText(body.ToString());
                if (!CheckContentVars(lineVarTuple.Item1, lineVarTuple.Item2, rowIdxInit))
                {
                    return string.Empty;
                }
                returnContent.Append(SetLineVars(ctx, formId, pkFieldName, ids, lineVarTuple.Item1, lineVarTuple.Item2));
                #endregion
            }
            //处理兼容
            return returnContent.ToString().Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// 解析动态文本中的变量
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private Tuple<List<DynamicTextLineVar>, Dictionary<int, string>> ParseDynamicText(string content)
        {
            // dicLines keeps every line, empty ones included, under consecutive indexes from 0, so
            // SetLineVars can walk them by index and rebuild the group line for line.
            string[] contentLines = content.Split(new char[] { '\r', '\n' });
            List<DynamicTextLineVar> lstLineVar = new List<DynamicTextLineVar>();
            Dictionary<int, string> dicLines = new Dictionary<int, string>(contentLines.Length);
            for (int index = 0; index < contentLines.Length; index++)
            {
                dicLines.Add(index, contentLines[index]);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(contentLines[index]))
                {
                    continue;
                }
                var splitKeys = contentLines[index].Split('{');//模板存储格式为{key},由于日志中，有些变量未设置值，会导致不能正确分析变量key的结束标识，因此这里采取以前一个变量的开始标识为检测依据
                foreach (string s in splitKeys)
                {
                    // The text before the first '}' of each piece is the candidate key; a piece
                    // without '}' holds no key. The first piece, before any '{', is checked too,
                    // so a line starting "FQty} x" yields key FQty.
                    var i = s.IndexOf('}');
                    if (i >= 0)
                    {
                        string key = s.Substring(0, i);
                        // Unknown keys add nothing and stay in the output as typed. A key written
                        // twice on a line is added twice.
                        var dv = designDynamicTextVars.FirstOrDefault(m => m.Key == key);
                        if (dv != null)
                        {
                            lstLineVar.Add(new DynamicTextLineVar()
                            {
                                LineNo = index,
                                Key = dv.Key,
                                Text = dv.Text,
                                TypeId = dv.TypeId,
                                Type = dv.Type,
                                TypeName = dv.TypeName,
                                IsNumber = dv.IsNumber
                            });
                            // Amount, price and quantity fields pull in the digits property of
                            // their controlling field. That column is then queried, and its entity
                            // takes part in the entry check for this line.
                            DynamicTextLineVar linkVar = CreateLinkDynamicTextLineVar(key, index);
                            if (linkVar != null)
                            {
                                lstLineVar.Add(linkVar);
                            }
                        }
                    }
                }
            }
            return new Tuple<List<DynamicTextLineVar>, Dictionary<int, string>>(lstLineVar, dicLines);
        }

        /// <summary>
        /// 创建动态变量关联的动态变量行
        /// </summary>
        /// <param name="srcFieldKey"></param>
        /// <param name="rowIdx"></param>
        /// <returns></returns>
        private DynamicTextLineVar CreateLinkDynamicTextLineVar(string srcFieldKey, int rowIdx)
        {
            // The result is null when the field is none of the three types, has no controlling
            // field or entity, or when that entity is neither header nor entry. The branches
            // differ only in the suffix: control key "FX" gives "FX.FAmountDigits",
            // "FX.FPriceDigits" or "FX.FPrecision". GetLineContent substitutes only catalogue
            // keys, so this variable is not written into the text unless the catalogue holds the
            // same key.
            Field fieldRt = formatBusinseeInfo.GetField(srcFieldKey);
            // 金额类型变量添加小数位字段
            if (fieldRt is AmountField)
            {
                var af = fieldRt as AmountField;
                if (af == null || af.ControlField == null || af.ControlField.Entity == null)
                {
                    return null;
                }
                string typeId;
                if (af.ControlField.Entity.EntityType == EntityType.RootEntity)
                {
                    typeId = VarTypeBillHead;
                }
                else if (af.ControlField.Entity.EntityType == EntityType.SubEntity)
                {
                    typeId = VarTypeBillEntry;
                }
                else
                {
                    return null;
                }
                DynamicTextLineVar dynamicTextLineVar = new DynamicTextLineVar()
                {
                    LineNo = rowIdx,    // 行号
                    Key = $"{af.ControlField.Key}.{"FAmountDigits"}",   // 金额变量对应+小数位字段的key
                    Text = af.ControlField.Name.ToString(), // 金额变量对应+小数位字段的名称
                    TypeId = af.ControlField.Entity.Id, // 已知：单据体ID
                    Type = typeId,                      // 已知：单据头 或 单据体 这两个常量
                    TypeName = af.ControlField.Entity.Name.ToString(),  // 已知参考：与父字段相同，但是先采用简单实现。
                    IsNumber = false                    // 原变量：=fieldItem.IsNumber，小数位字段采用false
                };
                return dynamicTextLineVar;
            }// 单价类型变量添加小数位字段
            else if (fieldRt is PriceField)
            {
                var pf = fieldRt as PriceField;
                if (pf == null || pf.ControlField == null || pf.ControlField.Entity == null)
                {
                    return null;
                }
                string typeId;
                if (pf.ControlField.Entity.EntityType == EntityType.RootEntity)
                {
                    typeId = VarTypeBillHead;
                }
                else if (pf.ControlField.Entity.EntityType == EntityType.SubEntity)
                {
                    typeId = VarTypeBillEntry;
                }
                else
                {
                    return null;
                }
                DynamicTextLineVar dynamicTextLineVar = new DynamicTextLineVar()
                {
                    LineNo = rowIdx,    // 行号
                    Key = $"{pf.ControlField.Key}.{"FPriceDigits"}",   // 单价变量对应+小数位字段的key
                    Text = pf.ControlField.Name.ToString(), // 单价变量对应+小数位字段的名称
                    TypeId = pf.ControlField.Entity.Id, // 已知：单据体ID
                    Type = typeId,                      // 已知：单据头 或 单据体 这两个常量
                    TypeName = pf.ControlField.Entity.Name.ToString(),  // 已知参考：与父字段相同，但是先采用简单实现。
                    IsNumber = false                    // 原变量：=fieldItem.IsNumber，小数位字段采用false
                };
                return dynamicTextLineVar;
            }// 数量类型变量添加小数位字段
            else if (fieldRt is QtyField)
            {
                var qf = fieldRt as QtyField;
                if (qf == null || qf.ControlField == null || qf.ControlField.Entity == null)
                {
                    return null;
                }
                string typeId;
                if (qf.ControlField.Entity.EntityType == EntityType.RootEntity)
                {
                    typeId = VarTypeBillHead;
                }
                else if (qf.ControlField.Entity.EntityType == EntityType.SubEntity)
                {
                    typeId = VarTypeBillEntry;
                }
                else
                {
                    return null;
                }
                DynamicTextLineVar dynamicTextLineVar = new DynamicTextLineVar()
                {
                    LineNo = rowIdx,    // 行号
                    Key = $"{qf.ControlField.Key}.{"FPrecision"}",   // 数量变量对应+小数位字段的key
                    Text = qf.ControlField.Name.ToString(), // 数量变量对应+小数位字段的名称
                    TypeId = qf.ControlField.Entity.Id, // 已知：单据体ID
                    Type = typeId,                      // 已知：单据头 或 单据体 这两个常量
                    TypeName = qf.ControlField.Entity.Name.ToString(),  // 已知参考：与父字段相同，但是先采用简单实现。
                    IsNumber = false                    // 原变量：=fieldItem.IsNumber，小数位字段采用false
                };
                return dynamicTextLineVar;
            }
            return null;
        }

        /// <summary>
        /// 检查内容变量
        /// </summary>
        /// <param name="listVars"></param>
        /// <param name="dicLines"></param>
        /// <param name="iLineInit"></param>
        private bool CheckContentVars(List<DynamicTextLineVar> listVars, Dictionary<int, string> dicLines, int iLineInit)
        {
            // For each line, entry variables are grouped by entity id, and more than one group
            // means the line mixes two entries. Header variables are ignored. The method returns
            // true or throws a KDException listing every offending line.
            StringBuilder sb = new StringBuilder(520);
            for (int index = 0; index < dicLines.Count; index++)
            {
                var grps = listVars.Where(m => m.LineNo == index && m.Type == VarTypeBillEntry).GroupBy(m => m.TypeId);
                if (grps.Count() > 1)
                {
                    // The reported number adds the line of the marker before the group (0 for
                    // the first group) to the one-based index inside the group.
                    sb.AppendLine($"{ResManager.LoadKDString("变量不是同一个单据体的字段！行号：", "002014000007558", SubSystemType.SCM)}{index + 1 + iLineInit}");
                }
            }
            string errMsg = sb.ToString();
            if (string.IsNullOrWhiteSpace(errMsg))
            {
                return true;
            }
            throw new KDException("", errMsg);
        }

        /// <summary>
        /// Walks the group's lines in order and appends a line break after each rendered piece; the
        /// caller strips these breaks later. Lines without variables are copied once, whatever the
        /// number of ids. With no ids, lines holding variables produce nothing.
        /// </summary>
        private string SetLineVars(Context ctx, string formId, string entryPkFieldName,
            string[] ids,
            List<DynamicTextLineVar> listVars, Dictionary<int, string> dicLines)
        {
            StringBuilder sb = new StringBuilder(1024);
            for (int currentLineNo = 0; currentLineNo < dicLines.Count; currentLineNo++)
            {
                string line = dicLines[currentLineNo];
                var vars = listVars.Where(m => m.LineNo == currentLineNo).ToList();
                var varsCount = vars.Count;
                if (varsCount == 0)
                {
                    sb.AppendLine(line);
                    continue;
                }
                int headVarsCount = vars.Count(m => m.Type == VarTypeBillHead);
                // A header-only line followed by a line holding entry variables is rendered as a
                // header/detail pair from a single query.
                if (varsCount == headVarsCount)
                {
                    if (listVars.Count(m => m.LineNo == currentLineNo + 1 && m.Type == VarTypeBillEntry) > 0)
                    {
                        var keysCurrentLine = new List<string>();
                        keysCurrentLine.AddRange(vars.Select(m => m.Key));
                        keysCurrentLine.AddRange(listVars.Where(m => m.LineNo == currentLineNo + 1).Select(m => m.Key));
                        keysCurrentLine = keysCurrentLine.Distinct().ToList();

                        // The key field comes first, then the keys of both lines without
                        // duplicates: key field "P" with keys K1 and K2 gives "P,K1,K2".
                        string selectField = string.Format("{0},{1}", entryPkFieldName, string.Join(",", keysCurrentLine.ToArray()));
                        // Each id is quoted with its single quotes doubled and null treated as
                        // empty, so O'1 gives "P in ('O''1')". Rows are later matched against the
                        // raw id string.
                        string filter = string.Format("{0} in ('{1}')", entryPkFieldName, string.Join("','", ids.Select(m => (m ?? string.Empty).Replace("'", "''"))));
                        DynamicObjectCollection col = GetBillData(ctx, formId, entryPkFieldName, selectField, filter);
                        foreach (string id in ids)
                        {
                            // When no row matches this id, only an empty line is written for it.
                            var csrs = col.Where(m => m[entryPkFieldName].ToString() == id).ToList();
                            if (csrs.Count > 0)
                            {
                                // The header line uses only the first row because header values
                                // repeat on every entry row. The entry line is written once per
                                // row.
                                var csrLine1 = GetLineContent(csrs.Take(1), keysCurrentLine, dicLines[currentLineNo]);
                                sb.Append(csrLine1);

                                var csrLine2 = GetLineContent(csrs, keysCurrentLine, dicLines[currentLineNo + 1]);
                                sb.Append(csrLine2);
                            }
                            sb.AppendLine(string.Empty);
                        }
                        // The next line has already been rendered, so it is skipped here; the
                        // loop's increment then moves past it.
                        currentLineNo = currentLineNo + 1;//处理头信息行及单据体行不同值，需要处理两行不同的内容。
                        continue;
                    }
                }
                #region 普通处理
                // Otherwise the line is queried on its own and written once per returned row for
                // each id, in the order of ids.
                var keys = vars.Select(m => m.Key).ToArray();
                string select = string.Format("{0},{1}", entryPkFieldName, string.Join(",", keys));
                string fil = string.Format("{0} in ('{1}')", entryPkFieldName, string.Join("','", ids.Select(m => (m ?? string.Empty).Replace("'", "''"))));
                DynamicObjectCollection c = GetBillData(ctx, formId, entryPkFieldName, select, fil);
                foreach (var id in ids)
                {
                    var curRs = c.Where(m => m[entryPkFieldName].ToString() == id).ToList();
                    if (curRs.Count > 0)
                    {
                        var clineStr = GetLineContent(curRs, keys, dicLines[currentLineNo]);
                        sb.Append(clineStr);
                    }
                    sb.AppendLine(string.Empty);
                }
                #endregion
            }
            return sb.ToString();
        }

        #region 辅助方法
        private string GetLineContent(IEnumerable<DynamicObject> data, IEnumerable<string> keys, string line)
        {
            StringBuilder sb = new StringBuilder(1024);
            // Only catalogue variables among the keys are substituted. Replacing a key absent from
            // the line does nothing, so the pair path can pass both lines' keys.
            var vars = designDynamicTextVars.Where(m => keys.Contains(m.Key)).ToList();
            foreach (var d in data)
            {
                var dataRow = new DynamicDataRow(d);//将动态对象使用代理类转换成IDataRow
                string newLine = line;
                foreach (var v in vars)
                {
                    // Query columns for dotted keys come back with underscores:
                    // "FMaterialId.FName" is read as "FMaterialId_FName".
                    var beforeFormatVal = d[v.Key.Replace(".", "_")];
                    string val = FormatVal(v, beforeFormatVal, dataRow);
                    newLine = newLine.Replace(string.Format("{{{0}}}", v.Key), val);
                }
                // Each data row gives one output line, and empty data gives an empty string.
                sb.AppendLine(newLine);
            }
            return sb.ToString();
        }

        private DynamicObjectCollection GetBillData(Context ctx, string formId, string pk, string select, string filter)
        {
            // Rows are sorted by the key field, so the rows of each id keep a stable order when
            // the caller filters them.
            QueryBuilderParemeter p = new QueryBuilderParemeter();
            p.FormId = formId;
            p.SelectItems = SelectorItemInfo.CreateItems(select);
            p.FilterClauseWihtKey = filter;
            p.OrderByClauseWihtKey = pk;
            p.StartRow = 0;
            p.Limit = 0;
            p.TopRowCount = 0;
            return ServiceFactory.GetService<IQueryService>(ctx).GetDynamicObjectCollection(ctx, p);
        }

        /// <summary>
        /// 动态文本设计态转运行态
        /// </summary>
        /// <param name="dynamicText"></param>
        /// <returns></returns>
        private string DynamicTextDesignToRunTime(string dynamicText)
        {
            // Example: "Qty {Quantity} pcs", where display name "Quantity" has key "FQty", becomes
            // "Qty {FQty} pcs". Unmatched brace text is kept unchanged. When two fields share a
            // display name, the first in entity and field order wins.
            if (string.IsNullOrWhiteSpace(dynamicText))
            {
                return string.Empty;
            }
            StringBuilder sbRunTimeDynamicText = new StringBuilder(1024);
            string[] splitKeys = dynamicText.Split(new char[] { '{' });
            for (int n = 0; n < splitKeys.Length; n++)
            {
                string s = splitKeys[n];
                var i = s.IndexOf('}');
                if (i >= 0)
                {
                    string value = s.Substring(0, i);
                    // The suffix starts at '}', so the closing brace and the text after it are
                    // kept.
                    string suffix = s.Substring(i);
                    var v = designDynamicTextVars.FirstOrDefault(m => m.Text == value);
                    if (v != null)
                    {
                        sbRunTimeDynamicText.Append("{");
                        sbRunTimeDynamicText.Append(v.Key);
                        sbRunTimeDynamicText.Append(suffix);
                        continue;
                    }
                }
                // Every piece after the first followed an opening brace, which the split took away.
                if (n > 0)
                {
                    sbRunTimeDynamicText.Append("{");
                }
                sbRunTimeDynamicText.Append(s);
            }
            return sbRunTimeDynamicText.ToString();
        }

        /// <summary>
        /// 格式化替换KEY的值
        /// </summary>
        /// <param name="item"></param>
        /// <param name="beforeFormatVal"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private string FormatVal(DynamicTextVar item, object beforeFormatVal, IDataRow dr)
        {
            // Numeric values are parsed and written with at most three decimals and no trailing
            // zeros: "12.5000" gives "12.5" and "2.71828" gives "2.718". Text that does not parse
            // gives an empty string, and non-numeric fields keep their string form.
            string toStringVal = ObjectUtils.Object2String(beforeFormatVal);
            if (item.IsNumber)
            {
                decimal decValue = 0;
                return decimal.TryParse(toStringVal, out decValue) ? decValue.ToString("0.###") : string.Empty;
            }
            return toStringVal;
        }
        #endregion
    }
}
