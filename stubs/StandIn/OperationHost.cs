// Stand-in for the host platform: runs an operation's service plug-in on bills the way the host's operation engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    public class OperationOutcome
    {
        public List<ValidationErrorInfo> Errors { get; } = new List<ValidationErrorInfo>();

        // The bills that passed the validators and went through the operation's transaction.
        public List<DynamicObject> Bills { get; } = new List<DynamicObject>();
    }

    public static class OperationHost
    {
        // Creates the plug-in by class name and sets Context, BusinessInfo and the given properties; runs the
        // validators it adds (OnAddValidators), stops the bills they reject with an error, then calls
        // BeginOperationTransaction on the bills left inside a transaction. An exception thrown there rolls the
        // transaction back and goes to the caller.
        public static OperationOutcome Run(Context ctx, BusinessInfo info, DynamicObject[] bills, string plugInClass,
            IDictionary<string, object> properties, string operationNumber, OperateOption option)
        {
            AbstractOperationServicePlugIn plugIn = ValidationHost.CreatePlugIn<AbstractOperationServicePlugIn>(plugInClass, "operation service plug-in");
            plugIn.Context = ctx;
            plugIn.BusinessInfo = info;
            ValidationHost.SetProperties(plugIn, properties, info);
            option = option ?? OperateOption.Create();

            AddValidatorsEventArgs validators = new AddValidatorsEventArgs();
            plugIn.OnAddValidators(validators);
            OperationOutcome outcome = new OperationOutcome();
            outcome.Errors.AddRange(ValidatorRunner.Run(ctx, info, bills, validators.Validators, operationNumber, option));
            // A warning is shown but does not stop its bill.
            List<ValidationErrorInfo> stops = outcome.Errors.Where(e => e.Level != ErrorLevel.Warning).ToList();
            for (int i = 0; i < bills.Length; i++)
            {
                string pk = Convert.ToString(bills[i]["Id"]);
                if (!stops.Any(e => string.IsNullOrEmpty(e.PkValue) ? e.DataEntityIndex == i : e.PkValue == pk))
                {
                    outcome.Bills.Add(bills[i]);
                }
            }
            if (outcome.Bills.Count == 0)
            {
                return outcome;
            }

            // A savepoint opens the transaction outside the connection's own transaction object, so the
            // plug-in's statements need none.
            Database.Execute(ctx, "SAVEPOINT operation", null);
            try
            {
                plugIn.BeginOperationTransaction(new BeginOperationTransactionArgs { DataEntitys = outcome.Bills.ToArray() });
            }
            catch
            {
                Database.Execute(ctx, "ROLLBACK TO operation; RELEASE operation", null);
                throw;
            }
            Database.Execute(ctx, "RELEASE operation", null);
            return outcome;
        }
    }

    // Runs validators the way the host's validation engine does: the bills parsed into rows once, then for each
    // validator Initialize and Validate on the rows of its EntityKey (the head when it names none), all
    // errors in one validate context. An interactive question whose flag the option holds counts as answered yes.
    internal static class ValidatorRunner
    {
        internal static List<ValidationErrorInfo> Run(Context ctx, BusinessInfo info, DynamicObject[] bills,
            IEnumerable<AbstractValidator> validators, string operationNumber, OperateOption option)
        {
            ExtendedDataEntitySet set = new ExtendedDataEntitySet();
            set.Parse(bills, info);
            ValidateContext validateContext = new ValidateContext(Enum_TimingPoint.Submit, info, option, operationNumber, bills.Length > 1);
            foreach (AbstractValidator validator in validators)
            {
                if (string.IsNullOrEmpty(validator.EntityKey))
                {
                    HeadEntity head = info.Entrys.OfType<HeadEntity>().FirstOrDefault();
                    validator.EntityKey = head != null ? head.Key : "FBillHead";
                }
                ExtendedDataEntity[] rows = set.FindByEntityKey(validator.EntityKey);
                validator.Initialize(rows, validateContext, ctx);
                try
                {
                    validator.Validate(rows, validateContext, ctx);
                }
                catch (KDInteractionException ex) when (ex.InteractionContext.IsInteractive && option.HasInteractionFlag(ex.InteractionContext.InteractionFlag))
                {
                    // The user already answered yes to this question (the option carries its flag): the run goes on.
                }
            }
            return validateContext.Error();
        }
    }
}
