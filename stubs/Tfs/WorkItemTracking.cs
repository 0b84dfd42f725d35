// Stand-in for the Team Foundation work item tracking client (Microsoft.TeamFoundation.WorkItemTracking.Client)
// and, in place of the server, a work item store kept in one local XML file:
//   <store>
//     <project name="Alpha" writeRights="true">
//       <type name="Bug"><field name="Priority" type="Integer" required="true" allowed="1;2;3"/></type>
//     </project>
//     <item id="1"><revision date="2026-01-01T10:00:00"><field name="Title">...</field>...</revision></item>
//   </store>
// Every revision holds all of the item's values. ID, Title, State, Work Item Type, Team Project,
// Rev and Changed Date are fields of every type. WIQL: SELECT list FROM WorkItems
// [WHERE [Field] = 'text' | @param | number [AND ...]].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
	public enum FieldType { String, Integer, DateTime, PlainText, Html, TreePath, History, Double }

	public class FieldDefinitionNotExistException : Exception
	{
		public FieldDefinitionNotExistException(string name) : base("The field '" + name + "' does not exist.") { }
	}

	public class FieldDefinition
	{
		internal FieldDefinition(string name, FieldType type, bool required, string[] allowed)
		{
			Name = name;
			FieldType = type;
			Required = required;
			AllowedValues = allowed;
		}

		public string Name { get; private set; }
		public FieldType FieldType { get; private set; }
		internal bool Required { get; private set; }
		internal string[] AllowedValues { get; private set; }

		internal static readonly FieldDefinition[] System =
		{
			new FieldDefinition("ID", FieldType.Integer, false, new string[0]),
			new FieldDefinition("Title", FieldType.String, true, new string[0]),
			new FieldDefinition("State", FieldType.String, false, new string[0]),
			new FieldDefinition("Work Item Type", FieldType.String, false, new string[0]),
			new FieldDefinition("Team Project", FieldType.String, false, new string[0]),
			new FieldDefinition("Rev", FieldType.Integer, false, new string[0]),
			new FieldDefinition("Changed Date", FieldType.DateTime, false, new string[0]),
		};

		internal object Parse(string text)
		{
			if (string.IsNullOrEmpty(text)) return null;
			switch (FieldType)
			{
				case FieldType.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
				case FieldType.Double: return double.Parse(text, CultureInfo.InvariantCulture);
				case FieldType.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture);
				default: return text;
			}
		}

		internal static string Format(object value)
		{
			return value is DateTime ? ((DateTime)value).ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}

	public class Field
	{
		private readonly WorkItem _item;

		internal Field(WorkItem item, FieldDefinition definition)
		{
			_item = item;
			FieldDefinition = definition;
		}

		public FieldDefinition FieldDefinition { get; private set; }
		public string Name { get { return FieldDefinition.Name; } }

		public object Value
		{
			get { object value; return _item.Values.TryGetValue(Name, out value) ? value : null; }
			set { _item.Values[Name] = value; }
		}
	}

	public class FieldCollection : IEnumerable
	{
		private readonly WorkItem _item;

		internal FieldCollection(WorkItem item) { _item = item; }

		public Field this[string name]
		{
			get
			{
				FieldDefinition definition = _item.Type.Definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
				if (definition == null) throw new FieldDefinitionNotExistException(name);
				return new Field(_item, definition);
			}
		}

		public IEnumerator GetEnumerator() { return _item.Type.Definitions.Select(d => new Field(_item, d)).GetEnumerator(); }
	}

	public class WorkItemType
	{
		internal WorkItemType(Project project, XElement type)
		{
			Project = project;
			Name = (string)type.Attribute("name");
			Definitions = FieldDefinition.System.Concat(type.Elements("field").Select(f => new FieldDefinition((string)f.Attribute("name"),
				(FieldType)Enum.Parse(typeof(FieldType), (string)f.Attribute("type") ?? "String"), (bool?)f.Attribute("required") ?? false,
				((string)f.Attribute("allowed") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)))).ToList();
		}

		public string Name { get; private set; }
		public Project Project { get; private set; }
		internal List<FieldDefinition> Definitions { get; private set; }
	}

	/// <summary>Looks a name up without regard to case; an unknown name gives null.</summary>
	public class NamedCollection<T> : IEnumerable<T>
	{
		private readonly List<T> _items;
		private readonly Func<T, string> _name;

		internal NamedCollection(IEnumerable<T> items, Func<T, string> name)
		{
			_items = items.ToList();
			_name = name;
		}

		public T this[string name] { get { return _items.FirstOrDefault(i => string.Equals(_name(i), name, StringComparison.OrdinalIgnoreCase)); } }

		public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class Project
	{
		internal Project(WorkItemStore store, XElement project)
		{
			Store = store;
			Name = (string)project.Attribute("name");
			HasWorkItemWriteRights = (bool?)project.Attribute("writeRights") ?? true;
			WorkItemTypes = new NamedCollection<WorkItemType>(project.Elements("type").Select(t => new WorkItemType(this, t)), t => t.Name);
		}

		public string Name { get; private set; }
		public bool HasWorkItemWriteRights { get; private set; }
		public NamedCollection<WorkItemType> WorkItemTypes { get; private set; }
		internal WorkItemStore Store { get; private set; }
	}

	public class WorkItem
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public WorkItem(WorkItemType type)
		{
			Type = type;
			Values["Work Item Type"] = type.Name;
			Values["Team Project"] = type.Project.Name;
			// State always starts as New in this stub, while the real client takes a new item's
			// first state from the type's workflow.
			Values["State"] = "New";
		}

		/// <summary>The item as it stood at one revision of the store.</summary>
		internal WorkItem(WorkItemType type, XElement revision) : this(type)
		{
			foreach (XElement field in revision.Elements("field"))
			{
				Values[(string)field.Attribute("name")] = Fields[(string)field.Attribute("name")].FieldDefinition.Parse(field.Value);
			}
			Values["ID"] = (int)revision.Parent.Attribute("id");
			Values["Rev"] = revision.ElementsBeforeSelf("revision").Count() + 1;
			Values["Changed Date"] = (DateTime)revision.Attribute("date");
		}

		internal WorkItemType Type { get; private set; }
		public FieldCollection Fields { get { return new FieldCollection(this); } }
		public int Id { get { return (int?)Fields["ID"].Value ?? 0; } }
		public int Revision { get { return (int?)Fields["Rev"].Value ?? 0; } }
		public string State { get { return (string)Fields["State"].Value; } }

		public string Title
		{
			get { return (string)Fields["Title"].Value; }
			set { Fields["Title"].Value = value; }
		}

		/// <summary>Opens the item for editing; its values are already at hand.</summary>
		public void Open() { }

		/// <summary>The fields whose values break a required or allowed-values rule.</summary>
		public ArrayList Validate()
		{
			ArrayList invalid = new ArrayList();
			foreach (Field field in Fields)
			{
				string text = FieldDefinition.Format(field.Value);
				if ((field.FieldDefinition.Required && string.IsNullOrEmpty(text))
					|| (field.FieldDefinition.AllowedValues.Length > 0 && !field.FieldDefinition.AllowedValues.Contains(text, StringComparer.OrdinalIgnoreCase)))
				{
					invalid.Add(field);
				}
			}
			return invalid;
		}

		/// <summary>Stores the values as a new revision; a new item gets the next free id.</summary>
		public void Save()
		{
			ArrayList invalid = Validate();
			if (invalid.Count > 0)
			{
				// An item that fails validation gives InvalidOperationException in this stub,
				// where the real client throws its ValidationException instead.
				throw new InvalidOperationException("The work item is not ready to save: " + string.Join(", ", invalid.Cast<Field>().Select(f => f.Name)));
			}
			Type.Project.Store.Save(this);
		}

		public WorkItem Copy() { return Copy(Type); }

		/// <summary>An unsaved copy of the values that the target type defines.</summary>
		public WorkItem Copy(WorkItemType targetType)
		{
			WorkItem copy = new WorkItem(targetType);
			foreach (FieldDefinition definition in targetType.Definitions.Except(FieldDefinition.System))
			{
				if (Type.Definitions.Any(d => string.Equals(d.Name, definition.Name, StringComparison.OrdinalIgnoreCase)))
				{
					copy.Values[definition.Name] = Fields[definition.Name].Value;
				}
			}
			copy.Title = Title;
			copy.Values["State"] = State;
			return copy;
		}
	}

	public class WorkItemCollection : IEnumerable<WorkItem>
	{
		private readonly List<WorkItem> _items;

		internal WorkItemCollection(IEnumerable<WorkItem> items) { _items = items.ToList(); }

		public int Count { get { return _items.Count; } }

		public WorkItem this[int index] { get { return _items[index]; } }

		public IEnumerator<WorkItem> GetEnumerator() { return _items.GetEnumerator(); }

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class BatchReadParameter
	{
		public BatchReadParameter(int id) : this(id, -1) { }

		public BatchReadParameter(int id, int revision)
		{
			if (id <= 0) throw new ArgumentException("id");
			Id = id;
			Revision = revision;
		}

		public int Id { get; private set; }
		public int Revision { get; private set; }
	}

	public class BatchReadParameterCollection : List<BatchReadParameter> { }

	public class WorkItemStore
	{
		private static readonly Regex SelectPattern = new Regex(@"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+WorkItems(?:\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex ConditionPattern = new Regex(@"\G\s*\[(?<field>[^\]]+)\]\s*=\s*(?:'(?<text>(?:[^']|'')*)'|@(?<param>\w+)|(?<number>-?\d+(?:\.\d+)?))\s*(?:(?<and>AND)\s+|$)", RegexOptions.IgnoreCase);

		private readonly string _path;
		private readonly XDocument _document;

		public WorkItemStore(TeamFoundationServer server)
		{
			_path = server.Location;
			_document = XDocument.Load(_path);
			Projects = new NamedCollection<Project>(_document.Root.Elements("project").Select(p => new Project(this, p)), p => p.Name);
		}

		public NamedCollection<Project> Projects { get; private set; }

		/// <summary>
		/// Only equality tests joined by AND are understood here; anything else in the query makes
		/// this stub throw ArgumentException. The real client runs full WIQL, including other
		/// operators, OR and ORDER BY.
		/// </summary>
		public WorkItemCollection Query(string wiql, IDictionary<string, string> parameters)
		{
			Match select = SelectPattern.Match(wiql);
			if (!select.Success) throw new ArgumentException("The query is not supported: " + wiql);
			foreach (string name in select.Groups["fields"].Value.Split(','))
			{
				KnownField(name.Trim().Trim('[', ']'));
			}
			List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
			string where = select.Groups["where"].Value;
			Match condition = null;
			for (int at = 0; at < where.Length && (condition == null || condition.Groups["and"].Success); at += condition.Length)
			{
				condition = ConditionPattern.Match(where, at);
				if (!condition.Success) throw new ArgumentException("The query condition is not supported: " + where.Substring(at));
				string value = condition.Groups["text"].Success ? condition.Groups["text"].Value.Replace("''", "'")
					: condition.Groups["number"].Success ? condition.Groups["number"].Value : Parameter(parameters, condition.Groups["param"].Value);
				conditions.Add(new KeyValuePair<string, string>(KnownField(condition.Groups["field"].Value), value));
			}
			return new WorkItemCollection(Latest().Where(item => conditions.All(c => item.Values.ContainsKey(c.Key)
				&& string.Equals(FieldDefinition.Format(item.Fields[c.Key].Value), c.Value, StringComparison.OrdinalIgnoreCase))));
		}

		/// <summary>
		/// The wiql argument is ignored in this stub and each item comes back with all of its
		/// fields, while the real client takes the field list from that query. An id with no stored
		/// revisions, or a revision number outside the stored range, adds nothing to the result.
		/// </summary>
		public WorkItemCollection Query(BatchReadParameterCollection batch, string wiql)
		{
			List<WorkItem> items = new List<WorkItem>();
			foreach (BatchReadParameter parameter in batch)
			{
				XElement[] revisions = Revisions(parameter.Id);
				int index = parameter.Revision == -1 ? revisions.Length - 1 : parameter.Revision - 1;
				if (index >= 0 && index < revisions.Length) items.Add(Read(revisions[index]));
			}
			return new WorkItemCollection(items);
		}

		public int QueryCount(string wiql, IDictionary<string, string> parameters) { return Query(wiql, parameters).Count; }

		/// <summary>The item as it stood at a moment; null when it did not exist yet.</summary>
		public WorkItem GetWorkItem(int id, DateTime asOf)
		{
			XElement[] revisions = Revisions(id);
			if (revisions.Length == 0) throw new ArgumentException("Work item " + id + " does not exist.");
			XElement revision = revisions.LastOrDefault(r => (DateTime)r.Attribute("date") <= asOf);
			return revision == null ? null : Read(revision);
		}

		internal void Save(WorkItem item)
		{
			XElement stored = _document.Root.Elements("item").FirstOrDefault(i => (int)i.Attribute("id") == item.Id);
			if (stored == null)
			{
				int id = _document.Root.Elements("item").Select(i => (int)i.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
				_document.Root.Add(stored = new XElement("item", new XAttribute("id", id)));
			}
			DateTime now = DateTime.Now;
			item.Values["ID"] = (int)stored.Attribute("id");
			item.Values["Rev"] = stored.Elements("revision").Count() + 1;
			item.Values["Changed Date"] = now;
			stored.Add(new XElement("revision", new XAttribute("date", now.ToString("s")),
				item.Values.Where(v => !new[] { "ID", "Rev", "Changed Date" }.Contains(v.Key) && v.Value != null)
					.Select(v => new XElement("field", new XAttribute("name", v.Key), FieldDefinition.Format(v.Value)))));
			_document.Save(_path);
		}

		private static string Parameter(IDictionary<string, string> parameters, string name)
		{
			string value;
			if (parameters == null || !parameters.TryGetValue(name, out value)) throw new ArgumentException("The query parameter @" + name + " is not defined.");
			return value;
		}

		private string KnownField(string name)
		{
			FieldDefinition definition = Projects.SelectMany(p => p.WorkItemTypes).SelectMany(t => t.Definitions)
				.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
			if (definition == null) throw new FieldDefinitionNotExistException(name);
			return definition.Name;
		}

		private XElement[] Revisions(int id)
		{
			return _document.Root.Elements("item").Where(i => (int)i.Attribute("id") == id).Elements("revision").ToArray();
		}

		private IEnumerable<WorkItem> Latest()
		{
			return _document.Root.Elements("item").Select(i => Read(i.Elements("revision").Last()));
		}

		private WorkItem Read(XElement revision)
		{
			string project = revision.Elements("field").First(f => (string)f.Attribute("name") == "Team Project").Value;
			string type = revision.Elements("field").First(f => (string)f.Attribute("name") == "Work Item Type").Value;
			return new WorkItem(Projects[project].WorkItemTypes[type], revision);
		}
	}
}
