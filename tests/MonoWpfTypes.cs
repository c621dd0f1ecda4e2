// Test/tool support, not program code. Mono has no PresentationFramework/PresentationCore (WPF), so
// Assembly.GetTypes() on Lorrovan.exe fails, and with it Entity Framework, which reads the types of
// the entity classes' assembly. Under Mono this gives each missing assembly an empty stand-in
// (Reflection.Emit) holding empty types of the names Lorrovan.exe refers to, so its types load.
// No WPF code runs: a test still calls only methods that name no WPF type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;

#if !MODELGEN
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
#endif

namespace Lorrovan.Tests
{
    public static class MonoWpfTypes
    {
        private static readonly Dictionary<string, ModuleBuilder> Modules = new Dictionary<string, ModuleBuilder>();
        private static string[] known = new string[0];

#if !MODELGEN
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install() => Install(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrovan.exe"));
#endif

        /// <summary>Finds (in throw-away domains, as Mono keeps a failed type load) and defines the missing
        /// types; to be called before Lorrovan.exe is loaded.</summary>
        public static void Install(string assemblyPath)
        {
            if (Type.GetType("Mono.Runtime") == null || Modules.Count > 0) return;
            for (int round = 0; round < 20; round++)
            {
                AppDomain probe = AppDomain.CreateDomain("wpf-probe", null, AppDomain.CurrentDomain.SetupInformation);
                probe.SetData("path", assemblyPath);
                probe.SetData("known", known);
                probe.DoCallBack(Probe);
                var found = (string[])probe.GetData("found");
                AppDomain.Unload(probe);
                if (found.Length == 0) break;
                known = known.Concat(found).Distinct().ToArray();
            }
            Define(known);
        }

        private static void Probe()
        {
            Define((string[])AppDomain.CurrentDomain.GetData("known"));
            var errors = new List<Exception>();
            Type[] types;
            try { types = Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("path")).GetTypes(); }
            catch (ReflectionTypeLoadException ex) { errors.AddRange(ex.LoaderExceptions); types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (Type type in types)
            {
                try { typeof(System.Data.Entity.Spatial.DbGeography).IsAssignableFrom(type); type.GetProperties(); foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) { Type _ = field.FieldType; } }
                catch (TypeLoadException ex) { errors.Add(ex); }
            }
            string[] found = errors.Select(e => Regex.Match(e.Message, @"expected class '([^']+)' in assembly '([^,']+)"))
                .Where(m => m.Success).Select(m => m.Groups[2].Value + "|" + m.Groups[1].Value).Distinct().ToArray();
            AppDomain.CurrentDomain.SetData("found", found);
        }

        private static void Define(string[] types)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name);
                if (Modules.TryGetValue(name.Name, out ModuleBuilder existing)) return existing.Assembly;
                if (!name.Name.StartsWith("Presentation") && !types.Any(t => t.StartsWith(name.Name + "|"))) return null;
                ModuleBuilder module = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run).DefineDynamicModule(name.Name);
                Modules[name.Name] = module;
                foreach (string type in types.Where(t => t.StartsWith(name.Name + "|")).Select(t => t.Substring(name.Name.Length + 1)))
                {
                    string simple = type.Substring(type.LastIndexOf('.') + 1);
                    bool isInterface = simple.Length > 1 && simple[0] == 'I' && char.IsUpper(simple[1]);
                    module.DefineType(type, isInterface ? TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract : TypeAttributes.Public).CreateType();
                }
                return module.Assembly;
            };
        }
    }
}
