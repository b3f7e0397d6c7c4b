/*
 * Registers four AddTask instances under keys a, b, a and c on one engine and one shared
 * TaskContext. It checks that only the first task per key runs and that variable names are matched
 * without regard to case. Removal and the rejection of an empty name are also checked.
 */
using System.Threading;
using Kingdee.BOS;
using Kingdee.K3.SCM.App.Parallel;
using Xunit;

namespace Enterprise.Tests
{
    public class TaskEngineTests
    {
        // Adds its amount to the shared total under a name spelled its own way.
        private class AddTask : AbstractParallelTask
        {
            private readonly int _amount;
            private readonly string _name;

            public AddTask(TaskContext taskctx, string key, int amount, string name)
                : base(taskctx)
            {
                Key = key;
                _amount = amount;
                _name = name;
            }

            public override void Do()
            {
                // The pause makes the tasks overlap in time, so the lock on the shared TaskContext
                // is what keeps each read-add-write step whole.
                Thread.Sleep(20);
                lock (TaskContext)
                {
                    int total;
                    // The first task to run finds no variable yet. The expected total of 1011
                    // shows that it counts from 0.
                    TaskContext.TryGetVariableValue<int>(_name, out total);
                    TaskContext.SetVariableValue(_name, total + _amount);
                }
            }
        }

        [Fact]
        public void TheFirstTaskPerKeyRunsAndTasksShareVariablesIgnoringCase()
        {
            TaskContext taskctx = new TaskContext(new Context { DBId = "TaskEngineTests" });
            TaskEngine engine = new TaskEngine();
            engine.RegisterTask(new AddTask(taskctx, "a", 1, "Total"));
            engine.RegisterTask(new AddTask(taskctx, "b", 10, "TOTAL"));
            // This second task under key "a" is dropped, so its 100 never reaches the total.
            engine.RegisterTask(new AddTask(taskctx, "a", 100, "total"));
            engine.RegisterTask(new AddTask(taskctx, "c", 1000, "toTal"));

            engine.Do();

            int total;
            Assert.True(taskctx.TryGetVariableValue<int>("total", out total));
            // The sum is 1 + 10 + 1000 = 1011, even though each task spelled the name differently.
            Assert.Equal(1011, total);
            // Removal also ignores case, and afterwards no spelling finds the variable.
            Assert.True(taskctx.RemoveVariable("TOTAL"));
            Assert.False(taskctx.TryGetVariableValue<int>("Total", out total));
            // An empty variable name is rejected with a KDException.
            Assert.Throws<KDException>(() => taskctx.SetVariableValue("", 1));
        }
    }
}
