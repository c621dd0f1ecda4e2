using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Lorrovan.Models
{
    /// <summary>
    /// EF set-up for the SQLite store of BilliardsDatabaseEntities. System.Data.SQLite's connection
    /// reports no provider factory of its own, so EF is told that a SQLiteConnection belongs to
    /// SQLiteProviderFactory (invariant name System.Data.SQLite.EF6, the SSDL's provider).
    /// </summary>
    public class BilliardsDbConfiguration : DbConfiguration, IDbProviderFactoryResolver
    {
        public BilliardsDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite.EF6", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(this);
        }

        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            return connection is SQLiteConnection ? SQLiteProviderFactory.Instance : DbProviderFactories.GetFactory(connection);
        }
    }
}
