/*
 * Supplies the locale ID that BaseWrapperObject passes to every GetIDsOfNames and Invoke call,
 * read from kernel32's GetSystemDefaultLCID on each access.
 */
using System.Runtime.InteropServices;

namespace RentaRel.ManagedScriptHost.DelphiBridge.Interop
{
    static class WindowsAPI
    {
        public static int SystemDefaultLocale
        {
            get { return (int)NativeMethods.GetSystemDefaultLCID(); }
        }
        static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern uint GetSystemDefaultLCID();
        }
    }
}
