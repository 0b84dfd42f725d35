// Stand-in for the host's own part: loads a plug-in, hands it properties, options and variables
// from an action file, validates and executes it, and prints what the host would log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using FB40 = Interop.FB40CustomActionInterfaces;
using FB50 = Interop.FB50CustomActionInterfaces;

namespace HostStandIn
{
	/// <summary>Property values as text; a name that was never defined throws, as in the host.</summary>
	public class PropertyStore : IPropertyStore, FB40.IFBPropertyStore, FB50.IFBPropertyStore, IOptionsObject, FB40.IFBOptionsObject
	{
		private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public string get_PropertyAsString(string Name)
		{
			string value;
			if (!_values.TryGetValue(Name, out value))
			{
				throw new ArgumentException("Property '" + Name + "' does not exist");
			}
			return value;
		}

		public void set_PropertyAsString(string Name, string Value) { _values[Name] = Value; }

		public bool get_PropertyAsBoolean(string Name) { return bool.Parse(get_PropertyAsString(Name)); }

		public int get_PropertyAsInteger(string Name) { return int.Parse(get_PropertyAsString(Name), CultureInfo.InvariantCulture); }

		public double get_PropertyAsDouble(string Name) { return double.Parse(get_PropertyAsString(Name), CultureInfo.InvariantCulture); }

		public IStringsObject get_PropertyAsStrings(string Name) { return new StringsObject(get_PropertyAsString(Name)); }

		IPropertyStore IOptionsObject.Properties { get { return this; } }

		FB40.IFBPropertyStore FB40.IFBOptionsObject.Properties { get { return this; } }
	}

	/// <summary>A string list: one item per line.</summary>
	public class StringsObject : IStringsObject
	{
		private readonly string[] _items;

		public StringsObject(string text)
		{
			_items = text.Length == 0 ? new string[0] : text.Replace("\r", "").Split('\n');
		}

		public int Count { get { return _items.Length; } }

		public string get_Strings(int Index) { return _items[Index]; }
	}

	/// <summary>Script events: the host's script engine is not rebuilt, so an event is logged and answers true.</summary>
	public class ActionEvent : ICustomActionEvents, ICustomActionEvent, FB50.IFBCustomActionEvents, FB50.IFBCustomActionEvent
	{
		internal readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();

		public ICustomActionEvent get_ActionEventsByName(string Name) { return this; }

		FB50.IFBCustomActionEvent FB50.IFBCustomActionEvents.get_ActionEventsByName(string Name) { return this; }

		public void set_ParameterValues(string Name, string Value) { Parameters[Name] = Value; }
	}

