using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace FraqcelLib
{
    /// <summary>
    /// Exposes a factory that returns MainClass as IDispatch for late-bound COM callers.
    /// </summary>
    internal static class UnmanagedExports
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        static object CreateMainClass()
        {
            return new MainClass();
        }
    }
}
