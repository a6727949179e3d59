// Stand-in for System.Management, the .NET Framework's WMI client: ManagementScope,
// ManagementPath, SelectQuery, ManagementObjectSearcher, ManagementClass, ManagementObject,
// ManagementBaseObject and its properties, ManagementObjectCollection and ManagementException,
// reduced to the members src/ calls, on this machine's namespaces only. The WMI classes are
// answered by Providers.cs from the Windows stand-in's state.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WMI namespace: "root\cimv2", or with the machine in front ("\\.\root\cimv2"). Only this
    /// machine ("." or its name) can be reached; "\\root\cimv2" names namespace cimv2 of a
    /// machine called root.
    /// </summary>
    public class ManagementScope
    {
        private readonly string machine;
        private readonly string name;

        public ManagementScope(string path)
        {
            string windowsPath = path.Replace('/', '\\');
            string[] parts = windowsPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            bool named = windowsPath.StartsWith(@"\\", StringComparison.Ordinal);
            machine = named ? parts[0] : ".";
            name = string.Join("\\", named ? parts.Skip(1) : parts);
        }

        internal string Namespace
        {
            get
            {
                if (machine != "." && !string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase) && !string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Runtime.InteropServices.COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
                }
                return name;
            }
        }
    }

    /// <summary>The path of a WMI class (its name).</summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            ClassName = path.Substring(path.IndexOf(':') + 1);
        }

        internal string ClassName { get; }
    }

    /// <summary>How a class is read; no option changes anything here.</summary>
    public class ObjectGetOptions
    {
    }

    /// <summary>How a method is run; no option changes anything here.</summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>A WQL query: SELECT properties FROM class [WHERE property = 'value' [AND ...]].</summary>
    public class SelectQuery
    {
        public SelectQuery(string queryText)
        {
            QueryString = queryText;
        }

        public string QueryString { get; }
    }

    /// <summary>
    /// A WMI error: WMI's text for it ("Invalid namespace ", "Invalid class ", "Not found ",
    /// "Invalid query ") is the message.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Runs a WQL query in a namespace (root\cimv2 when none is given): the instances of its class
    /// that meet its WHERE conditions (compared as text, ignoring case), with the properties it
    /// selects.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+(?<select>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(?<name>\w+)\s*=\s*('(?<value>[^']*)'|""(?<value>[^""]*)""|(?<value>[\w.]+))\s*$");

        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = new ManagementScope(scope).Namespace;
            query = queryString;
        }

        public ManagementObjectSearcher(SelectQuery query)
            : this(@"root\cimv2", query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            Match wql = Wql.Match(query);
            if (!wql.Success)
            {
                throw new ManagementException("Invalid query ");
            }

            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            if (wql.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(wql.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success)
                    {
                        throw new ManagementException("Invalid query ");
                    }

                    conditions.Add(new KeyValuePair<string, string>(condition.Groups["name"].Value, condition.Groups["value"].Value));
                }
            }

            string select = wql.Groups["select"].Value.Trim();
            string[] selected = select == "*" ? null : select.Split(',').Select(p => p.Trim()).ToArray();
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (ManagementObject instance in Providers.Instances(scope, wql.Groups["class"].Value))
            {
                if (conditions.All(c => string.Equals(Convert.ToString(instance[c.Key], CultureInfo.InvariantCulture), c.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(selected == null ? instance : instance.Select(selected));
                }
            }

            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A WMI class of a namespace, for its instances.</summary>
    public class ManagementClass : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ManagementPath path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            this.scope = scope;
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Providers.Instances(scope.Namespace, path.ClassName).ToList());
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The objects a query or GetInstances found.</summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An object of WMI (an instance, or a method's parameters): its properties by name, ignoring
    /// case. A name the object does not have is WMI's "Not found ".
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(IEnumerable<KeyValuePair<string, object>> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>An instance of a WMI class, with the methods of its class.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        private readonly Dictionary<string, WmiMethod> methods;

        internal ManagementObject(IEnumerable<KeyValuePair<string, object>> properties, Dictionary<string, WmiMethod> methods = null)
            : base(properties)
        {
            this.methods = methods ?? new Dictionary<string, WmiMethod>();
        }

        /// <summary>The in-parameters of a method, none of them set.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(Method(methodName).Parameters.Select(p => new KeyValuePair<string, object>(p, null)));
        }

        /// <summary>Runs a method; the out-parameters hold its ReturnValue.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            uint returnValue = Method(methodName).Run(inParameters);
            return new ManagementBaseObject(new[] { new KeyValuePair<string, object>("ReturnValue", returnValue) });
        }

        /// <summary>This instance with only the named properties (a query's SELECT list).</summary>
        internal ManagementObject Select(string[] names)
        {
            return new ManagementObject(names.Select(n => new KeyValuePair<string, object>(Properties[n].Name, Properties[n].Value)), methods);
        }

        private WmiMethod Method(string name)
        {
            return methods.TryGetValue(name, out WmiMethod method) ? method : throw new ManagementException("Method not implemented ");
        }
    }

    /// <summary>The properties of a WMI object.</summary>
    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal PropertyDataCollection(IEnumerable<KeyValuePair<string, object>> properties)
        {
            foreach (KeyValuePair<string, object> property in properties)
            {
                this.properties[property.Key] = new PropertyData(property.Key, property.Value);
            }
        }

        public PropertyData this[string propertyName] =>
            properties.TryGetValue(propertyName, out PropertyData property) ? property : throw new ManagementException("Not found ");
    }

    /// <summary>A property of a WMI object.</summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        internal string Name { get; }

        public object Value { get; set; }
    }

    /// <summary>A method of a WMI class: its in-parameters' names and what it does.</summary>
    internal sealed class WmiMethod
    {
        public WmiMethod(Func<ManagementBaseObject, uint> run, params string[] parameters)
        {
            Run = run;
            Parameters = parameters;
        }

        public string[] Parameters { get; }

        public Func<ManagementBaseObject, uint> Run { get; }
    }
}
