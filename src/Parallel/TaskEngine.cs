/*
 * Runs registered tasks in parallel. RegisterTask keeps one task per Key, and Do passes every
 * registered task's Do to Parallel.ForEach, returning only after all have finished.
 */
using Kingdee.BOS;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Kingdee.K3.SCM.App.Parallel
{
    /// <summary>
    /// 并行扩展引擎
    /// </summary>
    public class TaskEngine
    {
        private Dictionary<string, AbstractParallelTask> dctTasks = new Dictionary<string, AbstractParallelTask>();

        public void Do()
        {
            // Parallel.ForEach blocks the caller; an exception from any task comes back wrapped in
            // an AggregateException.
            System.Threading.Tasks.Parallel.ForEach(dctTasks, task =>
            {
                task.Value.Do();
            });
        }

        public void RegisterTask(AbstractParallelTask task)
        {
            if (task != null)
            {
                if (dctTasks == null)
                {
                    dctTasks = new Dictionary<string, AbstractParallelTask>();
                }
                // The first task registered under a key wins, and later ones with the same key are
                // ignored. Key must not be null, or the dictionary lookup throws.
                if (!dctTasks.ContainsKey(task.Key))
                {
                    dctTasks[task.Key] = task;
                }
            }
        }
    }
}
