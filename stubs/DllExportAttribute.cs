// Stand-in for RGiesecke.DllExport.DllExportAttribute (the UnmanagedExports package). On a Windows
// build the real package writes a native export for each marked method; this one only lets the
// mark compile, and no export is written.
using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DllExportAttribute : Attribute
    {
        public DllExportAttribute(string exportName)
        {
        }

        public CallingConvention CallingConvention { get; set; }
    }
}
