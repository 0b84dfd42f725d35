/*
 * Pairs of strings become store properties, and any exception thrown by Runner.Run is written to
 * Log with an [Error] prefix and reported as a failed run.
 */
using System;
using System.IO;
using HostStandIn;

namespace Net48.Tests
{
	/// <summary>Runs an action through the runner's context, as the runner joins them.</summary>
	public class Host
	{
		public readonly StringWriter Log = new StringWriter();
		public readonly HostContext Context;

		public Host(params string[] properties)
		{
			Context = new HostContext(Log);
			// Reads the arguments two at a time as name then value; an odd count would index past
			// the end.
			for (int i = 0; i < properties.Length; i += 2)
			{
				Context.Store.set_PropertyAsString(properties[i], properties[i + 1]);
			}
		}

		public bool Run(object action)
		{
			try
			{
				return Runner.Run(action, Context);
			}
			catch (Exception e)
			{
				Log.WriteLine("[Error] " + e.Message);
				return false;
			}
		}

		public static string TempFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
	}
}
