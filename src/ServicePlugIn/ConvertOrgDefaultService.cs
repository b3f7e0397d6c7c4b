/*
 * Fills organization fields on a target bill created by a conversion push, once links exist. With
 * multiple organizations enabled, each destination org field is grouped under the field it derives
 * from: its relation-source field, or the bill's main org when none is named. The walk starts from
 * the head's main org, and each empty destination gets the org found through the cached
 * business-relation rows (or the source org itself when no row matches), provided that org has the
 * field's required function. Every value written then becomes the source for the next level. With
 * a single organization, every org field on every row is set to the current login org.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.BusinessEntity.Organizations;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Const;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Orm.Metadata;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using System.ComponentModel;
namespace Kingdee.K3.SCM.App.ServicePlugIn
{
    /// <summary>
    /// 默认设置单据组织字段（参考现有核心组织与组织业务关系）
    /// </summary>
    [Description("下推下游单据时根据组织业务关系给单据上的组织字段赋值")]
    public class ConvertOrgDefaultService : AbstractConvertPlugIn
    {
        public override void OnAfterCreateLink(CreateLinkEventArgs e)
        {
            base.OnAfterCreateLink(e);
            // SetBizRelOrgValue reads _targetinfo to parse head data, so it has to be assigned
            // before the multi-org loop runs.
            _targetinfo = e.TargetBusinessInfo;
            // Only head rows are taken here; entry and sub-head rows are reached from each head
            // through their entity properties.
            ExtendedDataEntity[] tds = e.TargetExtendedDataEntities.FindByEntityKey("FBillHead");
            OrgField targetMainOrgField = e.TargetBusinessInfo.MainOrgField;
            //解析目标单据中的字段和分录
            _orgFields = new List<OrgField>(e.TargetBusinessInfo.GetFieldList().Where(p => p is OrgField).Select(p => (OrgField)p));
            if (this.Context.IsMultiOrg)//多组织启用
            {
                #region 多组织关系
                foreach (OrgField item in _orgFields)
                {
                    // A field without a relation type is not registered, so the relation walk
                    // never writes it.
                    if (!string.IsNullOrWhiteSpace(item.OrgBizRel))
                    {
                        // A blank relation-source field means the value derives from the main org.
                        // A field naming, say, FStockOrgId as its source is keyed under that key
                        // instead, and is filled only after that field has a value.
                        if (string.IsNullOrWhiteSpace(item.OrgBizRelField))
                        {
                            AddRelOrgField(this._relorgfields, targetMainOrgField.Key, item);
                        }
                        else
                        {
                            AddRelOrgField(this._relorgfields, item.OrgBizRelField, item);
                        }

                    }
                }
                foreach (ExtendedDataEntity ed in tds)
                {
                    // The main org, already on the converted head, is the root of the walk; its
                    // value is the source org passed to its dependants.
                    long orgId = targetMainOrgField.RefIDDynamicProperty.GetValue<long>(ed.DataEntity);
                    // The head row is passed both as the current row and as the head, so
                    // destinations on the head are written there.
                    SetBizRelOrgValue(targetMainOrgField, orgId, ed.DataEntity, ed.DataEntity);
                }
                #endregion
            }
            else//单组织
            {
                #region 单组织
                foreach (OrgField item in _orgFields)
                {
                    if (!string.IsNullOrWhiteSpace(item.EntityKey))
                    {
                        // Grouping by entity lets SetCurrentOrgValue visit each entity's rows once
                        // and write all of that entity's org fields.
                        AddRelOrgField(this._entityorgfields, item.Entity.Key, item);
                    }
                }
                //当前登录组织赋值
                foreach (ExtendedDataEntity ed in tds)
                {
                    SetCurrentOrgValue(e.TargetBusinessInfo, ed.DataEntity);
                }
                #endregion

            }

        }
        /// <summary>
        /// Appends to the list stored under the key and creates the list on first use. Duplicates
        /// are not filtered, so a field added twice is processed twice.
        /// </summary>
        private void AddRelOrgField(Dictionary<string, List<OrgField>> relorgfields, string key, OrgField orgfield)
        {
            List<OrgField> ofs = new List<OrgField>();
            if (relorgfields.ContainsKey(key))
            {
                ofs = relorgfields[key];
                ofs.Add(orgfield);
                return;
            }
            ofs.Add(orgfield);
            relorgfields.Add(key, ofs);
        }
        List<OrgField> _orgFields = new List<OrgField>();
        /// <summary>
        /// Key is the source org field key; value is the destination fields whose relation starts
        /// from that source.
        /// </summary>
        Dictionary<string, List<OrgField>> _relorgfields = new Dictionary<string, List<OrgField>>();

        // 根据当前组织ID获取业务对象关系信息
        private DynamicObjectCollection _dycOrgBizRelation = null;
        /// <summary>
        /// Lets GetAllOrgBizRelation query only once, even when the query returns no rows.
        /// </summary>
        private bool _isGetOrgBizRelation = false;
        //Key:实体KEY，Value:该实体上的组织字段集合
        Dictionary<string, List<OrgField>> _entityorgfields = new Dictionary<string, List<OrgField>>();

        // 创建时缓存
        BusinessInfo _targetinfo;

        #region 多组织根据业务对象关系赋值
        // 根据业务关系赋值，支持多前置多目标赋值（多数据下游的问题）
        private void SetBizRelOrgValue(OrgField srcOrgField, long orgId,
            DynamicObject dataitem, DynamicObject billheaddata)
        {
            // Relation rows are loaded on the first step of the walk; recursive calls find them
            // already cached.
            GetAllOrgBizRelation();

            // 解析单据数据包
            ExtendedDataEntitySet extendeditems = new ExtendedDataEntitySet();
            // The parsed set is used only when the source is on the bill head and the destination
            // lies in an entry, to find that entry's rows within this bill.
            extendeditems.Parse(new DynamicObject[] { billheaddata }, _targetinfo);
            // Key:前置字段KEY，Value:后置组织字段集合
            if (_relorgfields.ContainsKey(srcOrgField.Key))
            {
                List<OrgField> orgfields = _relorgfields[srcOrgField.Key];
                foreach (OrgField orgferld in orgfields)
                {
                    // 1.前后字段是同一个
                    // 2.目标字段未设置业务关系
                    if (orgferld.Key.EqualsIgnoreCase(srcOrgField.Key)
                        || string.IsNullOrWhiteSpace(orgferld.OrgBizRel))
                        continue;

                    // A destination on the same entity as the source is written in the current row,
                    // one on the bill head in the head data. Head fields therefore receive values
                    // from whichever row resolves them first.
                    if (srcOrgField.EntityKey.EqualsIgnoreCase(orgferld.EntityKey) || orgferld.Entity is HeadEntity)
                    {
                        // A head destination is written to billheaddata even when the walk is
                        // currently inside an entry row.
                        SetDestOrgValue(orgferld, orgId, orgferld.Entity is HeadEntity ? billheaddata : dataitem, billheaddata);
                    }
                    else if (orgferld.Entity is SubHeadEntity)
                    {
                        SubHeadEntity subheadentity = orgferld.Entity as SubHeadEntity;
                        DynamicObjectCollection subheaddataitems =
                            subheadentity.DynamicProperty.GetValue<DynamicObjectCollection>(dataitem);
                        // Only the first sub-head row is filled; a missing or empty collection
                        // leaves the field alone.
                        if (!subheaddataitems.IsNullOrEmpty() && subheaddataitems.Count >= 1)
                        {
                            SetDestOrgValue(orgferld, orgId, subheaddataitems[0], billheaddata);
                        }
                    }
                    else // 分录
                    {
                        // 后置组织字段
                        EntryEntity destentryentity = orgferld.Entity as EntryEntity;

                        // With the source on the head, every row of the destination entry receives
                        // an org derived from the same head value.
                        if (srcOrgField.EntityKey.EqualsIgnoreCase("FBillHead"))
                        {
                            ExtendedDataEntity[] tds = extendeditems.FindByEntityKey(destentryentity.Key);
                            if (!tds.IsNullOrEmpty())
                            {
                                foreach (ExtendedDataEntity ed in tds)
                                {
                                    SetDestOrgValue(orgferld, orgId, ed.DataEntity, billheaddata);
                                }
                            }
                        }
                        else
                        {
                            // 目标组织字段所在分录与当前分录关联
                            if (srcOrgField.Entity.DynamicObjectType.Properties.ContainsKey(orgferld.Entity.EntryName))
                            {
                                // An entry is reached only when it is nested in the source's
                                // entity, through the property named by its EntryName. An entry
                                // elsewhere on the bill gets no value from this source.
                                DynamicObjectCollection dynamicObjects
                                    = destentryentity.DynamicProperty.GetValue<DynamicObjectCollection>(dataitem);
                                if (!dynamicObjects.IsNullOrEmpty())
                                {
                                    foreach (DynamicObject item in dynamicObjects)
                                    {
                                        SetDestOrgValue(orgferld, orgId, item, billheaddata);
                                    }
                                }
                            }

                        }
                    }
                }
            }

        }

        // 根据业务关系给目标单据上的指定组织赋值
        private void SetDestOrgValue(OrgField destOrgField, long srcorgId,
            DynamicObject dataitem, DynamicObject billheaddata)
        {
            // A destination that already holds an org, whether copied from the source bill or set
            // by an earlier step, is kept. The walk then continues from that value to the fields
            // that depend on it.
            long orgId = destOrgField.RefIDDynamicProperty.GetValue<long>(dataitem);
            if (orgId > 0)
            {
                SetBizRelOrgValue(destOrgField, orgId, dataitem, billheaddata);//汇报组织的业务关系赋值
            }
            else
            {
                // The looked-up org still has to pass the function check in SetOrgValue before it
                // is written.
                long destorgId = GetDestOrgId(destOrgField, srcorgId);
                SetOrgValue(destOrgField, destorgId, dataitem, billheaddata);
            }
        }

        //通过业务关系获取目标组织
        private long GetDestOrgId(OrgField destOrgField, long srcorgId)
        {
            DynamicObject bizRelDy;
            // Starting from the source org means an unmatched relation makes the destination equal
            // to its source.
            long dstorgid = srcorgId;
            if (!_dycOrgBizRelation.IsNullOrEmpty())
            {
                // Way "1" searches forward from the source as FOrgId; any other way searches
                // backward from it as FRelationOrgId. Example: a row with FOrgId 100,
                // FRelationOrgId 200 and the field's relation type maps source 100 to 200 forward,
                // and source 200 to 100 backward.
                bizRelDy = (destOrgField.OrgBizRelWay == "1") ? _dycOrgBizRelation.Where(p =>
                    Convert.ToString(p["FBRTypeId"]) == destOrgField.OrgBizRel && Convert.ToInt64(p["FOrgId"]) == srcorgId).
                    OrderByDescending(p => p["FISDEFAULT"]).FirstOrDefault()
                    : _dycOrgBizRelation.Where(p => Convert.ToString(p["FBRTypeId"]) == destOrgField.OrgBizRel
                    && Convert.ToInt64(p["FRelationOrgId"]) == srcorgId).OrderByDescending(p => p["FISDEFAULTSORG"]).FirstOrDefault();
                if (!bizRelDy.IsNullOrEmpty())
                {
                    // The org taken is on the opposite side of the row from the one that matched
                    // the source.
                    dstorgid = (destOrgField.OrgBizRelWay == "1") ? Convert.ToInt64(bizRelDy["FRelationOrgId"]) : Convert.ToInt64(bizRelDy["FOrgId"]);
                }
            }
            return dstorgid;
        }

        /// <summary>
        /// Returns false without writing when the field or its lookup object is missing, or when
        /// the org lacks the field's function. In that case the field stays empty and its
        /// dependants are not walked from it.
        /// </summary>
        private bool SetOrgValue(OrgField orgField, long orgId, DynamicObject dataitem, DynamicObject billheaddata)
        {
            if (orgField == null || orgField.LookUpObject == null)
            {
                return false;
            }
            //清空
            if (orgId == 0)
            {
                // Zero clears the field without a function check, since there is no org to check.
                SetOrg(orgField, orgId, dataitem, billheaddata);
                return true;
            }
            //检查是否存在
            if (CheckOrgFieldValue(orgField, orgId))
            {
                SetOrg(orgField, orgId, dataitem, billheaddata);
                return true;
            }
            return false;
        }

        private void SetOrg(OrgField orgField, long orgId, DynamicObject dataitem, DynamicObject billheaddata)
        {
            //清空
            if (orgId == 0)
            {
                // Id and reference object are cleared together so the two stay consistent.
                orgField.RefIDDynamicProperty.SetValue(dataitem, 0);
                orgField.DynamicProperty.SetValue(dataitem, null);
                return;
            }
            // The field's complex type decides which organization columns are loaded into the
            // reference object.
            DynamicObjectType orgFieldDynamicObjectType = (DynamicObjectType)orgField.DynamicProperty.ComplexPropertyType;

            IViewService viewService = ServiceHelper.GetService<IViewService>();
            DynamicObject extDy = viewService.LoadSingle(this.Context, orgId, orgFieldDynamicObjectType);
            orgField.RefIDDynamicProperty.SetValue(dataitem, orgId);
            orgField.DynamicProperty.SetValue(dataitem, extDy);

            // Writing a value triggers the walk for fields that derive from this one, so relation
            // chains resolve level by level.
            SetBizRelOrgValue(orgField, orgId, dataitem, billheaddata);
        }

        #endregion

        #region 单组织所有组织本身获取当前登录组织信息赋值

        //单组织所有组织本身获取当前登录组织信息赋值
        private void SetCurrentOrgValue(BusinessInfo info, DynamicObject headdata)
        {
            // Only entities that have registered org fields are visited, in the order the business
            // info lists them.
            foreach (Entity item in info.Entrys)
            {
                if (_entityorgfields.ContainsKey(item.Key))
                {
                    SetEntityOrgValue(item, headdata);
                }
            }
        }
        private void SetEntityOrgValue(Entity entity, DynamicObject headdata)
        {
            if (entity is SubHeadEntity sub)
            {
                // Only the first sub-head row is filled, matching the multi-org sub-head handling.
                DynamicObjectCollection subdata = sub.DynamicProperty.GetValue<DynamicObjectCollection>(headdata);
                // FirstOrDefault yields null for an empty sub-head, which has no row to fill.
                DynamicObject subdynamic = subdata.FirstOrDefault();
                foreach (OrgField item in _entityorgfields[entity.Key])
                {
                    if (subdynamic != null)
                    {
                        SetSingleOrg(item, this.Context.CurrentOrganizationInfo.ID, subdynamic);
                    }
                }
            }
            else if (entity is HeadEntity)
            {
                foreach (OrgField item in _entityorgfields[entity.Key])
                {
                    SetSingleOrg(item, this.Context.CurrentOrganizationInfo.ID, headdata);
                }

            }
            else if (entity is SubEntryEntity)
            {
                // Sub-entry rows live under each parent entry row, so the parent collection is
                // walked first.
                SubEntryEntity subentry = (SubEntryEntity)entity;
                EntryEntity pentity = subentry.ParentEntity;
                DynamicObjectCollection bdata = pentity.DynamicProperty.GetValue<DynamicObjectCollection>(headdata);
                foreach (DynamicObject item in bdata)
                {
                    DynamicObjectCollection subdatas = subentry.DynamicProperty.GetValue<DynamicObjectCollection>(item);
                    foreach (DynamicObject subdata in subdatas)
                    {
                        foreach (OrgField orgField in _entityorgfields[entity.Key])
                        {
                            SetSingleOrg(orgField, this.Context.CurrentOrganizationInfo.ID, subdata);
                        }
                    }
                }
            }
            else if (entity is EntryEntity)
            {
                EntryEntity entry = (EntryEntity)entity;
                // Every row of the entry gets the login org for each org field registered on that
                // entity.
                DynamicObjectCollection datas = entry.DynamicProperty.GetValue<DynamicObjectCollection>(headdata);
                foreach (DynamicObject item in datas)
                {
                    foreach (OrgField orgField in _entityorgfields[entity.Key])
                    {
                        SetSingleOrg(orgField, this.Context.CurrentOrganizationInfo.ID, item);
                    }
                }
            }
        }
        /// <summary>
        /// Unlike SetOrg, this writes without a function check and without walking relations, and
        /// it overwrites any value already present.
        /// </summary>
        private void SetSingleOrg(OrgField orgField, long orgId, DynamicObject dataitem)
        {
            DynamicObjectType orgFieldDynamicObjectType = (DynamicObjectType)orgField.DynamicProperty.ComplexPropertyType;
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            DynamicObject extDy = viewService.LoadSingle(this.Context, orgId, orgFieldDynamicObjectType);
            orgField.RefIDDynamicProperty.SetValue(dataitem, orgId);
            orgField.DynamicProperty.SetValue(dataitem, extDy);
        }

        //通用方法-检查组织是否有字段值
        private bool CheckOrgFieldValue(OrgField orgField, long orgId)
        {
            // The organization is read through the cache in ReadOrgInfo, so repeated checks for
            // one org query it once.
            Organization orgInfo = ReadOrgInfo(orgId);
            string orgFunctionsInfo = orgInfo.OrgFunctions;
            return CheckContainsOrgFunsinfo(orgField.OrgFuncs, orgFunctionsInfo);
        }
        /// <summary>
        /// A blank required function accepts any org; otherwise a blank org function list rejects
        /// the field. Example: required "B" against "A,B" matches the second token and returns
        /// true; against "A, B" the token " B" does not match because tokens are not trimmed.
        /// </summary>
        private bool CheckContainsOrgFunsinfo(string strOrgFun, string strOrgFuncs)
        {
            bool bReturn = false;
            if (string.IsNullOrWhiteSpace(strOrgFun))
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(strOrgFuncs) && !string.IsNullOrWhiteSpace(strOrgFun))
            {
                return false;
            }
            foreach (string strItemOrgFun in strOrgFuncs.Split(new string[] { "," }, StringSplitOptions.None))
            {
                //只要有一个POSITION存在则对该POSITION类型存在赋值
                if (strItemOrgFun.EqualsIgnoreCase(strOrgFun))
                {
                    bReturn = true;
                    return bReturn;
                }
            }
            return bReturn;
        }


        private void GetAllOrgBizRelation()
        {
            if (!_isGetOrgBizRelation)
            {
                // Only rows flagged FISDEFAULT = '1' are kept, so GetDestOrgId picks only among
                // default relations.
                string sql = @"SELECT t1.FBIZRELATIONID,t1.FBRTYPEID,t2.FORGID,t2.FRELATIONORGID,t2.FISDEFAULT,t2.FISDEFAULTSORG
FROM T_ORG_BIZRELATION t1
join T_ORG_BIZRELATIONENTRY t2 on t1.FBIZRELATIONID = t2.FBIZRELATIONID
WHERE t2.FISDEFAULT = '1'";

                _dycOrgBizRelation = DBUtils.ExecuteDynamicObject(this.Context, sql);
                // The flag is set after the query, so a query that throws is attempted again on
                // the next walk.
                _isGetOrgBizRelation = true;
            }
        }

        // 组织信息缓存
        Dictionary<long, Organization> _dctOrganization = new Dictionary<long, Organization>();


        //读取组织信息
        private Organization ReadOrgInfo(long orgId)
        {
            // Cached organizations are returned without a query.
            Organization orgInfo = null;
            _dctOrganization.TryGetValue(orgId, out orgInfo);
            if (orgInfo != null)
            {
                return orgInfo;
            }
            List<SelectorItemInfo> selectorItemInfos = new List<SelectorItemInfo>();
            selectorItemInfos.Add(new SelectorItemInfo("FOrgID"));
            selectorItemInfos.Add(new SelectorItemInfo("FNumber"));
            selectorItemInfos.Add(new SelectorItemInfo("FName"));
            selectorItemInfos.Add(new SelectorItemInfo("FOrgFunctions"));
            OQLFilter oqlFilter = new OQLFilter();
            OQLFilterHeadEntityItem oQLFilterHeadEntityItem = new OQLFilterHeadEntityItem();
            // The id is formatted as a number into the OQL filter string, so it matches a single
            // organization.
            oQLFilterHeadEntityItem.FilterString = string.Format(" FOrgID={0}", orgId);
            oqlFilter.Add(oQLFilterHeadEntityItem);
            IViewService viewService = ServiceHelper.GetService<IViewService>();
            DynamicObject[] organizations = viewService.Load(this.Context, "ORG_Organizations", selectorItemInfos, oqlFilter);
            // Only found organizations are cached; a missing id returns null and is queried again
            // on each later call.
            if (organizations.Count() > 0)
            {
                orgInfo = new Organization(organizations[0]);
                _dctOrganization.Add(orgId, orgInfo);
            }
            return orgInfo;
        }
        #endregion

    }
}
