/*
 * Calls members of a native object by name through its IDispatch interface. BaseWrapperObject
 * holds the target object and the WrapperFactory. GetProperty, SetProperty and InvokeMethod each
 * resolve a DISPID with GetIDOfName and then call InvokeIDispatch, which asks the factory to wrap
 * an object result when a native class address is given. For each call, DispParams turns the
 * managed argument array into an unmanaged DISPPARAMS block of VARIANTs and frees it on Dispose.
 * Before marshalling, it swaps any BaseWrapperObject argument for its raw target.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace RentaRel.ManagedScriptHost.DelphiBridge
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BaseWrapperObject
    {
        /// <summary>
        /// Native object that every call goes to; the constructor's cast throws
        /// InvalidCastException if the target does not implement Interop.IDispatch.
        /// </summary>
        Interop.IDispatch _target;
        /// <summary>
        /// Factory that InvokeIDispatch asks to wrap object results in generated wrapper types.
        /// </summary>
        WrapperFactory _wrapperServices;
        public BaseWrapperObject(Object target, WrapperFactory wrapperServices)
        {
            _target = (Interop.IDispatch)target;
            _wrapperServices = wrapperServices;
        }
        /// <summary>
        /// Resolves one member name to its DISPID. It passes Guid.Empty as the reserved riid that
        /// IDispatch requires, along with the system default locale, and any nonzero HRESULT
        /// becomes a COMException. The lookup runs again on every property or method call because
        /// nothing is cached.
        /// </summary>
        protected int GetIDOfName(String name)
        {
            Int32[] res = new Int32 [1];
            Guid riid = Guid.Empty;
            int hr = _target.GetIDsOfNames(ref riid, new String[] { name }, 1, Interop.WindowsAPI.SystemDefaultLocale, res);
            if (hr != 0)
                throw new COMException("GetIDsOfNames failed", hr);
            
            return res[0];
        }
        /// <summary>
        /// Performs one IDispatch::Invoke, and result is a one-slot array that receives the return
        /// value. The argument block exists only inside the using block, so its VARIANTs are
        /// cleared and freed before the result is wrapped. On a nonzero HRESULT the exception
        /// message carries the description from EXCEPINFO.
        /// </summary>
        protected Object InvokeIDispatch(Int32 dispId, Interop.DispContext dispatchContext, Object[] parameters, int resultClass)
        {
            Object[] result = new Object[1];
            System.Runtime.InteropServices.ComTypes.EXCEPINFO excepInfo = new System.Runtime.InteropServices.ComTypes.EXCEPINFO();
            using(DispParams dispParams = new DispParams(parameters))
            {
                Guid riid = Guid.Empty;
                System.Runtime.InteropServices.ComTypes.DISPPARAMS structure = dispParams.Structure;
                int hr = _target.Invoke(dispId, ref riid, Interop.WindowsAPI.SystemDefaultLocale, dispatchContext, ref structure, result, ref excepInfo, null);
                if (hr != 0)
                    throw new COMException("Invoke failed : " + excepInfo.bstrDescription, hr);
            }
            // A nonzero resultClass names the native class of the returned object, so the object
            // is wrapped. A value of 0 means a plain value, and a nil object stays null; both are
            // returned as is.
            if (resultClass != 0 && result[0] != null)
                result[0] = _wrapperServices.CreateWrapper(result[0], resultClass);
            return result[0];
        }
        protected Object InvokeMethod(String name, Object[] parameters, int resultClass)
        {
            return InvokeIDispatch(GetIDOfName(name), Interop.DispContext.DISPATCH_METHOD, parameters, resultClass);
        }
        protected Object GetProperty(String name, int resultClass)
        {
            return InvokeIDispatch(GetIDOfName(name), Interop.DispContext.DISPATCH_PROPERTYGET, null, resultClass);
        }
        /// <summary>
        /// Passes 0 as resultClass so nothing returned by the put is wrapped, and the return value
        /// is discarded.
        /// </summary>
        protected void SetProperty(String name, Object value)
        {
            InvokeIDispatch(GetIDOfName(name), Interop.DispContext.DISPATCH_PROPERTYPUT, new Object[] { value }, 0 );
        }
        /// <summary>
        /// Lets DispParams hand the raw native object to the callee, so a wrapper passed as an
        /// argument arrives as its own IDispatch and not as a managed object.
        /// </summary>
        internal Object Unwrap()
        {
            return _target;
        }
    }
    /// <summary>
    /// Models one VARIANT, because MarshalAs Struct makes the object field marshal as a VARIANT;
    /// SizeOf(DPARAMETER) is therefore the stride used to walk the argument buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct DPARAMETER
    {
        [MarshalAs(UnmanagedType.Struct)]
        public Object param;
        public DPARAMETER(Object target)
        {
            param = target;
        }
    }
    /// <summary>
    /// Owns the unmanaged argument buffer for a single Invoke and must be disposed once the call
    /// returns.
    /// </summary>
    class DispParams : IDisposable
    {
        System.Runtime.InteropServices.ComTypes.DISPPARAMS _dispParams;
        public System.Runtime.InteropServices.ComTypes.DISPPARAMS Structure
        {
            get
            {
                return _dispParams;
            }
        }
        public DispParams(Object[] parameters)
        {
            _dispParams = new System.Runtime.InteropServices.ComTypes.DISPPARAMS();
            // Null or empty input leaves rgvarg zero and cArgs 0, and Dispose then has nothing to
            // free.
            if (parameters == null || parameters.Length == 0)
                return;

            _dispParams.rgvarg = Marshal.AllocHGlobal(parameters.Length * Marshal.SizeOf(typeof(DPARAMETER)));
            _dispParams.cArgs = parameters.Length;
            IntPtr ptr = _dispParams.rgvarg;
            // IDispatch expects rgvarg in reverse order, so the last parameter is written first.
            // For three parameters, parameters[2] goes to slot 0 and parameters[0] to slot 2.
            for (int index = parameters.Length - 1; index >= 0; --index)
            {
                Object target = parameters[index];
                if (target is BaseWrapperObject)
                    target = ((BaseWrapperObject)target).Unwrap();

                DPARAMETER param = new DPARAMETER(target);
                // fDeleteOld is false because the freshly allocated memory holds no earlier value
                // to release.
                Marshal.StructureToPtr(param, ptr, false);
                ptr = new IntPtr(ptr.ToInt64() + Marshal.SizeOf(typeof(DPARAMETER)));
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Clears each VARIANT with DestroyStructure, which releases any interface or string it
        /// holds, and only then frees the block itself.
        /// </summary>
        protected void Dispose(bool disposing) 
        {
            if (_dispParams.rgvarg != IntPtr.Zero)
            {
                IntPtr ptr = _dispParams.rgvarg;
                for (int i = 0; i < _dispParams.cArgs; i++)
                {
                    Marshal.DestroyStructure(ptr, typeof(DPARAMETER));
                    ptr = new IntPtr(ptr.ToInt64() + Marshal.SizeOf(typeof(DPARAMETER)));
                }

                Marshal.FreeHGlobal(_dispParams.rgvarg);
            }
        }

        #endregion
        ~DispParams()
        {
            Dispose(false);
        }
    }
}
