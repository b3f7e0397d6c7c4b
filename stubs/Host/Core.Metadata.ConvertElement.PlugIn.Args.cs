// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args
{
    public class AfterConvertEventArgs
    {
        public BusinessInfo TargetBusinessInfo { get; set; }

        public ExtendedDataEntitySet Result { get; set; }
    }

    public class AfterFieldMappingEventArgs
    {
    }

    public class BeforeFieldMappingEventArgs
    {
        public bool FireFieldMappingEvent { get; set; }
    }

    public class BeforeGroupByEventArgs
    {
        public string HeadGroupKey { get; set; }

        public string EntryGroupKey { get; set; }

        public string SubEntryGroupKey { get; set; }
    }

    public class CreateDrawTargetEventArgs
    {
    }

    public class CreateLinkEventArgs
    {
        public BusinessInfo TargetBusinessInfo { get; set; }

        public ExtendedDataEntitySet TargetExtendedDataEntities { get; set; }
    }

    public class CreateTargetEventArgs
    {
    }

    public class FieldMappingEventArgs
    {
        public ExtendedDataEntitySet TargetExtendDataEntitySet { get; set; }
    }

    public class GetDrawSourceDataEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public QueryBuilderParemeter QueryBuilderParemeter { get; set; }

        public DynamicObjectCollection SourceData { get; set; }
    }

    public class GetSourceDataEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public QueryBuilderParemeter QueryBuilderParemeter { get; set; }

        public DynamicObjectCollection SourceData { get; set; }
    }

    public class InSelectedRowEventArgs
    {
        public Context Context { get; set; }

        public BusinessInfo SourceBusinessInfo { get; set; }

        public IEnumerable<ListSelectedRow> SelectedRows { get; set; }
    }

    public class InitVariableEventArgs
    {
        public BusinessInfo SourceBusinessInfo { get; set; }

        public BusinessInfo TargetBusinessInfo { get; set; }

        public ConvertRuleElement Rule { get; set; }
    }

    public class ConvertContext
    {
        public ConvertContext(IEnumerable<ListSelectedRow> selectedRows)
        {
            this.SelectedRows = selectedRows;
        }

        public IEnumerable<ListSelectedRow> SelectedRows { get; set; }

        public List<AbstractValidator> Validators { get; set; } = new List<AbstractValidator>();

        public List<string> FieldKeys { get; set; } = new List<string>();
    }
}
