/*
 * In-process progress tracker for long-running tasks, keyed by task ID. The static
 * ConcurrentDictionary is shared by all TaskManager instances, so any instance can update or read
 * a task that another registered. The expected order is RegisterTaskProgress, then the Set methods
 * for message, value and result, with GetTaskProgress used for polling. Once a poll sees a value
 * of 100 or more, the entry is removed and later polls return null. Setters called on unknown or
 * removed IDs do nothing.
 */
using System.Collections.Concurrent;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.K3.SCM.Core.Business;


namespace Kingdee.K3.SCM.App
{
    public class TaskManager
    {
        /// <summary>
        /// Static and process-wide: an entry lives until DeregisterTaskProgress runs or a poll
        /// observes completion.
        /// </summary>
        protected static ConcurrentDictionary<string, TaskProcItem> dctTaskProgressCache = new ConcurrentDictionary<string, TaskProcItem>();

        /// <summary>
        /// 注销指定任务的进度
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        public void DeregisterTaskProgress(Context ctx, string taskId)
        {
            TaskProcItem item;
            // Removing an ID that is not present is a silent no-op.
            TaskManager.dctTaskProgressCache.TryRemove(taskId, out item);
        }

        /// <summary>
        /// 获取指定任务的进度
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public TaskProcItem GetTaskProgress(Context ctx, string taskId)
        {
            TaskProcItem taskProcItem;
            TaskManager.dctTaskProgressCache.TryGetValue(taskId, out taskProcItem);
            // The removed item is still returned on this poll, so the caller sees the final value
            // and Result exactly once.
            if (taskProcItem != null && taskProcItem.ProgressValue >= 100)
            {
                // 进度为100时，表示进度结束，移除缓存中的任务进度信息
                TaskManager.dctTaskProgressCache.TryRemove(taskId, out taskProcItem);
            }
            return taskProcItem;
        }

        /// <summary>
        /// 注册指定任务的进度
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public TaskProcItem RegisterTaskProgress(Context ctx, string taskId, string taskName)
        {
            TaskProcItem taskProgItem = new TaskProcItem() { ProgressValue = 0, Message = string.Format("正在初始化任务【{0}】,请稍候", taskName) };
            // If taskId is already registered, the update delegate keeps the existing item and
            // repoints taskProgItem to it, so re-registering returns the in-flight item rather
            // than resetting it to 0.
            TaskManager.dctTaskProgressCache.AddOrUpdate(taskId, taskProgItem, (id, item) =>
            {
                taskProgItem = item;
                return item;
            });

            return taskProgItem;
        }

        /// <summary>
        /// 设置指定任务的进度信息
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <param name="progressMessage"></param>
        public void SetTaskProgressMessage(Context ctx, string taskId, string progressMessage)
        {
            TaskProcItem taskProgItem;
            TaskManager.dctTaskProgressCache.TryGetValue(taskId, out taskProgItem);
            // The cached item is changed in place, so any caller already holding it from
            // GetTaskProgress sees the new message too.
            if (taskProgItem != null)
            {
                taskProgItem.Message = progressMessage;
            }
        }

        /// <summary>
        /// 设置指定任务的进度值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <param name="progressValue"></param>
        public void SetTaskProgressValue(Context ctx, string taskId, int progressValue)
        {
            TaskProcItem taskProgItem;
            TaskManager.dctTaskProgressCache.TryGetValue(taskId, out taskProgItem);
            if (taskProgItem != null)
            {
                // A value of 100 or more marks the task done, and the next GetTaskProgress drops
                // it, so call SetTaskReturnData before a poll can observe completion, or the
                // result has nowhere to go.
                taskProgItem.ProgressValue = progressValue;
            }
        }

        /// <summary>
        /// 设置指定任务的返回值
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="taskId"></param>
        /// <param name="result"></param>
        public void SetTaskReturnData(Context ctx, string taskId, IOperationResult result)
        {
            TaskProcItem taskProgItem;
            TaskManager.dctTaskProgressCache.TryGetValue(taskId, out taskProgItem);
            if (taskProgItem != null)
            {
                taskProgItem.Result = result;
            }
        }
    }
}
