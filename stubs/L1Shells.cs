// TEMPORARY: empty declarations of unserved packages' types that clear the declaration-level
// build errors. Each owner moves a type into its own stand-in folder; this file goes at the end.
namespace GuerrillaNtp { public class NtpClient { } }
namespace System.Data.SqlServerCe { public class SqlCeEngine { } public class SqlCeException : System.Exception { } }
namespace libzkfpcsharp { public class zkfp { } public class zkfp2 { } }
