/*
 * Runs one scenario file end to end. It parses the JSON leniently, points FormFiles at the folder
 * the file names, and builds a Context. It then creates the tables, runs the scenario SQL,
 * dispatches on "Kind" to the validator, conversion, operation or warning runner, and closes the
 * database whatever happens. The runners share the small JSON readers at the end, which match
 * names without regard to case, treat JSON null as absent, and accept a lone value wherever an
 * array is expected. RunValidator and RunConversion write their lines to the given writer and
 * return 0 once they have printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using StandIn;

namespace Enterprise.Example
{
    // A scenario file names the context, the form files, the SQL that fills the database, the plug-in
    // with its properties, the form, the operation and the bills; Run does the host's part and prints
    // what came back.
    public static partial class Scenario
    {
        // The form files' folder is one setting for the process, so scenarios run one at a time.
        private static readonly object Sync = new object();

        /// <summary>
        /// UserLocale given to a Context when the scenario names none.
        /// </summary>
        private const int DefaultLcid = 2052;

        /// <summary>
        /// Returns what the chosen runner returns. An unknown Kind or a missing required key throws
        /// InvalidDataException, and file or JSON errors propagate.
        /// </summary>
        public static int Run(string path, TextWriter output)
        {
            string fullPath = Path.GetFullPath(path);
            // Scenario files may hold comments and trailing commas; without these options the
            // parse would throw on them.
            JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(fullPath), options))
            {
                JsonElement root = document.RootElement;
                lock (Sync)
                {
                    // "Forms" is resolved against the scenario file's own folder, so a relative
                    // "forms" means a folder beside the scenario, not one under the working
                    // directory.
                    FormFiles.Folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fullPath), Required(root, "Forms")));
                    // The file name without extension becomes the default DBId, so
                    // "scenarios/order.json" gives "order".
                    Context ctx = CreateContext(Property(root, "Context"), Path.GetFileNameWithoutExtension(fullPath));
                    try
                    {
                        // Tables are created before the scenario SQL runs, since that SQL fills
                        // them. The statements run in file order, and a single string counts as
                        // one statement.
                        Database.CreateTables(ctx);
                        foreach (string sql in Strings(Property(root, "Sql")))
                        {
                            DBUtils.Execute(ctx, sql);
                        }
                        // A missing Kind means Validator. Matching ignores case, so "conversion"
                        // selects RunConversion.
                        string kind = Text(root, "Kind") ?? "Validator";
                        if (string.Equals(kind, "Validator", StringComparison.OrdinalIgnoreCase))
                        {
                            return RunValidator(ctx, root, output);
                        }
                        else if (string.Equals(kind, "Conversion", StringComparison.OrdinalIgnoreCase))
                        {
                            return RunConversion(ctx, root, output);
                        }
                        else if (string.Equals(kind, "Operation", StringComparison.OrdinalIgnoreCase))
                        {
                            return RunOperation(ctx, root, output);
                        }
                        else if (string.Equals(kind, "Warning", StringComparison.OrdinalIgnoreCase))
                        {
                            return RunWarning(ctx, root, output);
                        }
                        // Because this throw is inside try, the finally block still closes the
                        // database.
                        throw new InvalidDataException("Unknown scenario Kind " + kind + ".");
                    }
                    finally
                    {
                        // Runs on every path, exceptions included, while the lock is still held.
                        Database.Close(ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the bills against the form's metadata, then runs the named plug-in through
        /// ValidationHost with its properties, operation number and option. It prints one of three
        /// things: the interaction the plug-in raised, the exception's message lines, or the errors
        /// followed by the interaction flags they left on the option.
        /// </summary>
        private static int RunValidator(Context ctx, JsonElement root, TextWriter output)
        {
            BusinessInfo info = FormFiles.LoadRequired(Required(root, "FormId"));
            DynamicObject[] bills = Items(Property(root, "Bills")).Select(b => BillReader.Read(ctx, info, b)).ToArray();
            List<ValidationErrorInfo> errors;
            OperateOption option = CreateOption(Property(root, "Option"));
            try
            {
                errors = ValidationHost.Run(ctx, info, bills, Required(root, "PlugIn"), Values(Property(root, "Properties")),
                    Text(root, "OperationNumber"), option);
            }
            catch (KDInteractionException ex)
            {
                // An interaction is printed as the host's dialog, and the run still counts as
                // finished with 0.
                WriteInteraction(output, ex);
                return 0;
            }
            catch (KDException ex)
            {
                // The host shows the message to the user: "exception: <line>" for each of its lines.
                foreach (string line in ex.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    output.WriteLine("exception: {0}", line);
                }
                return 0;
            }
            if (errors.Count == 0)
            {
                output.WriteLine("no errors");
            }
            WriteErrors(output, errors);
            // An error code that the option now carries as an interaction flag: the host asks the user about it.
            foreach (string code in errors.Select(e => e.Code).Where(c => !string.IsNullOrEmpty(c)).Distinct())
            {
                // Codes are made distinct and non-empty first, so a code raised on several rows
                // prints at most one flag line.
                if (option.HasInteractionFlag(code))
                {
                    output.WriteLine("interaction flag: {0}", code);
                }
            }
            return 0;
        }

        // "<Code> <Level> bill <PkValue> row <RowIndex>: <Message>" for each error.
        private static void WriteErrors(TextWriter output, IEnumerable<ValidationErrorInfo> errors)
        {
            // Prints nothing for an empty list, so the callers write "no errors" themselves before
            // calling.
            foreach (ValidationErrorInfo error in errors)
            {
                output.WriteLine("{0} {1} bill {2} row {3}: {4}", error.Code, error.Level, error.PkValue, error.RowIndex, error.Message);
            }
        }

        // "interaction: <flag>: <line>" for the short message (or the dialog's title) and each line of the dialog.
        private static void WriteInteraction(TextWriter output, KDInteractionException ex)
        {
            // The first line falls back in order: SimpleMessage, then the display option's
            // "_FormTitle_" variable, then the model's caption, then the exception's message. The
            // model's message lines follow. A flag F with caption C and two messages prints three
            // lines, each starting "interaction: F: ".
            InteractionContext interaction = ex.InteractionContext;
            K3DisplayerModel model = interaction.K3DisplayerModel;
            string title = interaction.SimpleMessage;
            if (string.IsNullOrEmpty(title) && model != null && model.Option != null)
            {
                // If this leaves title empty, the caption is tried next.
                model.Option.TryGetVariableValue<string>("_FormTitle_", out title);
            }
            if (string.IsNullOrEmpty(title) && model != null)
            {
                title = model.Caption;
            }
            List<string> lines = new List<string> { string.IsNullOrEmpty(title) ? ex.Message : title };
            if (model != null)
            {
                lines.AddRange(model.Messages);
            }
            foreach (string line in lines)
            {
                output.WriteLine("interaction: {0}: {1}", interaction.InteractionFlag, line);
            }
        }

        // DBId defaults to the scenario's name, UserLocale (an LCID or a culture name) to 2052;
        // CurrentOrganization is an id or an object; other names set the Context's properties.
        private static Context CreateContext(JsonElement? json, string name)
        {
            // Members are applied in file order, so when two members set the same thing, such as
            // "CurrentOrganization" and "CurrentOrganizationInfo", the later one wins.
            Context ctx = new Context { DBId = name, UserLocale = CultureInfo.GetCultureInfo(DefaultLcid) };
            foreach (KeyValuePair<string, object> pair in Values(json))
            {
                JsonElement value = (JsonElement)pair.Value;
                if (string.Equals(pair.Key, "UserLocale", StringComparison.OrdinalIgnoreCase))
                {
                    // A number is taken as an LCID and text as a culture name. An unknown one
                    // makes GetCultureInfo throw, and so does any other JSON kind on the GetString
                    // path.
                    ctx.UserLocale = value.ValueKind == JsonValueKind.Number ? CultureInfo.GetCultureInfo(value.GetInt32()) : CultureInfo.GetCultureInfo(value.GetString());
                }
                else if (string.Equals(pair.Key, "CurrentOrganization", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(pair.Key, "CurrentOrganizationInfo", StringComparison.OrdinalIgnoreCase))
                {
                    // An object sets the organization's properties by name through
                    // ValidationHost.SetProperties. Any other value must be an integer, so 100
                    // gives an organization whose ID is 100 and nothing else set; GetInt64 throws
                    // otherwise.
                    OrganizationInfo organization = new OrganizationInfo();
                    if (value.ValueKind == JsonValueKind.Object)
                    {
                        ValidationHost.SetProperties(organization, Values(value));
                    }
                    else
                    {
                        organization.ID = value.GetInt64();
                    }
                    ctx.CurrentOrganizationInfo = organization;
                }
                else
                {
                    // Every other member is handed to ValidationHost.SetProperties as a single
                    // name/value pair on the Context, its value still a JSON element.
                    ValidationHost.SetProperties(ctx, new[] { pair });
                }
            }
            return ctx;
        }

        // {"Variables": {"name": value, ...}, "InteractionFlags": ["flag", ...]}
        private static OperateOption CreateOption(JsonElement? json)
        {
            // A missing "Option" yields an option with no variables and no interaction flags.
            OperateOption option = OperateOption.Create();
            foreach (KeyValuePair<string, object> pair in Values(json == null ? null : Property(json.Value, "Variables")))
            {
                // Variables get plain .NET values from Scalar, so 5 is stored as a long and "x" as
                // a string.
                option.SetVariableValue(pair.Key, Scalar((JsonElement)pair.Value));
            }
            foreach (string flag in Strings(json == null ? null : Property(json.Value, "InteractionFlags")))
            {
                option.AddInteractionFlag(flag);
            }
            return option;
        }

        /// <summary>
        /// Whole numbers within long range become long, and other numbers decimal, so 7 gives 7L
        /// and 2.5 gives 2.5m.
        /// </summary>
        private static object Scalar(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    long integer;
                    return value.TryGetInt64(out integer) ? (object)integer : value.GetDecimal();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Null:
                    return null;
                default:
                    // Objects and arrays stay JSON. Clone detaches them from the document, which
                    // Run disposes when the scenario ends.
                    return value.Clone();
            }
        }

        private static JsonElement? Property(JsonElement item, string name)
        {
            // A non-object, a missing name, or a match holding only JSON null all give null.
            if (item.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    // The first name that matches ignoring case and is not null wins, so {"rule":
                    // null, "Rule": {...}} yields the second member.
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null)
                    {
                        return property.Value;
                    }
                }
            }
            return null;
        }

        private static string Text(JsonElement item, string name)
        {
            JsonElement? value = Property(item, name);
            // Strings come back unquoted and any other value as its raw JSON text, so 12 gives
            // "12" and true gives "true".
            return value == null ? null : value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : value.Value.GetRawText();
        }

        private static string Required(JsonElement item, string name)
        {
            string text = Text(item, name);
            // An empty string counts as missing, so "FormId": "" throws just like an absent
            // FormId.
            if (string.IsNullOrEmpty(text))
            {
                throw new InvalidDataException("The scenario lacks \"" + name + "\".");
            }
            return text;
        }

        private static IEnumerable<JsonElement> Items(JsonElement? json)
        {
            if (json == null)
            {
                return Enumerable.Empty<JsonElement>();
            }
            // An array yields its elements and any other value yields itself alone, so "Sql":
            // "..." and "Sql": ["..."] read the same. Null or absent yields nothing.
            return json.Value.ValueKind == JsonValueKind.Array ? json.Value.EnumerateArray() : new[] { json.Value };
        }

        // One string or an array of strings.
        private static IEnumerable<string> Strings(JsonElement? json)
        {
            // A non-string item comes back as its raw JSON text, so 42 becomes "42".
            return Items(json).Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText());
        }

        // The members of a JSON object, the values left as JSON elements.
        private static Dictionary<string, object> Values(JsonElement? json)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Anything other than an object, including null, yields an empty dictionary.
            if (json != null && json.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in json.Value.EnumerateObject())
                {
                    // A later duplicate name replaces an earlier one, and names keep their case.
                    // Each value is cloned so it stays valid after the document is disposed.
                    values[property.Name] = property.Value.Clone();
                }
            }
            return values;
        }
    }
}
