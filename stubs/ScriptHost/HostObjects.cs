// Stand-in for what the native host hands to the managed script host: its parameter collection,
// variables, trigger files, callback, and one sample native class (TBuildInfo) behind a managed
// IDispatch with its class information.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using RentaRel.ManagedScriptHost;
using RentaRel.ManagedScriptHost.DelphiBridge.Interop;

namespace ScriptHost
{
	public class Param : IVSScriptParam
	{
		public string Name { get; set; }
		public object ParamValue { get; set; }
	}

	public class ParamCollection : IVSScriptParamCollection
	{
		private readonly List<IVSScriptParam> _params = new List<IVSScriptParam>();

		public IVSScriptParam Add(string name, object paramvalue)
		{
			Param param = new Param { Name = name, ParamValue = paramvalue };
			_params.Add(param);
			return param;
		}

		public void Remove(IVSScriptParam param) { _params.Remove(param); }
		public void RemoveByName(string name) { _params.RemoveAll(p => p.Name == name); }
		public int GetCount() { return _params.Count; }
		public void Clear() { _params.Clear(); }
		public object GetParameterValue(string name) { return _params.First(p => p.Name == name).ParamValue; }
		public bool Contains(string name) { return _params.Any(p => p.Name == name); }
		public IEnumerator GetEnumerator() { return _params.ToList().GetEnumerator(); }
	}

	/// <summary>The host's variables; the list comes back one name a line, as the host gives it.</summary>
	public class Variables : IVSScriptVariablesAccess
	{
		public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		public void SetVariable(string Name, object NewValue)
		{
			if (!Values.ContainsKey(Name)) throw new KeyNotFoundException("The variable '" + Name + "' does not exist.");
			Values[Name] = NewValue;
		}

		public object GetVariable(string Name)
		{
			if (!Values.ContainsKey(Name)) throw new KeyNotFoundException("The variable '" + Name + "' does not exist.");
			return Values[Name];
		}

		public string GetVariableList() { return string.Join("\r\n", Values.Keys); }
	}

	public class TriggerFile : IVSTriggerFileAccess
	{
		public string FileName, Version, Action, UserName, Comment;

		public string GetFileName() { return FileName; }
		public string GetVersion() { return Version; }
		public string GetAction() { return Action; }
		public string GetUserName() { return UserName; }
		public string GetComment() { return Comment; }
		public override string ToString() { return Action + " " + FileName; }
	}

	public class TriggerFiles : IVSTriggerFilesAccess
	{
		public readonly List<TriggerFile> Files = new List<TriggerFile>();

		public int GetCount() { return Files.Count; }
		public string GetFileName() { return Files.Count > 0 ? Files[0].FileName : ""; }
		public string GetTriggerName() { return "File trigger"; }
		public IVSTriggerFileAccess GetItem(int index) { return index >= 0 && index < Files.Count ? Files[index] : null; }
		public override string ToString() { return string.Join(Environment.NewLine, Files); }
	}

	/// <summary>Prints each stream with its name.</summary>
	public class ConsoleCallback : IVSScriptCallback
	{
		public void WriteProgress(string Activity, string CurrentOperation, int PercentComplete, int RecordType, int SecondsRemaining, string StatusDescription)
		{
			Console.WriteLine("PROGRESS: {0}: {1} {2}% ({3})", Activity, StatusDescription, PercentComplete, RecordType == 0 ? "processing" : "completed");
		}

		public void WriteDebugLine(string value) { Console.WriteLine("DEBUG: " + value); }
		public void WriteErrorLine(string value) { Console.WriteLine("ERROR: " + value); }
		public void WriteLine(string value) { Console.WriteLine(value); }
		public void WriteVerboseLine(string value) { Console.WriteLine("VERBOSE: " + value); }
		public void WriteWarningLine(string value) { Console.WriteLine("WARNING: " + value); }
	}

