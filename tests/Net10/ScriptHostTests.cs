/*
 * Exercises the script engine end to end. Each test fills the shared variables, trigger files and
 * parameter collection, runs a script through Run, and checks what the Recorder collected from the
 * callback streams. xUnit builds a new class instance for each test, so the engine, parameters and
 * recorded lines start empty every time. Other tests drive the wrapper factory that generates
 * types for host objects, the library path used to import modules, and the dictionary and list
 * wrappers that scripts see.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RentaRel.ManagedScriptHost;
using RentaRel.ManagedScriptHost.DelphiBridge;
using RentaRel.ManagedScriptHost.DelphiBridge.Interop;
using ScriptHost;
using Xunit;

namespace Net10.Tests
{
	public class ScriptHostTests
	{
		/// <summary>
		/// Records each callback as one string with a stream prefix, so tests can look for a line
		/// with Assert.Contains in any order; for example, WriteWarningLine("w") records "warning
		/// w".
		/// </summary>
		private class Recorder : IVSScriptCallback
		{
			public readonly List<string> Lines = new List<string>();

			public void WriteProgress(string Activity, string CurrentOperation, int PercentComplete, int RecordType, int SecondsRemaining, string StatusDescription)
			{
				// Keeps only the activity and the percentage, so a progress call with activity a
				// at 50 percent is recorded as "progress a 50".
				Lines.Add("progress " + Activity + " " + PercentComplete);
			}

			public void WriteDebugLine(string value) { Lines.Add("debug " + value); }
			public void WriteErrorLine(string value) { Lines.Add("error " + value); }
			public void WriteLine(string value) { Lines.Add("out " + value); }
			public void WriteVerboseLine(string value) { Lines.Add("verbose " + value); }
			public void WriteWarningLine(string value) { Lines.Add("warning " + value); }
		}

		private readonly ScriptEngine _engine = new ScriptEngine();
		private readonly Variables _variables = new Variables();
		private readonly TriggerFiles _triggers = new TriggerFiles();
		private readonly ParamCollection _params = new ParamCollection();
		private readonly Recorder _callback = new Recorder();

		/// <summary>
		/// Registers the variables and trigger files under the names that scripts use ($FBVariables
		/// and $FBTriggerFiles); every Run passes this same collection.
		/// </summary>
		public ScriptHostTests()
		{
			_params.Add("FBVariables", _variables);
			_params.Add("FBTriggerFiles", _triggers);
		}

		/// <summary>
		/// The default zero handle means there is no terminate signal; the boolean the engine
		/// returns says whether the script succeeded.
		/// </summary>
		private bool Run(string script, IntPtr terminate = default(IntPtr))
		{
			return _engine.ExecuteScript(script, _params, _callback, terminate);
		}

		[Fact]
		public void ScriptReadsAndSetsHostVariablesAndWritesEveryStream()
		{
			_variables.Values["Version"] = "1.2";
			_variables.Values["Result"] = "";
			// The first statement's string value goes to the output stream as "out v1.2", and the
			// assignment writes back into the host dictionary, which is checked below.
			Assert.True(Run("'v' + $FBVariables['Version']; $FBVariables['Result'] = 'done'; Write-Warning w; Write-Error e; " +
				"Write-Verbose v -Verbose; Write-Debug d -Debug; Write-Progress -Activity a -Status s -PercentComplete 50; Write-Host h"));
			Assert.Equal("done", _variables.Values["Result"]);
			foreach (string line in new[] { "out v1.2", "warning w", "error e", "verbose v", "debug d", "progress a 50", "out h" })
				Assert.Contains(line, _callback.Lines);
		}

		[Fact]
		public void TriggerFilesAndConstantsAreVisible()
		{
			_triggers.Files.Add(new TriggerFile { FileName = "a.cs", Action = "Added" });
			_engine.GetConstantList().AddConstant("Company", "Acme");
			// Reading the count and the first item shows the trigger list is exposed; assigning
			// $Company is expected to fail because constants are read-only, and that error arrives
			// through WriteErrorLine while the run itself still succeeds.
			Assert.True(Run("\"$($FBTriggerFiles.Count) $($FBTriggerFiles.Items(0).FileName) $($FBTriggerFiles.Items(0).Action) $Company\"; $Company = 'x'"));
			Assert.Contains("out 1 a.cs Added Acme", _callback.Lines);
			Assert.Contains(_callback.Lines, l => l.StartsWith("error Cannot overwrite variable Company"));
		}

		[Fact]
		public void WrappedHostObjectIsReadThroughItsGeneratedType()
		{
			WrapperFactory factory = new WrapperFactory();
			factory.Initialise(new ClassInfoFactory());
			object wrapper = factory.CreateWrapper(new BuildInfo { Name = "N", Number = 3, Parent = new BuildInfo { Name = "P" } }, ClassInfoFactory.BuildInfoClass);
			_params.Add("Build", wrapper);
			// Reads plain properties, a nested wrapped object, a method call and a null parent two
			// levels down; Describe is expected to give "N #3" for name N and number 3.
			Assert.True(Run("\"$($Build.Name) $($Build.Number) $($Build.Parent.Name) $($Build.Describe()) $($null -eq $Build.Parent.Parent)\""));
			Assert.Contains("out N 3 P N #3 True", _callback.Lines);
			object second = factory.CreateWrapper(new BuildInfo(), ClassInfoFactory.BuildInfoClass);
			// A second object of the same class reuses the generated type instead of getting a
			// newly built one.
			Assert.Same(wrapper.GetType(), second.GetType());
			// Object-valued properties are typed as BaseWrapperObject, and passing an existing
			// wrapper back in returns that same instance instead of wrapping it again.
			Assert.Same(typeof(BaseWrapperObject), wrapper.GetType().GetProperty("Parent").PropertyType);
			Assert.Same(wrapper, factory.CreateWrapper(wrapper, ClassInfoFactory.BuildInfoClass));
		}

		/// <summary>
		/// Returns a class info named TItem for every address, which forces the factory to handle a
		/// name collision.
		/// </summary>
		private class SameNameFactory : IDelphiClassInfoFactory
		{
			public IDelphiClassInfo GetClassInfo(int ClassAddr)
			{
				return new ClassInfo { Name = "TItem", Properties = new InfoList(), Methods = new InfoList() };
			}
		}

		[Fact]
		public void EqualClassNamesGetUniqueTypeNames()
		{
			WrapperFactory factory = new WrapperFactory();
			factory.Initialise(new SameNameFactory());
			// Three class addresses that share one name give TItem, then TItem_0, then TItem_1, so
			// the suffix starts counting at zero after the first plain name.
			Assert.Equal(new[] { "TItem", "TItem_0", "TItem_1" }, new[] { 1, 2, 3 }.Select(a => factory.CreateWrapper(new BuildInfo(), a).GetType().Name));
		}

		[Fact]
		public void FailingOrTerminatedScriptsReturnFalse()
		{
			// A thrown script error fails the run, and its message reaches the error stream.
			Assert.False(Run("throw 'boom'"));
			Assert.Contains("error boom", _callback.Lines);
			using (ManualResetEvent terminate = new ManualResetEvent(false))
			{
				// Signals the event after 500 ms; the engine watches the handle and ends the
				// endless loop, and that run counts as failed.
				new Timer(_ => terminate.Set(), null, 500, Timeout.Infinite);
				Assert.False(Run("while ($true) { Start-Sleep -Milliseconds 100 }", terminate.SafeWaitHandle.DangerousGetHandle()));
			}
		}

		[Fact]
		public void ModulesInTheLibraryPathImportByName()
		{
			// A unique folder keeps this run's module apart from other tests and earlier runs.
			string library = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(library, "Greeting"));
			File.WriteAllText(Path.Combine(library, "Greeting", "Greeting.psm1"), "function Get-Greeting { 'hello' }");
			_engine.SetLibraryPath(library);
			// A longer entry that starts with the library path does not count as the library path.
			Environment.SetEnvironmentVariable("PSModulePath", library + "2");
			// Import by bare name works only if the engine itself added the library folder to the
			// module search path.
			Assert.True(Run("Import-Module Greeting; Get-Greeting"));
			Assert.Contains("out hello", _callback.Lines);
		}

		[Fact]
		public void VariablesWrapperIsAReadOnlyDictionaryOverTheHostsNames()
		{
			// The wrapper is expected to list keys in insertion order and to match keys
			// case-sensitively and only as strings, so "a" and the integer 1 are both absent; Add,
			// Remove and Clear throw, while the indexer writes through to the host's dictionary.
			_variables.Values["A"] = 1;
			_variables.Values["B"] = 2;
			VariablesWrapper wrapper = new VariablesWrapper(_variables);
			Assert.Equal(new[] { "A", "B" }, (string[])wrapper.Keys);
			Assert.Equal(2, wrapper.Count);
			Assert.True(wrapper.Contains("A"));
			Assert.False(wrapper.Contains("a"));
			Assert.False(wrapper.Contains(1));
			Assert.Throws<Exception>(() => wrapper.Add("C", 3));
			Assert.Throws<Exception>(() => wrapper.Remove("A"));
			Assert.Throws<Exception>(() => wrapper.Clear());
			wrapper["B"] = 5;
			Assert.Equal(5, _variables.Values["B"]);
		}

		[Fact]
		public void TriggerFilesWrapperGivesNullForAMissingItem()
		{
			// Index 3 is past the end of the empty list, and the wrapper returns null instead of
			// throwing.
			Assert.Null(new TriggerFilesWrapper(_triggers).Items(3));
		}
	}
}
