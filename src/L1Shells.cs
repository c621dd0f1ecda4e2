// TEMPORARY: empty declarations that clear the declaration-level build errors while the real
// types are written. Each owner removes a shell from here when the real type exists elsewhere.
// This file must be empty (and deleted) before the work is finished.
namespace Lorrovan.Models
{
}
namespace Lorrovan.Helper { public class ReportHelper { } }
namespace Lorrovan.XC80ePOS { public class EposPrinter { } }
namespace Lorrovan.ViewModels
{
}
