// Writes Models/BilliardsModel.csdl|ssdl|msl (embedded in the program; SQLite store model) and
// Models/BilliardsModel.sqlite.sql (the schema a new database file gets) from the entity classes:
// one table per DbSet of BilliardsDatabaseEntities, named as the set, key Id. Run it again after
// entity properties change: mono tools/ModelGen/bin/Debug/ModelGen.exe src/Models
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Lorrovan.Models;

static class Program
{
    static void Main(string[] args)
    {
        // Before Lorrovan.exe is loaded here (see MonoWpfTypes).
        Lorrovan.Tests.MonoWpfTypes.Install(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrovan.exe"));
        Write(args.Length > 0 ? args[0] : "src/Models");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Write(string outDir)
    {
        DbConfiguration.SetConfiguration(new BilliardsDbConfiguration());
        var sets = typeof(BilliardsDatabaseEntities).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToDictionary(p => p.PropertyType.GetGenericArguments()[0], p => p.Name);
        var builder = new DbModelBuilder();
        foreach (Type type in sets.Keys) builder.RegisterEntityType(type);
        // Classes of the model's namespace held by an entity without a set of their own are stored in its columns.
        foreach (Type type in sets.Keys.SelectMany(t => t.GetProperties()).Select(p => p.PropertyType)
                     .Where(t => t.IsClass && t.Namespace == typeof(BilliardsDatabaseEntities).Namespace && !sets.ContainsKey(t)).Distinct())
            typeof(DbModelBuilder).GetMethod("ComplexType").MakeGenericMethod(type).Invoke(builder, null);
        builder.Types().Where(t => sets.ContainsKey(t)).Configure(c => { c.ToTable(sets[c.ClrType]); c.HasKey("Id"); });
        DbModel model = builder.Build(new DbProviderInfo("System.Data.SQLite.EF6", "ISO8601"));

        var edmx = new StringBuilder();
        using (XmlWriter writer = XmlWriter.Create(edmx)) EdmxWriter.WriteEdmx(model, writer);
        XElement runtime = XDocument.Parse(edmx.ToString()).Root.Elements().First(e => e.Name.LocalName == "Runtime");
        XElement Part(string name) => runtime.Elements().First(e => e.Name.LocalName == name).Elements().First();
        XElement csdl = Part("ConceptualModels"), ssdl = Part("StorageModels"), msl = Part("Mappings");
        // The context finds its sets in the conceptual container named as the context.
        csdl.Elements().First(e => e.Name.LocalName == "EntityContainer").SetAttributeValue("Name", nameof(BilliardsDatabaseEntities));
        msl.Elements().First(e => e.Name.LocalName == "EntityContainerMapping").SetAttributeValue("CdmEntityContainer", nameof(BilliardsDatabaseEntities));
        csdl.Save(Path.Combine(outDir, "BilliardsModel.csdl"));
        ssdl.Save(Path.Combine(outDir, "BilliardsModel.ssdl"));
        msl.Save(Path.Combine(outDir, "BilliardsModel.msl"));

        var ddl = new StringBuilder("-- SQLite schema of BilliardsDatabaseEntities, written by tools/ModelGen with the mapping.\n");
        foreach (var set in model.StoreModel.Container.EntitySets)
        {
            var columns = set.ElementType.Properties.Select(p => "\"" + p.Name + "\" " + (set.ElementType.KeyMembers.Contains(p.Name)
                ? "integer PRIMARY KEY AUTOINCREMENT NOT NULL"
                : p.TypeName + (p.MaxLength.HasValue ? "(" + p.MaxLength + ")" : "") + (p.Nullable ? " NULL" : " NOT NULL")));
            ddl.Append("CREATE TABLE \"" + set.Table + "\" (" + string.Join(", ", columns) + ");\n");
        }
        File.WriteAllText(Path.Combine(outDir, "BilliardsModel.sqlite.sql"), ddl.ToString());
        Console.WriteLine("Mapping and schema of " + model.StoreModel.Container.EntitySets.Count() + " tables written to " + outDir);
    }
}
