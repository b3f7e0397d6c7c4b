// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Kingdee.BOS.Collections.Generic
{
    public class KeyedCollectionBase<TKey, TValue> : KeyedCollection<TKey, TValue>
    {
        private readonly Func<TValue, TKey> _getKey;

        public KeyedCollectionBase(Func<TValue, TKey> getKey, IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
            _getKey = getKey;
        }

        public bool ContainsKey(TKey key)
        {
            return this.Contains(key);
        }

        protected override TKey GetKeyForItem(TValue item)
        {
            return _getKey(item);
        }
    }
}
