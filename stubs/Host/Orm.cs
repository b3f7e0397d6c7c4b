// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Orm
{
    public class OperateOption
    {
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static OperateOption Create()
        {
            return new OperateOption();
        }

        public void SetVariableValue(string name, object value)
        {
            _variables[name] = value;
        }

        public bool TryGetVariableValue<T>(string name, out T value)
        {
            object stored;
            if (name != null && _variables.TryGetValue(name, out stored) && stored != null && !(stored is DBNull))
            {
                try
                {
                    // A value given as JSON (e.g. a dictionary from a scenario) is read as the type asked for.
                    value = stored is System.Text.Json.JsonElement ? (T)StandIn.ValidationHost.ToType(stored, typeof(T)) : ObjectUtils.ConvertTo<T>(stored);
                    return true;
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentException
                    || ex is System.Text.Json.JsonException)
                {
                }
            }
            value = default(T);
            return false;
        }
    }

    public static class OperateOptionUtils
    {
        private const string ThrowExceptionWhenNotFind = "ThrowExceptionWhenNotFind";

        public static void SetThrowExceptionWhenNotFind(OperateOption option, bool value)
        {
            option.SetVariableValue(ThrowExceptionWhenNotFind, value);
        }

        // The form with ref keeps the caller's value when the variable is not set.
        public static bool TryGetVariableValue<T>(this OperateOption option, string name, ref T value)
        {
            T found;
            if (option.TryGetVariableValue<T>(name, out found))
            {
                value = found;
                return true;
            }
            return false;
        }
    }
}
