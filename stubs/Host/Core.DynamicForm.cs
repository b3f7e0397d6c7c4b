// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Validation;

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        List<ValidationErrorInfo> ValidationErrors { get; }
    }
}