	/// <summary>The execute and validate contexts of all three interop generations in one.</summary>
	public class HostContext : ICustomActionExecuteContext, ICustomActionValidateContext,
		FB40.IFBCustomActionExecuteContext, FB40.IFBCustomActionValidateContext,
		FB50.IFBCustomActionExecuteContext, FB50.IFBCustomActionValidateContext
	{
		public readonly PropertyStore Store = new PropertyStore();
		public readonly Dictionary<string, PropertyStore> Options = new Dictionary<string, PropertyStore>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, string> Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly ActionEvent _events = new ActionEvent();
		private readonly TextWriter _log;

		public HostContext(TextWriter log) { _log = log; }

		public IPropertyStore Properties { get { return Store; } }

		FB40.IFBPropertyStore FB40.IFBCustomActionExecuteContext.Properties { get { return Store; } }
		FB40.IFBPropertyStore FB40.IFBCustomActionValidateContext.Properties { get { return Store; } }
		FB50.IFBPropertyStore FB50.IFBCustomActionExecuteContext.Properties { get { return Store; } }
		FB50.IFBPropertyStore FB50.IFBCustomActionValidateContext.Properties { get { return Store; } }

		public bool IsStopSignalled { get { return false; } }

		public PropertyStore Page(string category, string name)
		{
			PropertyStore page;
			if (!Options.TryGetValue(category + "/" + name, out page))
			{
				Options[category + "/" + name] = page = new PropertyStore();
			}
			return page;
		}

		public IOptionsObject GetOptionsObject(string Category, string Name) { return Page(Category, Name); }

		FB40.IFBOptionsObject FB40.IFBCustomActionExecuteContext.GetOptionsObject(string Category, string Name) { return Page(Category, Name); }
		FB40.IFBOptionsObject FB40.IFBCustomActionValidateContext.GetOptionsObject(string Category, string Name) { return Page(Category, Name); }

		public void SendLogMessage(string Message, StatusType Status) { _log.WriteLine("[" + Status + "] " + Message); }

		public void SendLogMessage(string Message) { SendLogMessage(Message, StatusType.Information); }

		public void SendValidationErrorMessage(string PropertyName, string Message) { _log.WriteLine("Validation error: " + PropertyName + ": " + Message); }

		/// <summary>Replaces each %Name% by its variable; an unknown name throws.</summary>
		public string ExpandExpression(string Expression, bool Required)
		{
			if (Expression == null) return null;
			return Regex.Replace(Expression, "%([^%]+)%", m =>
			{
				string value;
				if (!Variables.TryGetValue(m.Groups[1].Value, out value))
				{
					throw new ArgumentException("Unknown variable '" + m.Groups[1].Value + "'");
				}
				return value;
			});
		}

		public bool TryExpandExpression(string Name, string Expression, bool Required, ref string Result)
		{
			try
			{
				Result = ExpandExpression(Expression, Required);
				return true;
			}
			catch (ArgumentException e)
			{
				SendLogMessage("Could not expand " + Name + ": " + e.Message, StatusType.Error);
				return false;
			}
		}

		public void SetVariable(string Name, object Value)
		{
			Variables[Name] = Convert.ToString(Value, CultureInfo.InvariantCulture);
			_log.WriteLine("Variable " + Name + " = " + Value);
		}

		// The host's secret store is not rebuilt: values are kept as given.
		public string DecryptString(string Value) { return Value; }

		public ICustomActionEvents ActionEvents() { return _events; }

		FB50.IFBCustomActionEvents FB50.IFBCustomActionExecuteContext.ActionEvents() { return _events; }

		public bool ExecuteEvent(string Name)
		{
			_log.WriteLine("Event " + Name + "(" + string.Join(", ", _events.Parameters.Select(p => p.Key + "=" + p.Value)) + ")");
			return true;
		}
	}

