// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractOperationServicePlugIn
    {
        public Context Context { get; set; }

        public BusinessInfo BusinessInfo { get; set; }

        public virtual void OnAddValidators(AddValidatorsEventArgs e)
        {
        }

        public virtual void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
        }
    }
}
