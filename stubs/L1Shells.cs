// TEMPORARY: empty declarations of unserved packages' types that clear the declaration-level
// build errors. Each owner moves a type into its own stand-in folder; this file goes at the end.
namespace libzkfpcsharp { public class zkfp { } public class zkfp2 { } }
