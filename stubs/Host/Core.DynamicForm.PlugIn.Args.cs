// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class AddValidatorsEventArgs
    {
        public List<AbstractValidator> Validators { get; set; } = new List<AbstractValidator>();
    }

    public class BeginOperationTransactionArgs
    {
        public DynamicObject[] DataEntitys { get; set; }
    }
}
