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

#if !MODELGEN
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install() => Install(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrovan.exe"));
#endif

        /// <summary>Walks the type references of Lorrovan.exe and defines each one that no assembly holds in
        /// the stand-in of its assembly; to be called before any of its types is used. Resolving a type
        /// reference loads no class of the program, so no class keeps a failed load (Mono keeps those, also
        /// in other domains sharing the image: probing whole classes in throw-away domains was not safe).</summary>
        public static void Install(string assemblyPath)
        {
            if (Type.GetType("Mono.Runtime") == null || Modules.Count > 0) return;
            Assembly program = Assembly.LoadFrom(assemblyPath);
            var referenced = new HashSet<string>(program.GetReferencedAssemblies().Select(a => a.Name));
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name);
                if (!referenced.Contains(name.Name)) return null;
                if (!Modules.TryGetValue(name.Name, out ModuleBuilder module))
                    Modules[name.Name] = module = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run).DefineDynamicModule(name.Name);
                return module.Assembly;
            };
            HashSet<int> valueTypes = ValueTypeRows(assemblyPath);
            for (int row = 1; ; row++)
            {
                try { program.ManifestModule.ResolveType(0x01000000 | row); }
                catch (ArgumentException) { break; } // past the last type reference
                catch (TypeLoadException ex)
                {
                    Match m = Regex.Match(ex.Message, @"expected class '([^']+)' in assembly '([^,']+)");
                    if (!m.Success || !Modules.TryGetValue(m.Groups[2].Value, out ModuleBuilder module) || module.GetType(m.Groups[1].Value) != null) continue;
                    string simple = m.Groups[1].Value.Substring(m.Groups[1].Value.LastIndexOf('.') + 1);
                    bool isInterface = simple.Length > 1 && simple[0] == 'I' && char.IsUpper(simple[1]);
                    if (valueTypes.Contains(row)) module.DefineEnum(m.Groups[1].Value, TypeAttributes.Public, typeof(int)).CreateType();
                    else if (isInterface) module.DefineType(m.Groups[1].Value, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract).CreateType();
                    else
                    {
                        // Only a constructor that no code calls (else CreateType adds a public one): WPF
                        // code creating a stand-in, or a view calling its base constructor, fails to compile
                        // (MissingMethodException) instead of running on an empty object.
                        TypeBuilder type = module.DefineType(m.Groups[1].Value, TypeAttributes.Public);
                        type.DefineConstructor(MethodAttributes.Private, CallingConventions.Standard, new[] { typeof(MonoWpfTypes) }).GetILGenerator().Emit(OpCodes.Ret);
                        type.CreateType();
                    }
                    row--; // again, now that it is defined
                }
            }
        }

        /// <summary>Rows of the type references that the signatures name as value types (Visibility,
        /// Color...): their stand-ins must be value types (an int enum) too, or the code that stores
        /// one in a field corrupts memory instead of failing. ModelGen runs no program code.</summary>
        private static HashSet<int> ValueTypeRows(string assemblyPath)
        {
            var rows = new HashSet<int>();
#if !MODELGEN
            using (var pe = new System.Reflection.PortableExecutable.PEReader(System.IO.File.OpenRead(assemblyPath)))
            {
                var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                var kinds = new SignatureKinds(rows);
                foreach (var h in md.TypeDefinitions)
                    foreach (var f in md.GetTypeDefinition(h).GetFields()) md.GetFieldDefinition(f).DecodeSignature(kinds, null);
                foreach (var h in md.MethodDefinitions) md.GetMethodDefinition(h).DecodeSignature(kinds, null);
                foreach (var h in md.PropertyDefinitions) md.GetPropertyDefinition(h).DecodeSignature(kinds, null);
                foreach (var h in md.MemberReferences)
                {
                    var r = md.GetMemberReference(h);
                    if (r.GetKind() == System.Reflection.Metadata.MemberReferenceKind.Field) r.DecodeFieldSignature(kinds, null); else r.DecodeMethodSignature(kinds, null);
                }
                for (int i = 1; i <= System.Reflection.Metadata.Ecma335.MetadataReaderExtensions.GetTableRowCount(md, System.Reflection.Metadata.Ecma335.TableIndex.TypeSpec); i++)
                    md.GetTypeSpecification(System.Reflection.Metadata.Ecma335.MetadataTokens.TypeSpecificationHandle(i)).DecodeSignature(kinds, null);
                for (int i = 1; i <= System.Reflection.Metadata.Ecma335.MetadataReaderExtensions.GetTableRowCount(md, System.Reflection.Metadata.Ecma335.TableIndex.StandAloneSig); i++)
                {
                    var sig = md.GetStandaloneSignature(System.Reflection.Metadata.Ecma335.MetadataTokens.StandaloneSignatureHandle(i));
                    if (sig.GetKind() == System.Reflection.Metadata.StandaloneSignatureKind.LocalVariables) sig.DecodeLocalSignature(kinds, null); else sig.DecodeMethodSignature(kinds, null);
                }
            }
#endif
            return rows;
        }
#if !MODELGEN
        private sealed class SignatureKinds : System.Reflection.Metadata.ISignatureTypeProvider<object, object>
        {
            private readonly HashSet<int> rows;
            public SignatureKinds(HashSet<int> rows) { this.rows = rows; }
            public object GetTypeFromReference(System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.TypeReferenceHandle handle, byte rawTypeKind)
            {
                if (rawTypeKind == (byte)System.Reflection.Metadata.SignatureTypeKind.ValueType) rows.Add(System.Reflection.Metadata.Ecma335.MetadataTokens.GetRowNumber(handle));
                return null;
            }
            public object GetTypeFromDefinition(System.Reflection.Metadata.MetadataReader reader, System.Reflection.Metadata.TypeDefinitionHandle handle, byte rawTypeKind) => null;
            public object GetTypeFromSpecification(System.Reflection.Metadata.MetadataReader reader, object context, System.Reflection.Metadata.TypeSpecificationHandle handle, byte rawTypeKind) => null;
            public object GetPrimitiveType(System.Reflection.Metadata.PrimitiveTypeCode typeCode) => null;
            public object GetSZArrayType(object elementType) => null;
            public object GetArrayType(object elementType, System.Reflection.Metadata.ArrayShape shape) => null;
            public object GetByReferenceType(object elementType) => null;
            public object GetPointerType(object elementType) => null;
            public object GetPinnedType(object elementType) => null;
            public object GetGenericInstantiation(object genericType, System.Collections.Immutable.ImmutableArray<object> typeArguments) => null;
            public object GetGenericMethodParameter(object context, int index) => null;
            public object GetGenericTypeParameter(object context, int index) => null;
            public object GetFunctionPointerType(System.Reflection.Metadata.MethodSignature<object> signature) => null;
            public object GetModifiedType(object modifier, object unmodifiedType, bool isRequired) => null;
        }
#endif
    }
}
