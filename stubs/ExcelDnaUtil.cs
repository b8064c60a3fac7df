// Stand-in for ExcelDna.Integration.ExcelDnaUtil (Excel-DNA), which hands back the Excel that runs
// the code. Here that is the one stand-in Application instance.
namespace ExcelDna.Integration
{
    public static class ExcelDnaUtil
    {
        public static object Application { get; } = new Microsoft.Office.Interop.Excel.Application();
    }
}
