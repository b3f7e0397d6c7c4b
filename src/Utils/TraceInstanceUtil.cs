/*
 * Follows business-flow link rows, each joining a source table and id to a target table and id,
 * across several document hops. GetInstanceEntryByTgt and GetInstanceEntryBySrc load the link
 * history for the starting ids through IBusinessFlowDataService into a temporary table. They then
 * query it level by level through per-round session temp tables, collecting every row they meet,
 * and a branch stops where it reaches the wanted table. GetSIdByTId and GetTIdBySId group those
 * collected rows and walk them recursively to map each starting id to the ids found in the wanted
 * table, so they expect the loaders' output and the same table names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS;
using Kingdee.K3.Core.MFG.EntityHelper;
using Kingdee.BOS.Core.BusinessFlow.ServiceArgs;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.Serialization;
using System.Data;
using Kingdee.BOS.App;

namespace Kingdee.K3.SCM.App.Utils
{
	/// <summary>
	/// 通过实例数据高效跟踪查询
	/// </summary>
	public static class TraceInstanceUtil
	{

		/// <summary>
		/// 通过实例数据查询上游单据
		/// </summary>
		/// <param name="ctx">上下文</param>
		/// <param name="tIds">起始单据单据内码</param>
		/// <param name="tTable">起始单据表名</param>
		/// <param name="sTable">目标单据表名</param>
		/// <returns>实例数据</returns>
		public static IEnumerable<DynamicObject> GetInstanceEntryByTgt(Context ctx, IEnumerable<long> tIds, string tTable, string sTable)
		{
			List<DynamicObject> instanceRows = new List<DynamicObject>();
			// An empty id list returns an empty result without touching the database.
			if (ListUtils.IsEmpty(tIds))
			{
				return instanceRows;
			}
			using (new SessionScope())
			{
				// Duplicates are removed so each id is sent once, and the array length sizes the
				// table-valued parameter below.
				long[] tIdArr = tIds.Distinct().ToArray();
				ReadInstDatasWithHisArgs args = new ReadInstDatasWithHisArgs(tTable, tIdArr);
				args.IsGetAmount = false;
				args.IsGetInst = false;
				// 获取实例
				IBusinessFlowDataService instSvc = ServiceHelper.GetService<IBusinessFlowDataService>();
				// The result names two temporary tables, TmpTableEntry with the link rows and
				// TmpTableMasterIds; both are dropped after the loop.
				ReadInstDatasWithHisResult rs = instSvc.LoadInstDatasWithHis(ctx, args);
				string selStr = " DISTINCT T0.FSTABLENAME,T0.FSID,T0.FTTABLENAME,T0.FTID ";
				string idWithSql = StringUtils.GetSqlWithCardinality(tIdArr.Length, "@TID", 1, true);
				// First level: link rows whose target is one of the start ids in tTable.
				string sql = $@" 
SELECT {selStr}  
FROM {rs.TmpTableEntry} T0 
INNER JOIN {idWithSql} TT ON TT.FID=T0.FTID 
AND FTTABLENAME=@TTABLENAME ";
				SqlParam[] paras = new SqlParam[] {
					new SqlParam("@TID", KDDbType.udt_inttable, tIdArr),
					new SqlParam("@TTABLENAME", KDDbType.String, tTable)
				};
				DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, paras);
				string instColStru = @"(FSID BIGINT, FSTABLENAME VARCHAR(30), FTID BIGINT, FTTABLENAME VARCHAR(30))";
				// Each round decrements first and the loop requires loopTimes > 0 afterwards, so
				// at most ten rounds run: rows from the first query and up to nine further levels
				// are collected, and rows fetched in the tenth round are not added.
				int loopTimes = 10;
				do
				{
					loopTimes--;
					string tempTableName = DBUtils.CreateSessionTemplateTable(ctx, "TM_SUB_SIDTID", instColStru);
					var dt = new DataTable(tempTableName);
					dt.Columns.Add("FSID", typeof(long));
					dt.Columns.Add("FTID", typeof(long));
					dt.Columns.Add("FSTABLENAME", typeof(string));
					dt.Columns.Add("FTTABLENAME", typeof(string));
					DataRow row = null;
					// Walking backwards lets RemoveAt drop a row without shifting rows not yet
					// visited; every row is added to the result before that check.
					for (int rInd = rows.Count - 1; rInd >= 0; rInd--)
					{
						instanceRows.Add(rows[rInd]);
						// Here ttable and tid hold the row's source side, which becomes the target
						// to look for in the next round.
						string ttable = rows[rInd].GetDynamicValue<string>("FSTABLENAME", null);
						long tid = rows[rInd].GetDynamicValue<long>("FSID", 0);
						// A row whose source is sTable has reached the wanted bill, so it is not
						// followed further.
						if (StringUtils.EqualsIgnoreCase(ttable, sTable))
						{
							rows.RemoveAt(rInd);
						}
						else
						{
							row = dt.NewRow();
							// Only FTID and FTTABLENAME are joined next round; the source columns
							// are filled with 0 and a blank.
							row["FSID"] = 0;
							row["FSTABLENAME"] = " ";
							row["FTID"] = tid;
							row["FTTABLENAME"] = ttable;
							dt.Rows.Add(row);
						}
					}
					// If every row reached sTable there is nothing left to follow, so the temp
					// table is dropped and the loop stops.
					if (ListUtils.IsEmpty(rows))
					{
						DBUtils.DropSessionTemplateTable(ctx, tempTableName);
						break;
					}
					DBUtils.BulkInserts(ctx, dt);
					// Next level: link rows whose target matches one of this round's source ids,
					// on table as well as id. Example: from target T_C id 100, row (T_B 50 → T_C
					// 100) seeds T_B 50, and the next round finds (T_A 7 → T_B 50), which ends the
					// branch when sTable is T_A.
					sql = $" SELECT {selStr} FROM {rs.TmpTableEntry} T0 "
						+ $" INNER JOIN {tempTableName} TT ON TT.FTID=T0.FTID AND TT.FTTABLENAME=T0.FTTABLENAME";
					rows = DBUtils.ExecuteDynamicObject(ctx, sql);
					DBUtils.DropSessionTemplateTable(ctx, tempTableName);
				} while (!ListUtils.IsEmpty(rows) && loopTimes > 0);
				DBUtils.DropSessionTemplateTable(ctx, rs.TmpTableEntry);
				DBUtils.DropSessionTemplateTable(ctx, rs.TmpTableMasterIds);
			}
			return instanceRows;
		}

		/// <summary>
		/// 根据实例数据确定起始ID
		/// </summary>
		/// <param name="tIds">目标单据ID集合</param>
		/// <param name="sTable">源单表明</param>
		/// <param name="tTable">目标单表名</param>
		/// <param name="instanceRows">实例数据</param>
		/// <returns>原单据ID集合</returns>
		public static Dictionary<long, List<long>> GetSIdByTId(IEnumerable<long> tIds, string sTable, string tTable, IEnumerable<DynamicObject> instanceRows)
		{
			Dictionary<long, List<long>> sIdByTIds = new Dictionary<long, List<long>>();
			Dictionary<string, List<DynamicObject>> instanceRowGroups = new Dictionary<string, List<DynamicObject>>();
			string key = "";
			foreach (var ins in instanceRows)
			{
				// Rows are grouped by their target, e.g. key "100|T_C", so FindSIdByTId can look
				// up all links into one document in a single step.
				key = $"{ins.GetDynamicValue<long>("FTID", 0)}|{ins.GetDynamicValue<string>("FTTABLENAME", null)}";
				if (!instanceRowGroups.Keys.Contains(key))
				{
					instanceRowGroups.Add(key, new List<DynamicObject> { ins });
				}
				else
				{
					instanceRowGroups[key].Add(ins);
				}
			}

			List<long> sIds;
			// tIds must be distinct, because Add throws on a repeated key.
			foreach (var tid in tIds)
			{
				sIds = FindSIdByTId(instanceRowGroups, sTable, tTable, tid);
				sIdByTIds.Add(tid, sIds);
			}
			return sIdByTIds;
		}

		/// <summary>
		/// Collects the sources of every row whose target is (tId, tTable); a source in sTable is a
		/// result, any other source is followed recursively as a new target. Continuing the
		/// example, (100, T_C) reaches (50, T_B), which returns [7]. A target with no rows gives an
		/// empty list.
		/// </summary>
		private static List<long> FindSIdByTId(Dictionary<string, List<DynamicObject>> instanceRowGroups, string sTable, string tTable, long tId)
		{
			List<long> sIds = new List<long>();
			List<DynamicObject> instanceRowsGroup = null;
			string key = $"{tId}|{tTable}";
			if (!instanceRowGroups.TryGetValue(key, out instanceRowsGroup))
			{
				return sIds;
			}
			string sTableName;
			foreach (var ins in instanceRowsGroup)
			{
				sTableName = ins.GetDynamicValue<string>("FSTABLENAME", null);
				if (StringUtils.EqualsIgnoreCase(sTable, sTableName))
				{
					// The list is not de-duplicated, so an id reached by two paths appears twice.
					sIds.Add(ins.GetDynamicValue<long>("FSID", 0));
				}
				else
				{
					sIds.AddRange(FindSIdByTId(instanceRowGroups, sTable, ins.GetDynamicValue<string>("FSTABLENAME", null), ins.GetDynamicValue<long>("FSID", 0)));
				}
			}
			return sIds;
		}


		/// <summary>
		/// 通过实例数据查询下游单据
		/// </summary>
		/// <param name="ctx">上下文</param>
		/// <param name="sIds">起始单据单据内码</param>
		/// <param name="sTable">起始单据表名</param>
		/// <param name="tTable">目标单据表名</param>
		/// <returns>实例数据</returns>
		public static IEnumerable<DynamicObject> GetInstanceEntryBySrc(Context ctx, IEnumerable<long> sIds, string sTable, string tTable)
		{
			List<DynamicObject> instanceRows = new List<DynamicObject>();
			if (ListUtils.IsEmpty(sIds))
			{
				return instanceRows;
			}
			using (new SessionScope())
			{
				// This holds the source ids the downstream search starts from.
				long[] sIdArr = sIds.Distinct().ToArray();
				ReadInstDatasWithHisArgs args = new ReadInstDatasWithHisArgs(sTable, sIdArr);
				args.IsGetAmount = false;
				args.IsGetInst = false;
				// 获取实例
				IBusinessFlowDataService instSvc = ServiceHelper.GetService<IBusinessFlowDataService>();
				ReadInstDatasWithHisResult rs = instSvc.LoadInstDatasWithHis(ctx, args);
				string selStr = " DISTINCT T0.FSTABLENAME,T0.FSID,T0.FTTABLENAME,T0.FTID ";
				// Builds a table-valued source from the @SID parameter, joined below on its FID
				// column.
				string idWithSql = StringUtils.GetSqlWithCardinality(sIdArr.Length, "@SID", 1, true);
				string sql = $@" 
SELECT {selStr}  
FROM {rs.TmpTableEntry} T0 
INNER JOIN {idWithSql} TT ON TT.FID=T0.FSID 
AND FSTABLENAME=@STABLENAME ";
				SqlParam[] paras = new SqlParam[] {
					new SqlParam("@SID", KDDbType.udt_inttable, sIdArr),
					new SqlParam("@STABLENAME", KDDbType.String, sTable)
				};
				DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, System.Data.CommandType.Text, paras);
				string instColStru = @"(FSID BIGINT, FSTABLENAME VARCHAR(30), FTID BIGINT, FTTABLENAME VARCHAR(30))";
				int loopTimes = 10;
				do
				{
					loopTimes--;
					string tempTableName = DBUtils.CreateSessionTemplateTable(ctx, "TM_SUB_SIDTID", instColStru);
					var dt = new DataTable(tempTableName);
					dt.Columns.Add("FSID", typeof(long));
					dt.Columns.Add("FTID", typeof(long));
					dt.Columns.Add("FSTABLENAME", typeof(string));
					dt.Columns.Add("FTTABLENAME", typeof(string));
					DataRow row = null;
					for (int rInd = rows.Count - 1; rInd >= 0; rInd--)
					{
						instanceRows.Add(rows[rInd]);
						// Here ttable and tid hold the row's target side, which becomes the source
						// to look for in the next round.
						string ttable = rows[rInd].GetDynamicValue<string>("FTTABLENAME", null);
						long tid = rows[rInd].GetDynamicValue<long>("FTID", 0);
						// A row whose target is tTable has reached the wanted bill, so its branch
						// ends here.
						if (StringUtils.EqualsIgnoreCase(ttable, tTable))
						{
							rows.RemoveAt(rInd);
						}
						else
						{
							row = dt.NewRow();
							// The target is written into the source columns because the next round
							// joins on FSID and FSTABLENAME only.
							row["FSID"] = tid;
							row["FSTABLENAME"] = ttable;
							row["FTID"] = 0;
							row["FTTABLENAME"] = " ";
							dt.Rows.Add(row);
						}
					}
					// Once all remaining rows have reached tTable, the round's temp table is
					// dropped and the search ends.
					if (ListUtils.IsEmpty(rows))
					{
						DBUtils.DropSessionTemplateTable(ctx, tempTableName);
						break;
					}
					DBUtils.BulkInserts(ctx, dt);
					// Next level: link rows whose source matches one of this round's target ids,
					// on table as well as id.
					sql = $" SELECT {selStr} FROM {rs.TmpTableEntry} T0 "
						+ $" INNER JOIN {tempTableName} TT ON TT.FSID=T0.FSID AND TT.FSTABLENAME=T0.FSTABLENAME";
					rows = DBUtils.ExecuteDynamicObject(ctx, sql);
					DBUtils.DropSessionTemplateTable(ctx, tempTableName);
				} while (!ListUtils.IsEmpty(rows) && loopTimes > 0);
				DBUtils.DropSessionTemplateTable(ctx, rs.TmpTableEntry);
				DBUtils.DropSessionTemplateTable(ctx, rs.TmpTableMasterIds);
			}
			return instanceRows;
		}

		/// <summary>
		/// 根据实例数据确定目标ID
		/// </summary>
		/// <param name="sIds">源单据ID集合</param>
		/// <param name="sTable">源单表明</param>
		/// <param name="tTable">目标单表名</param>
		/// <param name="instanceRows">实例数据</param>
		/// <returns>目标单据ID集合</returns>
		public static Dictionary<long, List<long>> GetTIdBySId(IEnumerable<long> sIds, string sTable, string tTable, IEnumerable<DynamicObject> instanceRows)
		{
			Dictionary<long, List<long>> tIdBySIds = new Dictionary<long, List<long>>();
			Dictionary<string, List<DynamicObject>> instanceRowGroups = new Dictionary<string, List<DynamicObject>>();
			string key = "";
			foreach (var ins in instanceRows)
			{
				// Rows are grouped by their source, e.g. key "7|T_A", for the recursive lookup in
				// FindTIdBySId.
				key = $"{ins.GetDynamicValue<long>("FSID", 0)}|{ins.GetDynamicValue<string>("FSTABLENAME",null)}";
				if (!instanceRowGroups.Keys.Contains(key))
				{
					instanceRowGroups.Add(key, new List<DynamicObject> { ins });
				}
				else
				{
					instanceRowGroups[key].Add(ins);
				}
			}

			List<long> tIds;
			// sIds must be distinct, because Add throws on a repeated key.
			foreach (var sid in sIds)
			{
				tIds = FindTIdBySId(instanceRowGroups,sTable, tTable, sid);
				tIdBySIds.Add(sid, tIds);
			}
			return tIdBySIds;
		}

		/// <summary>
		/// Collects the targets of every row whose source is (sId, sTable); a target in tTable is a
		/// result, any other target is followed recursively. A source with no rows gives an empty
		/// list.
		/// </summary>
		private static List<long> FindTIdBySId(Dictionary<string, List<DynamicObject>> instanceRowGroups, string sTable, string tTable, long sId)
		{
			List<long> tIds = new List<long>();
			List<DynamicObject> instanceRowsGroup = null;
			string key = $"{sId}|{sTable}";
			if (!instanceRowGroups.TryGetValue(key, out instanceRowsGroup))
			{
				return tIds;
			}
			string tTableName;
			foreach (var ins in instanceRowsGroup)
			{
				tTableName = ins.GetDynamicValue<string>("FTTABLENAME", null);
				if (StringUtils.EqualsIgnoreCase(tTable, tTableName))
				{
					tIds.Add(ins.GetDynamicValue<long>("FTID", 0));
				}
				else
				{
					// In the recursive call the row's target table takes the sTable place, so the
					// lookup key becomes that target's id and table, while tTable stays fixed.
					tIds.AddRange(FindTIdBySId(instanceRowGroups, ins.GetDynamicValue<string>("FTTABLENAME", null),tTable, ins.GetDynamicValue<long>("FTID", 0)));
				}
			}
			return tIds;
		}

	}
}
