// Stand-in for Windows Management Instrumentation: the System.Management types that the project calls,
// served from the JSON repository (Repository.cs).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public enum CimType
    {
        String = 8,
        Object = 13
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            ClassName = path.Substring(path.LastIndexOf(':') + 1);
        }

        public string ClassName { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope() : this(@"root\cimv2")
        {
        }

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Namespace = Repository.Namespace(path);
        }

        internal string Namespace { get; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }
    }

    public class PropertyData
    {
        public string Name { get; internal set; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _items = new List<PropertyData>();

        internal PropertyData Find(string name)
        {
            return _items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The property of that name; one that the object lacks is added with no value.</summary>
        public PropertyData this[string name]
        {
            get
            {
                PropertyData p = Find(name);
                if (p == null)
                {
                    p = new PropertyData { Name = name };
                    _items.Add(p);
                }
                return p;
            }
        }

        public void Add(string propertyName, object propertyValue, CimType propertyType)
        {
            this[propertyName].Value = propertyValue;
        }

        public IEnumerator<PropertyData> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties.Find(propertyName)?.Value; }
            set { Properties[propertyName].Value = value; }
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];

        public void SetPropertyValue(string propertyName, object propertyValue) => this[propertyName] = propertyValue;

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;
        private readonly Repository _repository;
        private readonly JsonObject _node;

        internal ManagementObject(string className, Repository repository = null, JsonObject node = null)
        {
            ClassName = className;
            _repository = repository;
            _node = node;
            foreach (var member in node ?? new JsonObject())
            {
                if (!(member.Value is JsonObject))
                {
                    this[member.Key] = Repository.ToValue(member.Value);
                }
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        /// <summary>Fills args with the out-parameters in their order, less ReturnValue, and answers ReturnValue.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            ManagementBaseObject outParams = InvokeMethod(methodName, null, null);
            PropertyData[] values = outParams.Properties.Where(x => !string.Equals(x.Name, "ReturnValue", StringComparison.OrdinalIgnoreCase)).ToArray();
            for (int i = 0; args != null && i < args.Length && i < values.Length; i++)
            {
                args[i] = values[i].Value;
            }
            return outParams["ReturnValue"];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var outParams = new ManagementBaseObject();
            if (string.Equals(ClassName, "StdRegProv", StringComparison.OrdinalIgnoreCase))
            {
                outParams["ReturnValue"] = StdRegProv.Invoke(methodName, inParameters, outParams);
            }
            else if (methodName == "SetDNSServerSearchOrder" && _node != null)
            {
                _node["DNSServerSearchOrder"] = new JsonArray(((string[])inParameters["DNSServerSearchOrder"]).Select(x => (JsonNode)x).ToArray());
                _repository.Save();
                this["DNSServerSearchOrder"] = inParameters["DNSServerSearchOrder"];
                outParams["ReturnValue"] = 0u;
            }
            else if (methodName == "Create" && string.Equals(ClassName, "Win32_Process", StringComparison.OrdinalIgnoreCase))
            {
                // no Windows command line here: path not found
                outParams["ReturnValue"] = 9u;
            }
            else
            {
                foreach (var member in Repository.Member(_node, methodName) as JsonObject ?? new JsonObject())
                {
                    outParams[member.Key] = Repository.ToValue(member.Value);
                }
                outParams["ReturnValue"] = Convert.ToUInt32(outParams["ReturnValue"] ?? 0u);
            }
            return outParams;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(new ManagementPath(path).ClassName)
        {
            Scope = new ManagementScope();
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName)
        {
            Scope = scope;
        }

        public ManagementScope Scope { get; set; }

        public ManagementObject CreateInstance() => new ManagementObject(ClassName);
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(), query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var wql = new Wql(_query.QueryString);
            Repository repository = Repository.Load();
            return new ManagementObjectCollection(repository.Instances(_scope.Namespace, wql.ClassName)
                .Select(node => new ManagementObject(wql.ClassName, repository, node))
                .Where(o => wql.Matches(name => o[name]))
                .ToList());
        }

        public void Dispose()
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>yyyyMMddHHmmss.ffffff and the minutes of UTC offset, +UUU or -UUU.</summary>
        public static string ToDmtfDateTime(DateTime date)
        {
            int minutes = date.Kind == DateTimeKind.Utc ? 0 : (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("000");
        }

        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (dmtfDate.Length >= 21 && dmtfDate[14] == '.')
            {
                time = time.AddTicks(long.Parse(dmtfDate.Substring(15, 6)) * 10);
            }
            if (dmtfDate.Length < 25)
            {
                return DateTime.SpecifyKind(time, DateTimeKind.Local);
            }
            int minutes = int.Parse(dmtfDate.Substring(22, 3)) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(time.AddMinutes(-minutes), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
