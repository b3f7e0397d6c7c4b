// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.App.Core.PlugInProxy;

namespace Kingdee.BOS.Core.DependencyRules.RowModel
{
    public class DynamicRowModel : IDynamicRowModel
    {
        public DynamicRowModel(string entityKey, DynamicFormModelProxy model)
        {
            this.EntityKey = entityKey;
            this.Model = model;
        }

        public string EntityKey { get; set; }

        public DynamicFormModelProxy Model { get; set; }
    }

    public interface IDynamicRowModel
    {
        DynamicFormModelProxy Model { get; }
    }
}
