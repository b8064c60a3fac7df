// Stand-in for Microsoft.Office.Interop.Excel.Application, the host program (Excel) that can't
// run here. It has only the member the library calls: the status bar, which keeps the last text.
namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public object StatusBar { get; set; }
    }
}
