/*
 * Detaches unchanged cached entities of the given types from the shared WPF data context, then may
 * reload the menu or run a caller's action. All of it runs synchronously on the application
 * dispatcher inside one delegate, so the action sees the cleared cache. It does nothing when no
 * Application is running, and errors are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Làm mới cache WPF sau thao tác thực hiện từ xa (MCP/web).
    /// </summary>
    public static class WpfCacheRefresher
    {
        /// <summary>
        /// With no entity types, nothing is detached and only the menu reload can happen.
        /// </summary>
        public static void Refresh(bool reloadMenu, params Type[] entityTypes)
        {
            Run(reloadMenu, null, entityTypes);
        }

        /// <summary>Làm mới cache rồi chạy uiAction TRONG CÙNG dispatcher delegate.</summary>
        public static void RefreshThen(Action uiAction, params Type[] entityTypes)
        {
            Run(false, uiAction, entityTypes);
        }

        private static void Run(bool reloadMenu, Action uiAction, Type[] entityTypes)
        {
            try
            {
                System.Windows.Application app = System.Windows.Application.Current;
                if (app == null) return;
                app.Dispatcher.Invoke(delegate
                {
                    HashSet<Type> set = new HashSet<Type>(entityTypes);
                    BilliardsDatabaseEntities cache = DataProvider.Ins.Data;
                    // ToList takes a snapshot because changing entry states while enumerating the
                    // tracker would change the collection.
                    foreach (DbEntityEntry entry in cache.ChangeTracker.Entries().ToList())
                    {
                        // GetObjectType maps a proxy type to its entity type so that proxied
                        // entities match the requested types.
                        Type type = ObjectContext.GetObjectType(entry.Entity.GetType());
                        // Only Unchanged entries are detached, so Added, Modified or Deleted
                        // entries pending in the WPF context stay tracked.
                        if (set.Contains(type) &&
                            entry.State == EntityState.Unchanged)
                        {
                            entry.State = EntityState.Detached;
                        }
                    }
                    if (reloadMenu)
                    {
                        AddProductToGameViewModels.Instance.ReloadMenuAfterCommand();
                    }
                    // The action runs after detaching and inside the same dispatcher call, so it
                    // reads fresh data.
                    if (uiAction != null)
                    {
                        uiAction();
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown by uiAction or by the menu reload are swallowed here along
                // with cache errors.
                Console.WriteLine("[WpfCacheRefresher] Không làm mới được cache WPF: " + ex.Message);
            }
        }
    }
}
