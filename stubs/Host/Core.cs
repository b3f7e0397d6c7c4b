// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        // Values under names the data entity has no property for (e.g. "ConvertSource") stay with this wrapper.
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ExtendedDataEntity()
        {
        }

        public ExtendedDataEntity(DynamicObject dataEntity, int dataEntityIndex, int rowIndex, string billNo = null)
        {
            this.DataEntity = dataEntity;
            this.DataEntityIndex = dataEntityIndex;
            this.RowIndex = rowIndex;
            this.BillNo = billNo;
        }

        public DynamicObject DataEntity { get; set; }

        public int DataEntityIndex { get; set; }

        public int RowIndex { get; set; }

        public string BillNo { get; set; }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (this.values.TryGetValue(propertyName, out value))
                {
                    return value;
                }
                return this.DataEntity[propertyName];
            }
            set
            {
                if (this.HasProperty(propertyName))
                {
                    this.DataEntity[propertyName] = value;
                }
                else
                {
                    this.values[propertyName] = value;
                }
            }
        }

        private bool HasProperty(string propertyName)
        {
            return this.DataEntity != null && this.DataEntity.DynamicObjectType != null
                && this.DataEntity.DynamicObjectType.Properties.ContainsKey(propertyName);
        }
    }

    public class ExtendedDataEntitySet
    {
        private readonly Dictionary<string, List<ExtendedDataEntity>> entities = new Dictionary<string, List<ExtendedDataEntity>>(StringComparer.OrdinalIgnoreCase);

        // Splits each bill into the rows of every entity of the form: the head is the bill itself, an
        // entry's rows are the collection named by its EntryName under the rows of its parent entity.
        public void Parse(DynamicObject[] dataEntities, BusinessInfo businessInfo)
        {
            BillNoField billNoField = businessInfo.GetBillNoField();
            for (int i = 0; i < dataEntities.Length; i++)
            {
                DynamicObject bill = dataEntities[i];
                string billNo = billNoField == null ? null : Convert.ToString(bill[billNoField.PropertyName]);
                Dictionary<string, List<(DynamicObject Row, int Index)>> rowsByEntity = new Dictionary<string, List<(DynamicObject Row, int Index)>>(StringComparer.OrdinalIgnoreCase);
                foreach (Entity entity in businessInfo.Entrys)
                {
                    List<ExtendedDataEntity> list = this.GetOrAddList(entity.Key);
                    foreach ((DynamicObject Row, int Index) row in GetRows(businessInfo, entity, bill, rowsByEntity))
                    {
                        list.Add(new ExtendedDataEntity(row.Row, i, row.Index, billNo));
                    }
                }
            }
        }

        public ExtendedDataEntity[] FindByEntityKey(string entityKey)
        {
            List<ExtendedDataEntity> list;
            if (entityKey != null && this.entities.TryGetValue(entityKey, out list))
            {
                return list.ToArray();
            }
            return new ExtendedDataEntity[0];
        }

        public void AddExtendedDataEntities(string entityKey, ExtendedDataEntity[] dataEntities)
        {
            this.GetOrAddList(entityKey).AddRange(dataEntities);
        }

        public void RemoveExtendedDataEntity(string entityKey, int index)
        {
            this.entities[entityKey].RemoveAt(index);
        }

        private List<ExtendedDataEntity> GetOrAddList(string entityKey)
        {
            List<ExtendedDataEntity> list;
            if (!this.entities.TryGetValue(entityKey, out list))
            {
                list = new List<ExtendedDataEntity>();
                this.entities.Add(entityKey, list);
            }
            return list;
        }

        private static bool IsHead(Entity entity)
        {
            return entity is HeadEntity || (!(entity is EntryEntity) && !(entity is LinkEntity) && string.IsNullOrEmpty(entity.EntryName));
        }

        private static List<(DynamicObject Row, int Index)> GetRows(BusinessInfo businessInfo, Entity entity, DynamicObject bill, Dictionary<string, List<(DynamicObject Row, int Index)>> rowsByEntity)
        {
            List<(DynamicObject Row, int Index)> rows;
            if (rowsByEntity.TryGetValue(entity.Key, out rows))
            {
                return rows;
            }
            rows = new List<(DynamicObject Row, int Index)>();
            if (IsHead(entity))
            {
                rows.Add((bill, 0));
            }
            else
            {
                Entity parent = null;
                if (entity is SubEntryEntity)
                {
                    parent = ((SubEntryEntity)entity).ParentEntity;
                }
                else if (entity is LinkEntity)
                {
                    parent = businessInfo.GetEntity(((LinkEntity)entity).ParentEntityKey);
                }
                List<(DynamicObject Row, int Index)> parentRows = parent == null
                    ? new List<(DynamicObject Row, int Index)> { (bill, 0) }
                    : GetRows(businessInfo, parent, bill, rowsByEntity);
                foreach ((DynamicObject Row, int Index) parentRow in parentRows)
                {
                    // A sub business info may hold only some of the form's entities.
                    if (parentRow.Row.DynamicObjectType == null || !parentRow.Row.DynamicObjectType.Properties.ContainsKey(entity.EntryName))
                    {
                        continue;
                    }
                    DynamicObjectCollection collection = parentRow.Row[entity.EntryName] as DynamicObjectCollection;
                    if (collection == null)
                    {
                        continue;
                    }
                    for (int j = 0; j < collection.Count; j++)
                    {
                        rows.Add((collection[j], j));
                    }
                }
            }
            rowsByEntity[entity.Key] = rows;
            return rows;
        }
    }
}
