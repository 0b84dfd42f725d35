// Stand-in for the native host's side of the managed script host:
//   ScriptHost SCRIPT.ps1 [Name=Value ...] [--trigger FILE:ACTION] [--constant Name=Value]
//              [--library DIR] [--terminate-after SECONDS]
// Name=Value pairs are the host's variables (FBVariables); the sample host object is $BuildInfo.
using System;
using System.IO;
using System.Threading;
using RentaRel.ManagedScriptHost;
using RentaRel.ManagedScriptHost.DelphiBridge;

namespace ScriptHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			ScriptEngine engine = new ScriptEngine();
			Variables variables = new Variables();
			TriggerFiles triggers = new TriggerFiles();
			ManualResetEvent terminate = new ManualResetEvent(false);
			for (int i = 1; i < args.Length; i++)
			{
				string option = args[i].StartsWith("--") ? args[i++] : "";
				string[] pair = args[i].Split(new[] { option == "--trigger" ? ':' : '=' }, 2);
				switch (option)
				{
					case "--trigger": triggers.Files.Add(new TriggerFile { FileName = pair[0], Action = pair[1], Version = "1", UserName = Environment.UserName, Comment = "" }); break;
					case "--constant": engine.GetConstantList().AddConstant(pair[0], pair[1]); break;
					case "--library": engine.SetLibraryPath(pair[0]); break;
					case "--terminate-after": new Timer(_ => terminate.Set(), null, int.Parse(pair[0]) * 1000, Timeout.Infinite); break;
					default: variables.Values[pair[0]] = pair[1]; break;
				}
			}

			WrapperFactory factory = new WrapperFactory();
			factory.Initialise(new ClassInfoFactory());
			BuildInfo build = new BuildInfo { Name = "Nightly", Number = 42, Parent = new BuildInfo { Name = "Weekly", Number = 7 } };

			ParamCollection parameters = new ParamCollection();
			parameters.Add("FBVariables", variables);
			parameters.Add("FBTriggerFiles", triggers);
			parameters.Add("BuildInfo", factory.CreateWrapper(build, ClassInfoFactory.BuildInfoClass));
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; terminate.Set(); };

			bool result = engine.ExecuteScript(File.ReadAllText(args[0]), parameters, new ConsoleCallback(), terminate.SafeWaitHandle.DangerousGetHandle());
			foreach (var variable in variables.Values)
				Console.WriteLine("Variable {0} = {1}", variable.Key, variable.Value);
			Console.WriteLine(result ? "Result: success" : "Result: failure");
			return result ? 0 : 1;
		}
	}
}
