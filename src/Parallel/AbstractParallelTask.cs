/*
 * A base for units of work run by the parallel engine. Key identifies the task, the constructor or
 * SetContext supplies its TaskContext, and subclasses override Do, which does nothing by default.
 */
using Kingdee.BOS;
using System.Threading.Tasks;

namespace Kingdee.K3.SCM.App.Parallel
{
    public abstract class AbstractParallelTask
    {
        public string Key { get; set; }

        protected TaskContext TaskContext { get; private set; }

        public AbstractParallelTask()
        {
        }

        public AbstractParallelTask(TaskContext taskctx)
        {
            this.TaskContext = taskctx;
        }

        public virtual void SetContext(TaskContext taskctx)
        {
            this.TaskContext = taskctx;
        }

        public virtual void Do()
        {
        }
    }
}
