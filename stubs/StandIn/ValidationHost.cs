// Stand-in for the host platform: runs one validator on bills the way the host's validation engine does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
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
        // Initialize and Validate on the rows of its EntityKey (a plain check class: its Validate on the bills,
        // returning the errors of the operation result). A KDInteractionException goes to the caller unless the option answered it.
        public static List<ValidationErrorInfo> Run(Context ctx, BusinessInfo info, DynamicObject[] bills, string validatorClass,
            IDictionary<string, object> properties, string operationNumber, OperateOption option)
        {
            Type type = FindType(validatorClass);
            // A check that an operation calls itself: Validate(Context, BusinessInfo, DynamicObject[], IOperationResult).
            MethodInfo check = type == null || typeof(AbstractValidator).IsAssignableFrom(type) ? null
                : type.GetMethod("Validate", new[] { typeof(Context), typeof(BusinessInfo), typeof(DynamicObject[]), typeof(IOperationResult) });
            if (type == null || type.IsAbstract || check == null && !typeof(AbstractValidator).IsAssignableFrom(type))
            {
                throw new InvalidDataException("No validator class " + validatorClass + " among the loaded assemblies.");
            }
            option = option ?? OperateOption.Create();
            object instance = Create(type, ref properties, info);
            SetProperties(instance, properties, info);
            // The operation's option goes to a validator that takes one and was given none (some name it "option").
            PropertyInfo optionProperty = type.GetProperty("Option", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (optionProperty != null && optionProperty.PropertyType == typeof(OperateOption) && optionProperty.CanWrite
                && optionProperty.GetValue(instance) == null)
            {
                optionProperty.SetValue(instance, option);
            }
            if (check != null)
            {
                OperationResult result = new OperationResult();
                try
                {
                    check.Invoke(instance, new object[] { ctx, info, bills, result });
                }
                catch (TargetInvocationException ex)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                return result.ValidationErrors;
            }
            return ValidatorRunner.Run(ctx, info, bills, new[] { (AbstractValidator)instance }, operationNumber, option);
        }

        private class OperationResult : IOperationResult
        {
            public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
        }

        // A class without a parameterless constructor is built, as its caller does, with the constructor whose
        // parameters are all named among the properties (ignoring case); those properties are then taken out.
        private static object Create(Type type, ref IDictionary<string, object> properties, BusinessInfo info)
        {
            if (type.GetConstructor(Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(type);
            }
            IDictionary<string, object> values = properties ?? new Dictionary<string, object>();
            ConstructorInfo constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => values.Keys.Any(k => string.Equals(k, p.Name, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
            {
                throw new InvalidDataException(type.FullName + " has no constructor whose parameters are all among the properties.");
            }
            Dictionary<string, object> rest = new Dictionary<string, object>(values);
            List<object> arguments = new List<object>();
            foreach (ParameterInfo parameter in constructor.GetParameters())
            {
                string key = values.Keys.First(k => string.Equals(k, parameter.Name, StringComparison.OrdinalIgnoreCase));
                object value = values[key];
                bool metadata = info != null && value is JsonElement && TakesMetadata(parameter.ParameterType);
                arguments.Add(metadata ? MetadataFromJson((JsonElement)value, parameter.ParameterType, info) : ToType(value, parameter.ParameterType));
                rest.Remove(key);
            }
            properties = rest;
            return constructor.Invoke(arguments.ToArray());
        }

        // A plug-in of the host's kind T created by its class name; what names no such class is an error in the scenario.
        public static T CreatePlugIn<T>(string className, string kind)
        {
            Type type = FindType(className);
            if (type == null || type.IsAbstract || !typeof(T).IsAssignableFrom(type))
            {
                throw new InvalidDataException("No " + kind + " class " + className + " among the loaded assemblies.");
            }
            return (T)Activator.CreateInstance(type);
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
        // With the form's info, a Field is given by its key, a dictionary of Fields as {"name": "key", ...},
        // a BusinessInfo by its form id.
        public static void SetProperties(object target, IEnumerable<KeyValuePair<string, object>> values, BusinessInfo info = null)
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
                // Some plug-ins take their settings in public fields.
                FieldInfo member = property != null ? null : target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .OrderBy(f => f.Name == pair.Key ? 0 : 1).FirstOrDefault(f => string.Equals(f.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (member != null && !member.IsInitOnly)
                {
                    bool metadataField = info != null && pair.Value is JsonElement && TakesMetadata(member.FieldType);
                    member.SetValue(target, metadataField ? MetadataFromJson((JsonElement)pair.Value, member.FieldType, info) : ToType(pair.Value, member.FieldType));
                    continue;
                }
                if (property == null || property.SetMethod == null || !property.SetMethod.IsPublic)
                {
                    throw new InvalidDataException(target.GetType().FullName + " has no public settable property " + pair.Key + ".");
                }
                bool metadata = info != null && pair.Value is JsonElement && TakesMetadata(property.PropertyType);
                property.SetValue(target, metadata ? MetadataFromJson((JsonElement)pair.Value, property.PropertyType, info) : ToType(pair.Value, property.PropertyType));
            }
        }

        private static bool TakesMetadata(Type type)
        {
            return typeof(Field).IsAssignableFrom(type) || type == typeof(BusinessInfo)
                || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                    && type.GetGenericArguments()[0] == typeof(string) && typeof(Field).IsAssignableFrom(type.GetGenericArguments()[1]);
        }

        private static object MetadataFromJson(JsonElement json, Type type, BusinessInfo info)
        {
            if (json.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            if (type == typeof(BusinessInfo))
            {
                // A form given by its id.
                return FormFiles.LoadRequired(json.GetString());
            }
            if (typeof(Field).IsAssignableFrom(type))
            {
                string key = json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
                Field field = info.GetField(key);
                if (field == null || !type.IsInstanceOfType(field))
                {
                    throw new InvalidDataException("Form " + info.GetForm().Id + " has no field " + key + " of type " + type.Name + ".");
                }
                return field;
            }
            System.Collections.IDictionary dictionary = (System.Collections.IDictionary)Activator.CreateInstance(type);
            foreach (JsonProperty item in json.EnumerateObject())
            {
                dictionary[item.Name] = MetadataFromJson(item.Value, type.GetGenericArguments()[1], info);
            }
            return dictionary;
        }

        // A JSON value, or a value of another type, converted as the database converts what it reads.
        public static object ToType(object value, Type type)
        {
            return value is JsonElement ? FromJson((JsonElement)value, type) : Database.ToType(value, type);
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
