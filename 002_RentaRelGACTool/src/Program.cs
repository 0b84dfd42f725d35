using System;
using System.Windows.Forms;
using RentaRel.GACTool.Interop;
using System.Runtime.InteropServices;

namespace RentaRel.GACTool
{
	/// <summary>
	/// Represents a failure when doing a GAC operation.
	/// </summary>
	public class FusionException : Exception
	{
		public FusionException(String message) : base(message)
		{
		}

		/// <summary>
		/// The HRESULT is turned into the matching exception and kept as the inner exception, so
		/// the dialog text shows the underlying cause as well.
		/// </summary>
		public FusionException(String message, Int32 hresult) : base(message, Marshal.GetExceptionForHR(hresult))
		{
		}
	}

	internal static class FusionHelper
	{
		/// <summary>
		/// CreateAssemblyCache is an export of the native fusion library, not a COM class, so it is
		/// bound through P/Invoke rather than created by GUID.
		/// </summary>
		[DllImport(@"Fusion.dll", CharSet = CharSet.Auto)]
		private static extern Int32 CreateAssemblyCache(out IAssemblyCache ppAsmCache,
			UInt32 dwReserved);

		public static void AddAssemblyToCache(String assembly)
		{
			IAssemblyCache cache = CreateAssemblyCache();
			const uint flags = 0;
			// Any nonzero HRESULT counts as failure, including success codes other than zero.
			Int32 ret = cache.InstallAssembly(flags, assembly, IntPtr.Zero);
			if (0 != ret)
				throw new FusionException("Failed to install assembly", ret);
		}

		public static void RemoveAssemblyFromCache(String assembly)
		{
			IAssemblyCache cache = CreateAssemblyCache();
			const uint flags = 0;
			// The disposition is received but not inspected, so only the returned HRESULT decides
			// success.
			uint disposition;
			Int32 ret = cache.UninstallAssembly(flags, assembly, IntPtr.Zero, out disposition);
			if (0 != ret)
				throw new FusionException("Failed to uninstall assembly", ret);
		}
		/// <summary>
		/// Create an AssemblyCache class using fusion.dll.
		/// </summary>
		/// <returns>An interface to an assembly cache object.</returns>
		private static IAssemblyCache CreateAssemblyCache()
		{
			IAssemblyCache ac = null;
			const uint reserved = 0;
			// The reserved argument must be zero.
			Int32 ret = CreateAssemblyCache(out ac, reserved);
			if (0 != ret)
				throw new FusionException("Failed to create assembly cache object", ret);
			return ac;
		}
	}

    /// <summary>
	/// Main program class.
	/// </summary>
	class Program
	{
		private static Boolean doInstall;
		private static String assembly;

        /// <summary>
		/// Main entry point of the application.
		/// </summary>
		/// <param name="args">The command-line arguments.</param>
		static void Main(String[] args)
		{
			try
			{
				ParseArguments(args);

				// ParseArguments has already set both fields; any problem there throws before this
				// point.
				if (doInstall)
					FusionHelper.AddAssemblyToCache(assembly);
				else
					FusionHelper.RemoveAssemblyFromCache(assembly);

				Environment.Exit(0); // with no error
			}
			catch (FusionException ex)
			{
				// Only FusionException is caught here; any other exception escapes without the
				// dialog or exit code 1.
				MessageBox.Show("An error occurred:\n\n" + ex.ToString(), "Unable to perform GAC Operation", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Environment.Exit(1); // with an error
			}
		}

		/// <summary>
		/// Parse the command line arguments.
		/// Sets the bool doInstall and String assembly variables based on the results.
		/// Throws an exception per any failure.
		/// </summary>
		/// <param name="args">The array of arguments.</param>
		private static void ParseArguments(String[] args)
		{
			// Exactly two arguments are required: the switch, then the assembly.
			if (2 != args.Length)
				throw new FusionException("Invalid arguments to RentaRel GACTool.");

			// make the first one uppercase and convert any slashes to hyphens, so by the time we're done the args are only:
			// -i 
			// -u
			String command = args[0].ToUpperInvariant().Replace('/', '-');
			// get the remaining assembly
			assembly = args[1];

			// make sure the user supplied valid commands
			if (("-I" != command) && ("-U" != command))
				throw new FusionException("The only acceptable command arguments are -I and -U.");

			// check if it is an install cmd
			doInstall = ("-I" == command);

			// if installing, check for the assembly's existence
			if (doInstall && (false == System.IO.File.Exists(assembly)))
				throw new FusionException("File not found : " + assembly);
		}
	}
}
