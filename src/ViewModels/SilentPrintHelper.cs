using System.Printing;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// In thẳng một FlowDocument ra máy in theo tên, không mở hộp thoại
    /// </summary>
    public static class SilentPrintHelper
    {
        public static Task PrintDocumentDirectlyAsync(FlowDocument doc, string Printer_Name)
        {
            PrintDialog Print_Dialog = new PrintDialog();
            Print_Dialog.PrintQueue = new PrintQueue(new PrintServer(), Printer_Name);
            doc.Name = "FlowDoc";
            IDocumentPaginatorSource idpSource = doc;
            Print_Dialog.PrintDocument(idpSource.DocumentPaginator, "");
            return Task.CompletedTask;
        }
    }
}
