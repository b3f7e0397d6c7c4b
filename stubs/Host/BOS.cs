// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace Kingdee.BOS
{
    public class Context
    {
        public string DBId { get; set; }

        public DatabaseType DatabaseType { get; set; }

        public CultureInfo UserLocale { get; set; }

        public OrganizationInfo CurrentOrganizationInfo { get; set; }

        public bool IsMultiOrg { get; set; }
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            this.Name = name;
            this.DbType = dbType;
            this.Value = value;
        }

        public string Name { get; set; }

        public KDDbType DbType { get; set; }

        public object Value { get; set; }
    }

    public partial class ServicesContainer
    {
        public T GetService<T>(string serviceName, string extension)
        {
            return StandIn.Services.Get<T>();
        }
    }

    public static class TypesContainer
    {
        private static readonly ConcurrentDictionary<string, Type> _types = new ConcurrentDictionary<string, Type>();

        // Finds a type by its (assembly-qualified or full) name among the loaded assemblies;
        // null when there is none.
        public static Type GetOrRegister(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }
            Type type;
            if (_types.TryGetValue(typeName, out type))
            {
                return type;
            }
            type = Type.GetType(typeName, false);
            if (type == null)
            {
                string fullName = typeName.Split(',')[0].Trim();
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        break;
                    }
                }
            }
            if (type != null)
            {
                _types[typeName] = type;
            }
            return type;
        }
    }

    public enum KDDbType
    {
        Int32,
        Int64,
        String,
        udt_inttable,
        udt_varchartable
    }

    public class KDException : Exception
    {
        public KDException(string code, string message)
            : base(message)
        {
            this.Code = code;
        }

        public string Code { get; private set; }
    }

    public static class KDTimeZone
    {
        public static readonly DateTime MinSystemDateTime = new DateTime(1900, 1, 1);
    }

    // A localized text; a name given for one locale answers every locale that has none of its own.
    public class LocaleValue
    {
        private readonly Dictionary<int, string> _values = new Dictionary<int, string>();

        public LocaleValue(string value, int lcid)
        {
            _values[lcid] = value;
        }

        public string this[int lcid]
        {
            get
            {
                string value;
                return _values.TryGetValue(lcid, out value) ? value : this.ToString();
            }
            set { _values[lcid] = value; }
        }

        public override string ToString()
        {
            foreach (string value in _values.Values)
            {
                return value;
            }
            return string.Empty;
        }
    }

    public enum DatabaseType
    {
        MS_SQL_Server,
        Oracle
    }
}