	/// <summary>A list of class-info items.</summary>
	public class InfoList : IReadOnlyCollection
	{
		private readonly object[] _items;

		public InfoList(params object[] items) { _items = items; }
		public int Count { get { return _items.Length; } }
		public object GetItem(int Index) { return _items[Index]; }
	}

	public class PropertyInfo : IDelphiPropertyInfo
	{
		public string Name { get; set; }
		public string TypeName { get; set; }
		public int ClassAddr { get; set; }
		public bool CanGet { get; set; }
		public bool CanSet { get; set; }
	}

	public class MethodInfo : IDelphiMethodInfo
	{
		public string Name { get; set; }
		public string ResultTypeName { get; set; }
		public int ResultClassAddr { get; set; }
		public IReadOnlyCollection Parameters { get; set; }
	}

	public class ClassInfo : IDelphiClassInfo
	{
		public IReadOnlyCollection Methods { get; set; }
		public IReadOnlyCollection Properties { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// The host's one sample class, TBuildInfo (Name, Number, Parent of its own class, and the
	/// method Describe), at a made-up class address.
	/// </summary>
	public class ClassInfoFactory : IDelphiClassInfoFactory
	{
		public const int BuildInfoClass = 0x1000;

		public IDelphiClassInfo GetClassInfo(int ClassAddr)
		{
			if (ClassAddr != BuildInfoClass) throw new ArgumentException("Unknown class address " + ClassAddr);
			return new ClassInfo
			{
				Name = "TBuildInfo",
				Properties = new InfoList(
					new PropertyInfo { Name = "Name", TypeName = "String", CanGet = true, CanSet = true },
					new PropertyInfo { Name = "Number", TypeName = "Int32", CanGet = true },
					new PropertyInfo { Name = "Parent", ClassAddr = BuildInfoClass, CanGet = true }),
				Methods = new InfoList(new MethodInfo { Name = "Describe", ResultTypeName = "String", Parameters = new InfoList() })
			};
		}
	}

	/// <summary>A TBuildInfo object as the host exposes it, through IDispatch.</summary>
	public class BuildInfo : IDispatch
	{
		private static readonly string[] Members = { "Name", "Number", "Parent", "Describe" };

		public string Name;
		public int Number;
		public BuildInfo Parent;

		public int GetTypeInfoCount(out uint pctinfo) { pctinfo = 0; return 0; }

		public int GetTypeInfo(uint iTInfo, int lcid, out IntPtr ppTInfo) { ppTInfo = IntPtr.Zero; return unchecked((int)0x80004001); }

		public int GetIDsOfNames(ref Guid riid, string[] rgszNames, int cNames, int lcid, int[] rgDispId)
		{
			for (int i = 0; i < cNames; i++)
			{
				rgDispId[i] = Array.FindIndex(Members, m => string.Equals(m, rgszNames[i], StringComparison.OrdinalIgnoreCase));
				if (rgDispId[i] < 0) return unchecked((int)0x80020006); // DISP_E_UNKNOWNNAME
			}
			return 0;
		}

		/// <summary>
		/// wFlags and pDispParams are ignored, so a property put on Name, which the class info
		/// marks settable, returns Name instead of assigning it. Under the IDispatch contract, a
		/// DISPATCH_PROPERTYPUT call sets the property from the argument it passes.
		/// </summary>
		public int Invoke(int dispIdMember, ref Guid riid, int lcid, DispContext wFlags, ref DISPPARAMS pDispParams, object[] pVarResult, ref EXCEPINFO pExcepInfo, IntPtr[] puArgErr)
		{
			switch (dispIdMember)
			{
				case 0: pVarResult[0] = Name; return 0;
				case 1: pVarResult[0] = Number; return 0;
				case 2: pVarResult[0] = Parent; return 0;
				case 3: pVarResult[0] = string.Format("{0} #{1}", Name, Number); return 0;
				default: return unchecked((int)0x80020003); // DISP_E_MEMBERNOTFOUND
			}
		}
	}
}
