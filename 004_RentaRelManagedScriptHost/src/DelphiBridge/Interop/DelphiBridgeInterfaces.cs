/*
 * Declares the COM contracts that WrapperFactory uses to read native class metadata, along with
 * the IDispatch::Invoke call kinds. WrapperFactory asks IDelphiClassInfoFactory for a class by its
 * integer address. It then walks the returned Methods and Properties collections by index and
 * emits a wrapper type named after Name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RentaRel.ManagedScriptHost.DelphiBridge.Interop
{
    /// <summary>
    /// These values are the wFlags bits of IDispatch::Invoke; BaseWrapperObject passes exactly one
    /// per call.
    /// </summary>
    [Flags]
    public enum DispContext : int
    {
        DISPATCH_METHOD = 0x00000001,
        DISPATCH_PROPERTYGET = 0x00000002,
        DISPATCH_PROPERTYPUT = 0x00000004,
        DISPATCH_PROPERTYPUTREF = 0x00000008,
        DISPATCH_CONSTRUCT = 0x00004000,
    }

    /// <summary>
    /// Both interfaces are IUnknown-based, so native code binds to members by declaration order,
    /// and reordering them changes the vtable layout.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual)]
    [Guid("FD9F7AC4-F3B8-4D83-907B-1E22D34ED870")]
    public interface IDelphiClassInfo
    {
        [DispId(201)]
        IReadOnlyCollection Methods
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(201)]
            get;
        }

        [DispId(202)]
        IReadOnlyCollection Properties
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(202)]
            get;
        }

        [DispId(203)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(203)]
            get;
        }
    }

    [ComImport]
    [Guid("97F9E5B7-F88D-4598-A68D-39297D70A8C9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FDual)]
    public interface IDelphiClassInfoFactory
    {
        /// <summary>
        /// The same integer serves as the key of WrapperFactory's cache of generated types.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(201)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDelphiClassInfo GetClassInfo([In] int ClassAddr);
    }
}
