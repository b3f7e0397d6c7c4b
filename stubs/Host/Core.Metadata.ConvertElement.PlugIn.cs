// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn
{
    public abstract class AbstractConvertPlugIn
    {
        public Context Context { get; set; }

        public IOperationResult OperationResult { get; set; }

        public string OperationNumber { get; set; }

        public virtual void OnInSelectedRow(InSelectedRowEventArgs e)
        {
        }

        public virtual void OnInitVariable(InitVariableEventArgs e)
        {
        }

        public virtual void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
        }

        public virtual void OnBeforeFieldMapping(BeforeFieldMappingEventArgs e)
        {
        }

        public virtual void AfterConvert(AfterConvertEventArgs e)
        {
        }

        public virtual void OnAfterCreateLink(CreateLinkEventArgs e)
        {
        }

        public virtual void OnBeforeGroupBy(BeforeGroupByEventArgs e)
        {
        }

        public virtual void OnCreateDrawTarget(CreateDrawTargetEventArgs e)
        {
        }

        public virtual void OnCreateTarget(CreateTargetEventArgs e)
        {
        }

        public virtual void OnFieldMapping(FieldMappingEventArgs e)
        {
        }

        public virtual void OnGetDrawSourceData(GetDrawSourceDataEventArgs e)
        {
        }

        public virtual void OnGetSourceData(GetSourceDataEventArgs e)
        {
        }
    }
}
