// Stand-in for the XC80 ePOS receipt printer library (a device, not served here). The program only
// names the type (the alias `epos_printer` in OpenKPIViewModels.ExcelExport.cs) and calls none of its members.
namespace Lorrovan.XC80ePOS
{
    public class EposPrinter
    {
    }
}
