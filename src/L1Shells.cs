// TEMPORARY: empty declarations that clear the declaration-level build errors while the real
// types are written. Each owner removes a shell from here when the real type exists elsewhere.
// This file must be empty (and deleted) before the work is finished.
namespace Lorrovan.Models
{
    public class Table_Detail_Prices { }
    public class User { }
    public class Unit_Product { }
    public class Training_Cards { }
    public class UserRole { }
    public class User_Check_Errors { }
    public class Training_Card_Times { }
    public class Voucher { }
    public class User_Check_Times { }
    public class Table_Transfer_History { }
    public class Game_Transfer_History { }
    public class Zone { }
    public class Transform_Shifts { }
    public static class SerialWireless { }
}
namespace Lorrovan
{
    public enum EXECUTION_STATE : uint { }
}
namespace Lorrovan.CustomControls { public class Tables { } }
namespace Lorrovan.Helper { public class ReportHelper { } }
namespace Lorrovan.XC80ePOS { public class EposPrinter { } }
namespace Lorrovan.UserControlBilliards { public partial class NewOrderUC : System.Windows.Controls.UserControl { } }
namespace Lorrovan.Webs
{
    public class CategoryResponse { }
    public class ClubInfoResponse { }
    public class OrderHistoryResponse { }
    public class ProductResponse { }
    public class TableGameStatusResponse { }
}
namespace Lorrovan.ViewModels
{
    public class ExportResult { }
    public enum StockPermission { }
    public interface IEventDiscountStrategy { }
    public class InvoiceItem { }
    public enum NotificationType { }
    public enum PageType { }
    public enum PaymentType { }
    public class WebServerService { }
}
