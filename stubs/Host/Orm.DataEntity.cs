// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType dt)
        {
            this.DynamicObjectType = dt;
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public object Parent { get; set; }

        public object this[string propertyName]
        {
            get { return this[GetProperty(propertyName)]; }
            set { this[GetProperty(propertyName)] = value; }
        }

        public object this[DynamicProperty property]
        {
            get
            {
                object value;
                if (_values.TryGetValue(property.Name, out value))
                {
                    return value;
                }
                value = CreateDefaultValue(property);
                // An entry collection is created once, so rows added to it stay in the object.
                if (value is DynamicObjectCollection)
                {
                    _values[property.Name] = value;
                }
                return value;
            }
            set
            {
                DynamicObjectCollection rows = value as DynamicObjectCollection;
                if (rows != null)
                {
                    rows.Parent = this;
                }
                _values[property.Name] = Typed(property, value);
            }
        }

        // A number (or numeric text) set on a numeric property takes the property's type, so an int 0
        // set on a long id reads back as 0L; what does not convert is kept as given.
        private static object Typed(DynamicProperty property, object value)
        {
            Type target = property.PropertyType == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value == null || target == null || target.IsInstanceOfType(value) || !(target.IsPrimitive || target == typeof(decimal))
                || target == typeof(bool) || target == typeof(char) || !(value is IConvertible))
            {
                return value;
            }
            try
            {
                return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return value;
            }
        }

        private DynamicProperty GetProperty(string propertyName)
        {
            DynamicProperty property;
            if (this.DynamicObjectType == null || !this.DynamicObjectType.Properties.TryGetValue(propertyName, out property))
            {
                throw new ArgumentException(string.Format("The type {0} has no property {1}.",
                    this.DynamicObjectType == null ? "" : this.DynamicObjectType.Name, propertyName), "propertyName");
            }
            return property;
        }

        private DynamicObjectCollection CreateRows(DynamicProperty property)
        {
            return new DynamicObjectCollection(property.ComplexPropertyType, this);
        }

        private object CreateDefaultValue(DynamicProperty property)
        {
            Type type = property.PropertyType;
            if (type == typeof(DynamicObjectCollection))
            {
                return CreateRows(property);
            }
            if (type != null && type.IsValueType && Nullable.GetUnderlyingType(type) == null)
            {
                return Activator.CreateInstance(type);
            }
            return null;
        }

        internal DynamicObject Copy()
        {
            DynamicObject copy = new DynamicObject(this.DynamicObjectType);
            foreach (KeyValuePair<string, object> pair in _values)
            {
                object value = pair.Value;
                DynamicObjectCollection rows = value as DynamicObjectCollection;
                DynamicObject child = value as DynamicObject;
                if (rows != null)
                {
                    value = rows.Copy(copy);
                }
                else if (child != null && child.Parent == this)
                {
                    // An owned sub-object is copied with its owner; a referenced object is shared.
                    DynamicObject childCopy = child.Copy();
                    childCopy.Parent = copy;
                    value = childCopy;
                }
                copy._values[pair.Key] = value;
            }
            return copy;
        }
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        private object _parent;

        public DynamicObjectCollection(DynamicObjectType dynamicCollectionItemPropertyType, object parent = null)
        {
            this.DynamicCollectionItemPropertyType = dynamicCollectionItemPropertyType;
            _parent = parent;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }

        // The rows' Parent is the object that owns the collection.
        public object Parent
        {
            get { return _parent; }
            set
            {
                _parent = value;
                foreach (DynamicObject row in this.Items)
                {
                    row.Parent = value;
                }
            }
        }

        public void Sort<TKey>(Func<DynamicObject, TKey> keySelector)
        {
            List<DynamicObject> sorted = this.Items.OrderBy(keySelector).ToList();
            this.Items.Clear();
            foreach (DynamicObject row in sorted)
            {
                this.Items.Add(row);
            }
        }

        internal DynamicObjectCollection Copy(object parent)
        {
            DynamicObjectCollection copy = new DynamicObjectCollection(this.DynamicCollectionItemPropertyType, parent);
            foreach (DynamicObject row in this.Items)
            {
                copy.Add(row.Copy());
            }
            return copy;
        }

        protected override void InsertItem(int index, DynamicObject item)
        {
            base.InsertItem(index, item);
            item.Parent = _parent;
        }

        protected override void SetItem(int index, DynamicObject item)
        {
            this.Items[index].Parent = null;
            base.SetItem(index, item);
            item.Parent = _parent;
        }

        protected override void RemoveItem(int index)
        {
            this.Items[index].Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (DynamicObject row in this.Items)
            {
                row.Parent = null;
            }
            base.ClearItems();
        }
    }

    public static class DynamicObjectUtils
    {
        public static bool Contains(DynamicObject dataEntity, string propertyName)
        {
            return dataEntity.DynamicObjectType.Properties.ContainsKey(propertyName);
        }
    }
}
