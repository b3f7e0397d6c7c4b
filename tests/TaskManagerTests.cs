/*
 * Registers progress for task t1 and sets its value and message, then checks that both are read
 * back. Once the value reaches 100, one more read returns the item and the entry is then gone.
 */
using Kingdee.K3.SCM.App;
using Xunit;

namespace Enterprise.Tests
{
    public class TaskManagerTests
    {
        [Fact]
        public void ProgressIsReadBackUntilFinished()
        {
            var manager = new TaskManager();
            manager.RegisterTaskProgress(null, "t1", "import");
            manager.SetTaskProgressValue(null, "t1", 40);
            manager.SetTaskProgressMessage(null, "t1", "half");
            var item = manager.GetTaskProgress(null, "t1");
            Assert.Equal(40, item.ProgressValue);
            Assert.Equal("half", item.Message);

            manager.SetTaskProgressValue(null, "t1", 100);
            // The read at 100 still returns the item, and the read after it returns null.
            Assert.NotNull(manager.GetTaskProgress(null, "t1"));
            Assert.Null(manager.GetTaskProgress(null, "t1"));
        }
    }
}
