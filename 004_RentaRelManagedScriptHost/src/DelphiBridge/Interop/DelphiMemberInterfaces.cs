/*
 * Declares the COM interfaces through which managed code reads class metadata published by a
 * native host, and the one interface the host calls back on. Members of these interfaces are
 * called through their vtable slots, so their declaration order is the native layout and must not
 * change. A method info hands out its parameters as an IReadOnlyCollection whose items are fetched
 * by index and cast to the item interface. Types are named in two ways: a nonzero class address
 * for a native class, or a type name string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RentaRel.ManagedScriptHost.DelphiBridge.Interop
{
    /// <summary>
    /// IDispatch as the native objects expose it: its four methods in vtable order after
    /// IUnknown's, each returning the raw HRESULT.
    /// </summary>
    [ComImport]
    [Guid("00020400-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDispatch
    {
        /// <summary>
        /// PreserveSig makes each call return the HRESULT as an int instead of throwing, so callers
        /// must test it themselves; zero means success.
        /// </summary>
        [PreserveSig]
        int GetTypeInfoCount(out uint pctinfo);

        [PreserveSig]
        int GetTypeInfo(uint iTInfo, int lcid, out IntPtr ppTInfo);

        /// <summary>
        /// Fills rgDispId with one dispatch id per name; the caller allocates that array with
        /// cNames elements, matching rgszNames.
        /// </summary>
        [PreserveSig]
        int GetIDsOfNames(ref Guid riid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] rgszNames,
            int cNames, int lcid, [Out] int[] rgDispId);

        /// <summary>
        /// wFlags tells whether the member is called as a method or read or written as a property;
        /// pVarResult receives the result and puArgErr the index of a rejected argument.
        /// </summary>
        [PreserveSig]
        int Invoke(int dispIdMember, ref Guid riid, int lcid, DispContext wFlags, ref DISPPARAMS pDispParams,
            [Out, MarshalAs(UnmanagedType.LPArray)] object[] pVarResult, ref EXCEPINFO pExcepInfo, [Out] IntPtr[] puArgErr);
    }

    /// <summary>
    /// A native list of class-info items: properties, methods or parameters.
    /// </summary>
    [ComImport]
    [Guid("2B389246-2DE6-4090-8B7F-079E5950B380")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual)]
    public interface IReadOnlyCollection
    {
        /// <summary>
        /// The DispId values are the dual interface's dispatch ids; the vtable order of the
        /// declarations is what these calls actually use.
        /// </summary>
        [DispId(201)]
        int Count
        {
            // InternalCall leaves the body to the runtime, which forwards the call through COM
            // interop.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(201)]
            get;
        }

        /// <summary>
        /// The item comes back as an interface pointer; casting it to the item interface performs a
        /// QueryInterface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(202)]
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetItem([In] int Index);
    }

    /// <summary>
    /// A published property: a nonzero ClassAddr names the native class of its value, otherwise
    /// TypeName names a System type.
    /// </summary>
    [ComImport]
    [Guid("580A1A5E-3D80-41BF-A612-5AB077556CD2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual)]
    public interface IDelphiPropertyInfo
    {
        /// <summary>
        /// Strings come across as BSTRs and are converted to managed strings on return.
        /// </summary>
        [DispId(201)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(201)] get; }

        [DispId(202)]
        string TypeName { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(202)] get; }

        /// <summary>
        /// Held in an int, so a native address is read as a 32-bit value.
        /// </summary>
        [DispId(203)]
        int ClassAddr { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(203)] get; }

        /// <summary>
        /// CanGet and CanSet report whether the property can be read or written.
        /// </summary>
        [DispId(204)]
        bool CanGet { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(204)] get; }

        [DispId(205)]
        bool CanSet { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(205)] get; }
    }

    /// <summary>
    /// A published method: its result is typed as ResultClassAddr or ResultTypeName, or is void
    /// when both are empty.
    /// </summary>
    [ComImport]
    [Guid("45677FA9-B75D-4D2E-8156-52CD525FEC56")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual)]
    public interface IDelphiMethodInfo
    {
        [DispId(201)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(201)] get; }

        [DispId(202)]
        string ResultTypeName { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(202)] get; }

        [DispId(203)]
        int ResultClassAddr { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(203)] get; }

        /// <summary>
        /// Each item in this collection describes one parameter and is cast from the object that
        /// GetItem returns.
        /// </summary>
        [DispId(204)]
        IReadOnlyCollection Parameters { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] [DispId(204)] get; }
    }

    /// <summary>
    /// One parameter's type, given by TypeName and ClassAddr as on the property info.
    /// </summary>
    [ComImport]
    [Guid("68499163-171B-4D76-B9D1-52106355B931")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual)]
    public interface IDelphiParameterInfo
    {
        [DispId(201)]
        string TypeName { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(201)] get; }

        [DispId(202)]
        int ClassAddr { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(202)] get; }
    }

    /// <summary>
    /// What the native host calls on WrapperFactory.
    /// </summary>
    [ComVisible(true)]
    [Guid("95E9CFA0-9646-4DDD-8E4F-307EFACC2013")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWrapperFactory
    {
        /// <summary>
        /// Receives a native object together with the class address of its native class and returns
        /// the wrapper made for it.
        /// </summary>
        Object CreateWrapper(Object Target, int ClassAddr);

        /// <summary>
        /// Hands the factory the class-info source it uses.
        /// </summary>
        void Initialise(IDelphiClassInfoFactory ClassInfoFactory);
    }
}
