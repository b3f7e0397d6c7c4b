// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Kingdee.BOS;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.Core.Interaction
{
    public class K3DisplayerModel
    {
        public static K3DisplayerModel Create(Context ctx, string caption)
        {
            return new K3DisplayerModel { Context = ctx, Caption = caption, Option = OperateOption.Create() };
        }

        public Context Context { get; set; }

        public string Caption { get; set; }

        public OperateOption Option { get; set; }

        public K3DisplayerButton OKButton { get; set; } = new K3DisplayerButton();

        public K3DisplayerButton CancelButton { get; set; } = new K3DisplayerButton();

        public List<string> Messages { get; set; } = new List<string>();

        public void AddMessage(string message)
        {
            this.Messages.Add(message);
        }
    }

    public class K3DisplayerButton
    {
        public bool Visible { get; set; } = true;

        public LocaleValue Caption { get; set; }
    }

    public class InteractionContext
    {
        public string InteractionFlag { get; set; }

        public string InteractionFormId { get; set; }

        public K3DisplayerModel K3DisplayerModel { get; set; }

        public bool IsInteractive { get; set; }

        public string SimpleMessage { get; set; }

        public Context Context { get; set; }

        public OperateOption Option { get; set; }
    }

    public class KDInteractionException : Exception
    {
        public KDInteractionException(string interactionFlag)
        {
            this.InteractionContext.InteractionFlag = interactionFlag;
        }

        public KDInteractionException(OperateOption option, string interactionFlag)
            : this(interactionFlag)
        {
            this.InteractionContext.Option = option;
        }

        public InteractionContext InteractionContext { get; } = new InteractionContext();
    }

    public static class OperateOptionExt
    {
        private static readonly ConditionalWeakTable<OperateOption, HashSet<string>> flags = new ConditionalWeakTable<OperateOption, HashSet<string>>();

        public static void AddInteractionFlag(this OperateOption option, string interactionFlag)
        {
            flags.GetOrCreateValue(option).Add(interactionFlag);
        }

        public static bool HasInteractionFlag(this OperateOption option, string interactionFlag)
        {
            HashSet<string> set;
            return option != null && flags.TryGetValue(option, out set) && set.Contains(interactionFlag);
        }
    }
}
