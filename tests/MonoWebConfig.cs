// Test support, not program code. Under Mono, the first touch of System.Web's HttpRuntime (Entity
// Framework asks it whether it runs in ASP.NET when it loads a model) swaps the process's
// configuration system for the web one, after which ConfigurationManager.AppSettings no longer reads
// the test's App.config (EPPlus then counts worksheets from 1 again). On .NET Framework out of
// ASP.NET nothing is swapped. HttpRuntime is touched once here and the client configuration is put back.
using System;
using System.Configuration;
using System.Reflection;

namespace Lorrovan.Tests
{
    internal static class MonoWebConfig
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Keep()
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            object client = system.GetValue(null);
            Type.GetType("System.Web.HttpRuntime, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")
                ?.GetProperty("AppDomainAppVirtualPath").GetValue(null);
            system.SetValue(null, client);
        }
    }
}