	/// <summary>Starts a program and hands each output line on; a missing path is looked up in stubs/bin.</summary>
	public static class ProgramRunner
	{
		public static int Run(string executable, string startDir, string arguments, Action<string, OutputType> output)
		{
			if (!File.Exists(executable))
			{
				executable = Path.Combine(BinFolder(), executable.Substring(executable.LastIndexOfAny(new[] { '\\', '/' }) + 1));
			}
			// Mono splits the line as a Unix shell would; doubling each backslash that does not quote
			// a quote keeps it literal, as Windows reads it.
			ProcessStartInfo info = new ProcessStartInfo(executable, Regex.Replace(arguments, @"\\(?!"")", @"\\"))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = startDir ?? ""
			};
			using (Process process = Process.Start(info))
			{
				List<string> errors = new List<string>();
				process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.Add(e.Data); };
				process.BeginErrorReadLine();
				string line;
				while ((line = process.StandardOutput.ReadLine()) != null)
				{
					output(line, OutputType.StdOut);
				}
				process.WaitForExit();
				lock (errors) errors.ForEach(e => output(e, OutputType.StdErr));
				return process.ExitCode;
			}
		}

		private static string BinFolder()
		{
			for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				string bin = Path.Combine(dir.FullName, "stubs", "bin");
				if (Directory.Exists(bin)) return bin;
			}
			throw new DirectoryNotFoundException("stubs/bin was not found above " + AppDomain.CurrentDomain.BaseDirectory);
		}
	}

	public static class Runner
	{
		/// <summary>Validates, then executes the action the way its interop generation expects.</summary>
		public static bool Run(object action, HostContext context)
		{
			ICustomAction custom = action as ICustomAction;
			if (custom != null) return custom.OnValidate(context) && custom.OnExecute(context);
			FB40.IFBCustomAction fb40 = action as FB40.IFBCustomAction;
			if (fb40 != null) return fb40.OnValidate(context) && fb40.OnExecute(context);
			FB50.IFBCustomAction fb50 = action as FB50.IFBCustomAction;
			if (fb50 != null) return fb50.OnValidate(context) && fb50.OnExecute(context);
			FB40.IFBCustomExecuteAction exe40 = action as FB40.IFBCustomExecuteAction;
			if (exe40 != null)
			{
				CommandLineBuilder commandLine = new CommandLineBuilder();
				bool a = true, b = true, c = true, d = true, e = true;
				return exe40.OnValidate(context) && RunProgram(exe40.GetExecutablePath(context), exe40.GetStartDir(context), commandLine,
					() => exe40.GetCommandLine(context, commandLine) && exe40.BeforeExecute(context, commandLine, ref a, ref b, ref c, ref d, ref e),
					(line, type) => { if (type == OutputType.StdErr) exe40.OnStdErr(context, line); else exe40.OnStdOut(context, line); },
					code => exe40.OnInterpretResult(context, code) ? exe40.OnSuccess(context, code) : exe40.OnFailure(context, code));
			}
			FB50.IFBCustomExecuteAction exe50 = (FB50.IFBCustomExecuteAction)action;
			{
				CommandLineBuilder commandLine = new CommandLineBuilder();
				bool a = true, b = true, c = true, d = true, e = true;
				return exe50.OnValidate(context) && RunProgram(exe50.GetExecutablePath(context), exe50.GetStartDir(context), commandLine,
					() => exe50.GetCommandLine(context, commandLine) && exe50.BeforeExecute(context, commandLine, ref a, ref b, ref c, ref d, ref e),
					(line, type) => { if (type == OutputType.StdErr) exe50.OnStdErr(context, line); else exe50.OnStdOut(context, line); },
					code => exe50.OnInterpretResult(context, code) ? exe50.OnSuccess(context, code) : exe50.OnFailure(context, code));
			}
		}

		private static bool RunProgram(string executable, string startDir, CommandLineBuilder commandLine, Func<bool> prepare, Action<string, OutputType> output, Func<int, bool> finish)
		{
			return prepare() && finish(ProgramRunner.Run(executable, startDir, commandLine.AsString(), output));
		}

		/// <summary>Reads an action file: the plug-in, its properties, options pages and variables.</summary>
		public static object Load(string actionFile, HostContext context)
		{
			XElement root = XDocument.Load(actionFile).Root;
			string folder = Path.GetDirectoryName(Path.GetFullPath(actionFile));
			foreach (XElement property in root.Elements("property"))
			{
				context.Store.set_PropertyAsString((string)property.Attribute("name"), property.Value);
			}
			foreach (XElement page in root.Elements("options"))
			{
				PropertyStore store = context.Page((string)page.Attribute("category"), (string)page.Attribute("page"));
				foreach (XElement property in page.Elements("property"))
				{
					store.set_PropertyAsString((string)property.Attribute("name"), property.Value);
				}
			}
			foreach (XElement variable in root.Elements("variable"))
			{
				context.Variables[(string)variable.Attribute("name")] = variable.Value;
			}
			Assembly plugin = Assembly.LoadFrom(Path.Combine(folder, (string)root.Attribute("assembly")));
			return Activator.CreateInstance(plugin.GetType((string)root.Attribute("class"), true), true);
		}

		/// <summary>runner ACTIONFILE [METHOD ARGUMENT]: runs the action, or calls a property page method.</summary>
		public static int Main(string[] args)
		{
			if (args.Length != 1 && args.Length != 3)
			{
				Console.Error.WriteLine("usage: Host.StandIn.exe ACTIONFILE [METHOD ARGUMENT]");
				return 2;
			}
			HostContext context = new HostContext(Console.Out);
			object action = Load(args[0], context);
			if (args.Length == 3)
			{
				object[] items = (object[])action.GetType().GetMethod(args[1]).Invoke(action, new object[] { args[2].Replace("\\n", "\n") });
				foreach (object item in items ?? new object[0]) Console.WriteLine(item);
				return 0;
			}
			bool success;
			try
			{
				success = Run(action, context);
			}
			catch (Exception e)
			{
				context.SendLogMessage(e.Message, StatusType.Error);
				success = false;
			}
			Console.WriteLine(success ? "Result: success" : "Result: failure");
			return success ? 0 : 1;
		}
	}
}
