// Stand-in for WMI (System.Management), the members the IIS actions call, with the IIS
// WebAdministration provider (root/WebAdministration) behind it. Each host's IIS is kept in the
// XML file HOST.xml in the folder that WMI_IIS_ROOT names (default: "wmi-iis" in the temp
// folder; an empty host is "localhost"): Site (bindings and ApplicationDefaults inside),
// ApplicationPool, Application (VirtualDirectoryDefaults inside) and VirtualDirectory elements,
// their properties as attributes. WQL: SELECT * FROM Class [WHERE Prop = 'text' | number [AND ...]].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
	public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

	public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

	public class ConnectionOptions
	{
		public TimeSpan Timeout { get; set; }
		public AuthenticationLevel Authentication { get; set; }
		public ImpersonationLevel Impersonation { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public bool EnablePrivileges { get; set; }
	}

	public class ManagementPath
	{
		public ManagementPath(string path) { Path = path; }

		public string Path { get; private set; }
	}

	public class ObjectGetOptions { }

	public class SelectQuery
	{
		public SelectQuery(string queryString) { QueryString = queryString; }

		public string QueryString { get; private set; }
	}

	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementScope
	{
		private readonly string _path;

		/// <summary>
		/// The connection options are ignored in this stub, so no credentials or timeout take
		/// effect, unlike System.Management, which applies them when it connects.
		/// </summary>
		public ManagementScope(string path, ConnectionOptions options)
		{
			_path = path;
		}

		internal string StoreFile { get; private set; }

		/// <summary>Reaches the host's WebAdministration namespace; a host seen for the first time has an empty IIS.</summary>
		public void Connect()
		{
			// Any namespace other than root/WebAdministration fails here with Invalid namespace,
			// while System.Management connects to any namespace that the host provides.
			Match match = Regex.Match(_path, @"^(?://([^/]+)/)?root/WebAdministration$", RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				throw new ManagementException("Invalid namespace");
			}
			string root = Environment.GetEnvironmentVariable("WMI_IIS_ROOT") ?? Path.Combine(Path.GetTempPath(), "wmi-iis");
			Directory.CreateDirectory(root);
			StoreFile = Path.Combine(root, (match.Groups[1].Success ? match.Groups[1].Value : "localhost").ToLowerInvariant() + ".xml");
			if (!File.Exists(StoreFile))
			{
				new XDocument(new XElement("iis")).Save(StoreFile);
			}
		}
	}

	public class ManagementBaseObject : IDisposable
	{
		private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
		{
			{ "ID", typeof(uint) }, { "State", typeof(uint) }, { "ManagedPipelineMode", typeof(int) },
			{ "Enable32BitAppOnWin64", typeof(bool) }, { "AllowSubDirConfig", typeof(bool) }
		};

		internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object GetPropertyValue(string propertyName)
		{
			object value;
			if (!Properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found: " + propertyName);
			return value;
		}

		/// <summary>
		/// Any name is accepted and added in this stub, whereas System.Management throws
		/// ManagementException for a property that the class does not define.
		/// </summary>
		public void SetPropertyValue(string propertyName, object propertyValue) { Properties[propertyName] = propertyValue; }

		/// <summary>
		/// This stub releases nothing here; the real object frees its underlying WMI object.
		/// </summary>
		public void Dispose() { }

		/// <summary>Attributes become typed properties, child elements embedded objects (Binding ones a list).</summary>
		internal T Read<T>(XElement element) where T : ManagementBaseObject
		{
			foreach (XAttribute attribute in element.Attributes())
			{
				Type type;
				Properties[attribute.Name.LocalName] = Types.TryGetValue(attribute.Name.LocalName, out type)
					? Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture) : attribute.Value;
			}
			foreach (XElement child in element.Elements().Where(c => c.Name != "Binding"))
			{
				Properties[child.Name.LocalName] = new ManagementBaseObject().Read<ManagementBaseObject>(child);
			}
			if (element.Name == "Site")
			{
				Properties["Bindings"] = element.Elements("Binding").Select(b => new ManagementBaseObject().Read<ManagementBaseObject>(b)).ToArray();
			}
			return (T)this;
		}

		internal XElement Write(string name)
		{
			XElement element = new XElement(name);
			foreach (KeyValuePair<string, object> property in Properties)
			{
				ManagementBaseObject embedded = property.Value as ManagementBaseObject;
				IEnumerable<ManagementBaseObject> list = property.Value as IEnumerable<ManagementBaseObject>;
				if (embedded != null) element.Add(embedded.Write(property.Key));
				else if (list != null) element.Add(list.Select(b => b.Write("Binding")));
				else element.SetAttributeValue(property.Key, Convert.ToString(property.Value, CultureInfo.InvariantCulture));
			}
			return element;
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementScope Scope;
		internal string ClassName;
		internal string[] Key;

		/// <summary>Start, Stop, GetState and Recycle of sites and application pools.</summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			return IisProvider.Change(this, element =>
			{
				uint state = IisProvider.State(element);
				switch (methodName)
				{
					case "GetState": return state;
					case "Start": element.SetAttributeValue("State", 1); element.SetAttributeValue("StoppedAt", null); break;
					// A stop takes a moment: the object reports Stopping for a second, then Stopped.
					case "Stop": element.SetAttributeValue("State", 2); element.SetAttributeValue("StoppedAt", DateTime.UtcNow.AddSeconds(1).ToString("o")); break;
					case "Recycle": if (state != 1) throw new ManagementException("The service has not been started."); break;
					default: throw new ManagementException("Invalid method " + methodName);
				}
				return null;
			});
		}

		/// <summary>
		/// This stub returns nothing, where System.Management returns the ManagementPath of the
		/// object it wrote.
		/// </summary>
		public void Put() { IisProvider.Change(this, element => { element.ReplaceWith(Write(ClassName)); return null; }); }

		public void Delete() { IisProvider.Change(this, element => { IisProvider.Remove(element); return null; }); }
	}

	public class ManagementClass
	{
		private readonly ManagementScope _scope;
		private readonly string _className;

		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
		{
			_scope = scope;
			_className = path.Path;
		}

		public ManagementObject CreateInstance() { return new ManagementObject { Scope = _scope, ClassName = _className }; }

		/// <summary>The provider's static Create methods.</summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			if (methodName != "Create") throw new ManagementException("Invalid method " + methodName);
			IisProvider.Create(_scope, _className, args);
			return null;
		}
	}

	public class ManagementObjectSearcher
	{
		private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Condition = new Regex(@"\G\s*(?<name>\w+)\s*=\s*(?:'(?<text>(?:[^'\\]|\\.)*)'|(?<number>-?\d+))\s*(?:(?<and>AND)\s+|$)", RegexOptions.IgnoreCase);

		private readonly ManagementScope _scope;
		private readonly SelectQuery _query;

		public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
		{
			_scope = scope;
			_query = query;
		}

		/// <summary>
		/// Only SELECT * with equality tests joined by AND is handled here, and any other WQL, such
		/// as a property list, LIKE or OR, gives Invalid query in this stub, while
		/// System.Management passes such queries to the provider.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match select = Select.Match(_query.QueryString);
			if (!select.Success) throw new ManagementException("Invalid query");
			List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
			string where = select.Groups["where"].Value;
			Match condition = null;
			for (int at = 0; at < where.Length && (condition == null || condition.Groups["and"].Success); at += condition.Length)
			{
				condition = Condition.Match(where, at);
				if (!condition.Success) throw new ManagementException("Invalid query");
				string value = condition.Groups["text"].Success ? Regex.Replace(condition.Groups["text"].Value, @"\\(.)", "$1") : condition.Groups["number"].Value;
				conditions.Add(new KeyValuePair<string, string>(condition.Groups["name"].Value, value));
			}
			XDocument store = XDocument.Load(_scope.StoreFile);
			return new ManagementObjectCollection(store.Root.Elements(select.Groups["class"].Value)
				.Where(e => conditions.All(c => e.Attribute(c.Key) != null && string.Equals(e.Attribute(c.Key).Value, c.Value, StringComparison.OrdinalIgnoreCase)))
				.Select(e => IisProvider.Object(_scope, e)).ToList());
		}
	}

	/// <summary>
	/// This stub offers enumeration only; the real collection also has Count and is IDisposable.
	/// </summary>
	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }

		public IEnumerator GetEnumerator() { return _objects.GetEnumerator(); }
	}

	/// <summary>The IIS WebAdministration provider over the host's store file.</summary>
	internal static class IisProvider
	{
		private static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>
		{
			{ "Site", new[] { "Name" } }, { "ApplicationPool", new[] { "Name" } },
			{ "Application", new[] { "SiteName", "Path" } }, { "VirtualDirectory", new[] { "SiteName", "ApplicationPath", "Path" } }
		};

		internal static ManagementObject Object(ManagementScope scope, XElement element)
		{
			if (element.Attribute("State") != null) element.SetAttributeValue("State", State(element));
			ManagementObject managementObject = new ManagementObject { Scope = scope, ClassName = element.Name.LocalName }.Read<ManagementObject>(element);
			managementObject.Key = Keys[managementObject.ClassName].Select(k => element.Attribute(k).Value).ToArray();
			return managementObject;
		}

		/// <summary>A stop that was asked for has finished once its moment has passed.</summary>
		internal static uint State(XElement element)
		{
			XAttribute stoppedAt = element.Attribute("StoppedAt");
			if (stoppedAt != null && DateTime.Parse(stoppedAt.Value, null, DateTimeStyles.RoundtripKind) <= DateTime.UtcNow)
			{
				element.SetAttributeValue("State", 3);
				stoppedAt.Remove();
			}
			return (uint?)element.Attribute("State") ?? 4;
		}

		/// <summary>Finds the object's element by its keys, applies the change and saves the store.</summary>
		internal static object Change(ManagementObject managementObject, Func<XElement, object> change)
		{
			XDocument store = XDocument.Load(managementObject.Scope.StoreFile);
			string[] keys = Keys[managementObject.ClassName];
			XElement element = store.Root.Elements(managementObject.ClassName)
				.FirstOrDefault(e => keys.Select((k, i) => string.Equals(e.Attribute(k).Value, managementObject.Key[i], StringComparison.OrdinalIgnoreCase)).All(b => b));
			if (element == null) throw new ManagementException("Not found");
			object result = change(element);
			store.Save(managementObject.Scope.StoreFile);
			return result;
		}

		/// <summary>Removes an object with what lives under it: a site's applications, an application's directories.</summary>
		internal static void Remove(XElement element)
		{
			string site = element.Name == "Site" ? (string)element.Attribute("Name") : (string)element.Attribute("SiteName");
			XElement root = element.Parent;
			if (element.Name == "Site") root.Elements().Where(e => (string)e.Attribute("SiteName") == site).Remove();
			if (element.Name == "Application") root.Elements("VirtualDirectory").Where(e => (string)e.Attribute("SiteName") == site && (string)e.Attribute("ApplicationPath") == (string)element.Attribute("Path")).Remove();
			element.Remove();
		}

		internal static void Create(ManagementScope scope, string className, object[] args)
		{
			XDocument store = XDocument.Load(scope.StoreFile);
			XElement root = store.Root;
			Func<string, string, XElement> find = (name, site) => root.Elements(name == "Site" ? "Site" : "Application")
				.FirstOrDefault(e => string.Equals((string)e.Attribute(name == "Site" ? "Name" : "Path"), site, StringComparison.OrdinalIgnoreCase));
			XElement created;
			switch (className)
			{
				case "ApplicationPool":
					created = new XElement("ApplicationPool", new XAttribute("Name", args[0]), new XAttribute("ManagedPipelineMode", 0),
						new XAttribute("ManagedRuntimeVersion", "v4.0"), new XAttribute("Enable32BitAppOnWin64", "false"), new XAttribute("State", (bool)args[1] ? 1 : 3));
					break;
				case "Site":
					uint id = root.Elements("Site").Select(s => (uint)s.Attribute("ID")).DefaultIfEmpty(0u).Max() + 1;
					created = new XElement("Site", new XAttribute("ID", id), new XAttribute("Name", args[0]), new XAttribute("State", (bool)args[3] ? 1 : 3),
						((object[])args[1]).Cast<ManagementBaseObject>().Select(b => b.Write("Binding")),
						new XElement("ApplicationDefaults", new XAttribute("ApplicationPool", "DefaultAppPool"), new XAttribute("EnabledProtocols", "http")));
					root.Add(Application((string)args[0], "/", "DefaultAppPool"), Directory((string)args[0], "/", "/", (string)args[2]));
					break;
				case "Application":
					XElement site = find("Site", (string)args[1]);
					if (site == null) throw new ManagementException("The site '" + args[1] + "' does not exist.");
					created = Application((string)args[1], (string)args[0], (string)site.Element("ApplicationDefaults").Attribute("ApplicationPool"));
					root.Add(Directory((string)args[1], (string)args[0], "/", (string)args[2]));
					break;
				case "VirtualDirectory":
					if (root.Elements("Application").All(a => (string)a.Attribute("SiteName") != (string)args[3] || (string)a.Attribute("Path") != (string)args[1]))
						throw new ManagementException("The application '" + args[1] + "' of site '" + args[3] + "' does not exist.");
					created = Directory((string)args[3], (string)args[1], (string)args[0], (string)args[2]);
					break;
				default:
					throw new ManagementException("Invalid class " + className);
			}
			string[] keys = Keys[className];
			if (root.Elements(className).Any(e => keys.All(k => string.Equals((string)e.Attribute(k), (string)created.Attribute(k), StringComparison.OrdinalIgnoreCase))))
			{
				throw new ManagementException("Cannot create a file when that file already exists.");
			}
			root.Add(created);
			store.Save(scope.StoreFile);
		}

		private static XElement Application(string site, string path, string pool)
		{
			return new XElement("Application", new XAttribute("SiteName", site), new XAttribute("Path", path), new XAttribute("ApplicationPool", pool),
				new XAttribute("EnabledProtocols", "http"), new XElement("VirtualDirectoryDefaults", new XAttribute("Path", ""), new XAttribute("PhysicalPath", ""), new XAttribute("AllowSubDirConfig", "true")));
		}

		private static XElement Directory(string site, string applicationPath, string path, string physicalPath)
		{
			return new XElement("VirtualDirectory", new XAttribute("SiteName", site), new XAttribute("ApplicationPath", applicationPath), new XAttribute("Path", path),
				new XAttribute("PhysicalPath", physicalPath ?? ""), new XAttribute("AllowSubDirConfig", "true"));
		}
	}
}
