// TEMPORARY: empty declarations that clear the declaration-level build errors while the real
// types are written. Each owner removes a shell from here when the real type exists elsewhere.
// This file must be empty (and deleted) before the work is finished.
namespace Lorrovan.Models
{
    public static class SerialWireless { }
}
namespace Lorrovan
{
    public enum EXECUTION_STATE : uint { }
}
namespace Lorrovan.CustomControls { public class Tables { } }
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
    public interface IEventDiscountStrategy { }
    public enum NotificationType { }
    public enum PageType { }
    public enum PaymentType { }
    public class Type_Error_Bonus { }
    public class Type_Salary { }
    public class WebServerService { }
}
