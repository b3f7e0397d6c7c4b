// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public class FieldMapElement
    {
        public string SourceFieldKey { get; set; }

        public string TargetFieldKey { get; set; }
    }

    public class DefaultConvertPolicyElement : ConvertPolicyElement
    {
        public Collection<FieldMapElement> FieldMaps { get; set; } = new Collection<FieldMapElement>();
    }

    // Not among the declared types: the type of InitVariableEventArgs.Rule, whose Policies the files search.
    public class ConvertRuleElement
    {
        public string Id { get; set; }

        public List<ConvertPolicyElement> Policies { get; set; } = new List<ConvertPolicyElement>();
    }

    // Not among the declared types: the base of the rule's policies (the files pick them by exact type).
    public class ConvertPolicyElement
    {
    }
}
