// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public LocaleValue Name { get; set; }

        public int EntityType { get; set; }

        public string EntryName { get; set; }

        public string TableName { get; set; }

        public string EntryPkFieldName { get; set; }

        public string SeqFieldKey { get; set; }

        public List<Field> Fields { get; set; } = new List<Field>();

        public DynamicProperty DynamicProperty { get; set; }

        public DynamicObjectType DynamicObjectType { get; set; }

        internal Entity Clone()
        {
            return (Entity)this.MemberwiseClone();
        }
    }

    public static class EntityType
    {
        public const int RootEntity = 0;

        public const int SubEntity = 1;
    }

    public class HeadEntity : Entity
    {
    }

    public class EntryEntity : Entity
    {
    }

    public class SubEntryEntity : EntryEntity
    {
        public EntryEntity ParentEntity { get; set; }
    }

    // A sub-head is a one-row collection under the head, so it is read like an entry.
    public class SubHeadEntity : EntryEntity
    {
    }

    public class LinkEntity : Entity
    {
        public string ParentEntityKey { get; set; }
    }
}
