/*
 * Declares the COM interface for the global assembly cache, through which assemblies are
 * installed, uninstalled and queried. Method order must match the native vtable, because the
 * interface is bound by GUID as IUnknown-based. PreserveSig makes each failure come back as an
 * HRESULT return value instead of an exception.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RentaRel.GACTool.Interop
{
	/// <summary>
	/// Interface of the COM object IAssemblyCache.
	/// See: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/sxs_ref/sxsfusion_3lnf.asp
	/// </summary>
	[ComImport]
	[Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IAssemblyCache
	{
		/// <summary>
		/// The disposition arrives through its own out parameter, separate from the HRESULT.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		Int32 UninstallAssembly(UInt32 dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)] String pszAssemblyName,
			IntPtr pvReserved,
			out UInt32 pulDisposition);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		Int32 QueryAssemblyInfo(UInt32 dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)] String pszAssemblyName,
			IntPtr pAsmInfo); // must be a pointer, not a structure

		[MethodImpl(MethodImplOptions.PreserveSig)]
		Int32 CreateAssemblyCacheItem(UInt32 dwFlags,
			IntPtr pvReserved,
			out IntPtr ppAsmItem, // must be a pointer, not an object
			[MarshalAs(UnmanagedType.LPWStr)] String pszAssemblyName);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		Int32 CreateAssemblyScavenger(out Object ppAsmScavenger);

		/// <summary>
		/// Takes a manifest file path, whereas UninstallAssembly takes an assembly name.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		Int32 InstallAssembly(UInt32 dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)] String pszManifestFilePath,
			IntPtr pvReserved);
	}
}
