// Stands in for the .NET Framework's System.Management (WMI), which Mono answers with NotImplementedException.
// Only the members DeviceInfo and RegWMIHelper call. Queries are answered by WmiClasses from this machine;
// ManagementClass("StdRegProv") does its work in the registry (Microsoft.Win32.Registry).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum CimType { String = 8, Boolean = 11, UInt8 = 17, UInt16 = 18, UInt32 = 19, UInt64 = 21, DateTime = 101 }

    public enum ImpersonationLevel { Impersonate }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options) { }

        public bool IsConnected { get; private set; }

        public void Connect() { IsConnected = true; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { ClassName = path.Substring(path.LastIndexOf(':') + 1); }

        public string ClassName { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }

        public string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query) { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, CimType type, bool isArray, object value) { Name = name; Type = type; IsArray = isArray; Value = value; }

        public string Name { get; }
        public CimType Type { get; }
        public bool IsArray { get; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> list = new List<PropertyData>();

        public PropertyData this[string propertyName] =>
            list.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)) ?? throw new ManagementException("Not found");

        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(IEnumerable<PropertyData> properties) { Properties.list.AddRange(properties); }

        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get => Properties[propertyName].Value;
            set => Properties[propertyName].Value = value;
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];

        public void SetPropertyValue(string propertyName, object propertyValue) => this[propertyName] = propertyValue;

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IEnumerable<PropertyData> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectSearcher(ObjectQuery query) : this(query.QueryString) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query.QueryString) { }

        // WQL "SELECT * | Prop, Prop FROM Class"
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query");

            string[] names = m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            List<PropertyData[]> rows = WmiClasses.Rows(m.Groups[2].Value) ?? throw new ManagementException("Invalid class");

            return new ManagementObjectCollection(rows
                .Select(r => new ManagementObject(r.Where(p => names.Contains("*") || names.Contains(p.Name, StringComparer.OrdinalIgnoreCase))))
                .ToList());
        }

        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(new PropertyData[0])
        {
            className = path.ClassName;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(StdRegProv.InParameters(className, methodName) ?? throw new ManagementException("Not found"));
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (StdRegProv.InParameters(className, methodName) == null)
                throw new ManagementException("Not found");

            return new ManagementBaseObject(StdRegProv.Invoke(methodName, inParameters));
        }
    }
}
