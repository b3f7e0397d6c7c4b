/*
 * Holds one progress report of a task: a progress value, a message and an operation result.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;

namespace Kingdee.K3.SCM.Core.Business
{
    public class TaskProcItem
    {
        public int ProgressValue { get; set; }

        public string Message { get; set; }

        public IOperationResult Result { get; set; }
    }
}
