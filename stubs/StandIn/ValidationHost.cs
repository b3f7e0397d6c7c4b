// Stand-in for the host platform: runs one validator on bills the way the host's validation engine does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace StandIn
{
    public static class ValidationHost
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new JsonStringEnumConverter() }
        };

        // Parses the bills into rows, creates the validator by class name, sets its properties, then
        // Initialize and Validate on the rows of its EntityKey. A KDInteractionException goes to the caller.
        public static List<ValidationErrorInfo> Run(Context ctx, BusinessInfo info, DynamicObject[] bills, string validatorClass,
            IDictionary<string, object> properties, string operationNumber, OperateOption option)
        {
            Type type = FindType(validatorClass);
            if (type == null || !typeof(AbstractValidator).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new InvalidDataException("No validator class " + validatorClass + " among the loaded assemblies.");
            }
            option = option ?? OperateOption.Create();
            AbstractValidator validator = (AbstractValidator)Activator.CreateInstance(type);
            SetProperties(validator, properties);
            // The operation's option goes to a validator that takes one and was given none.
            PropertyInfo optionProperty = type.GetProperty("Option", BindingFlags.Public | BindingFlags.Instance);
            if (optionProperty != null && optionProperty.PropertyType == typeof(OperateOption) && optionProperty.CanWrite
                && optionProperty.GetValue(validator) == null)
            {
                optionProperty.SetValue(validator, option);
            }
            if (string.IsNullOrEmpty(validator.EntityKey))
            {
                HeadEntity head = info.Entrys.OfType<HeadEntity>().FirstOrDefault();
                validator.EntityKey = head != null ? head.Key : "FBillHead";
            }

            ExtendedDataEntitySet set = new ExtendedDataEntitySet();
            set.Parse(bills, info);
            ExtendedDataEntity[] rows = set.FindByEntityKey(validator.EntityKey);
            ValidateContext validateContext = new ValidateContext(Enum_TimingPoint.Submit, info, option, operationNumber, bills.Length > 1);
            validator.Initialize(rows, validateContext, ctx);
            validator.Validate(rows, validateContext, ctx);
            return validateContext.Error();
        }

        // A class by full name; the assemblies beside the program are loaded when none loaded has it.
        public static Type FindType(string className)
        {
            Type type = TypesContainer.GetOrRegister(className);
            if (type != null)
            {
                return type;
            }
            HashSet<string> loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(path);
                    if (loaded.Add(name.Name))
                    {
                        Assembly.Load(name);
                    }
                }
                catch (BadImageFormatException)
                {
                }
                catch (FileLoadException)
                {
                }
            }
            return TypesContainer.GetOrRegister(className);
        }

        // Sets public properties by name (exact case first), converting JSON values to the property types.
        public static void SetProperties(object target, IEnumerable<KeyValuePair<string, object>> values)
        {
            if (values == null)
            {
                return;
            }
            PropertyInfo[] all = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (KeyValuePair<string, object> pair in values)
            {
                PropertyInfo property = all.FirstOrDefault(p => p.Name == pair.Key)
                    ?? all.FirstOrDefault(p => string.Equals(p.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (property == null || property.SetMethod == null || !property.SetMethod.IsPublic)
                {
                    throw new InvalidDataException(target.GetType().FullName + " has no public settable property " + pair.Key + ".");
                }
                property.SetValue(target, ToType(pair.Value, property.PropertyType));
            }
        }

        public static object ToType(object value, Type type)
        {
            if (value is JsonElement)
            {
                return FromJson((JsonElement)value, type);
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return value is string ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, value);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static object FromJson(JsonElement json, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            switch (json.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return ToType(null, type);
                case JsonValueKind.String:
                    return ToType(json.GetString(), type);
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return target == typeof(string) ? json.GetRawText() : ToType(json.GetBoolean(), type);
                case JsonValueKind.Number:
                    if (target == typeof(string))
                    {
                        return json.GetRawText();
                    }
                    long integer;
                    return ToType(json.TryGetInt64(out integer) ? (object)integer : json.GetDecimal(), type);
                default:
                    return JsonSerializer.Deserialize(json.GetRawText(), type, JsonOptions);
            }
        }
    }
}
