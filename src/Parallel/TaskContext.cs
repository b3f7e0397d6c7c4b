/*
 * Holds the state shared by a group of parallel tasks: the platform Context, a task type number
 * and a thread-safe name/value store. Names are lower-cased before every store, lookup and
 * removal, so callers see them as case-insensitive. Any task holding the same instance can set,
 * read and remove variables concurrently.
 */
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Kingdee.K3.SCM.App.Parallel
{
    /// <summary>
    /// 任务执行上下文环境
    /// </summary>
    public class TaskContext
    {
        /// <summary>
        /// 参数用来存储线程安全的字典
        /// </summary>
        private ConcurrentDictionary<string, object> _dict;

        /// <summary>
        /// 上下文
        /// </summary>
        public Context Context
        {
            get;
            private set;
        }

        /// <summary>
        /// 当前任务类型
        /// </summary>
        public int TaskType { get; set; }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="ctx"></param>
        public TaskContext(Context ctx)
        {
            this.Context = ctx;
            // The store is created here and never replaced, so every method can use it without a
            // null check.
            this._dict = new ConcurrentDictionary<string, object>();
        }

        /// <summary>
        /// 形成任务所需的变量
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool TryGetVariableValue<T>(string name, out T result)
        {
            bool found;
            if (string.IsNullOrEmpty(name))
            {
                result = default(T);
                found = false;
            }
            else
            {
                // Lower-casing gives case-insensitive lookup, matching SetVariableValue and
                // RemoveVariable: "Qty" and "QTY" reach the same entry.
                name = name.ToLower();
                object storedValue = null;
                if (this._dict.TryGetValue(name, out storedValue))
                {
                    // A direct cast, so asking for a type the stored value cannot be unboxed or
                    // cast to throws InvalidCastException instead of returning false.
                    result = (T)storedValue;
                    found = true;
                }
                else
                {
                    result = default(T);
                    found = false;
                }
            }
            return found;
        }

        /// <summary>
        /// 设置公共变量
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetVariableValue(string name, object value)
        {
            // An empty or null name is rejected with an exception, whereas the read and remove
            // methods just return false for it.
            if (string.IsNullOrEmpty(name))
            {
                throw new KDException("设置变量失败", ResManager.LoadKDString("设置额外的变量失败，变量名不能为空！", "004075030003766", SubSystemType.SCM, new object[0]));
            }
            // Adds the value, or replaces any value already stored under the lower-cased name, so
            // the last writer wins.
            this._dict.AddOrUpdate(name.ToLower(), value, (string k, object v) => value);
        }

        /// <summary>
        /// 移除变量
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool RemoveVariable(string name)
        {
            bool removed;
            if (string.IsNullOrEmpty(name))
            {
                removed = false;
            }
            else
            {
                object removedValue = null;
                // Returns false when no variable has that name; the removed value itself is
                // discarded.
                removed = this._dict.TryRemove(name.ToLower(), out removedValue);
            }
            return removed;
        }
    }
}
