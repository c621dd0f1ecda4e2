/*
 * Caches each role's module-access string by role id. It loads from the database on a miss and
 * empties the whole cache once ten minutes pass since the last stored load.
 */
using Lorrovan.Models;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;



namespace Lorrovan.ViewModels
{
    internal static class UserRoleCache
    {
        private static Dictionary<int, string> _cache = new Dictionary<int, string>();
        private static DateTime _lastUpdate = DateTime.MinValue;
        private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(10);

        public static string GetModuleAccess(int roleId)
        {
            // The timestamp resets only when a non-null value is stored, so cache hits never
            // extend the ten minutes.
            if (DateTime.Now - _lastUpdate > CacheExpiration)
            {
                _cache.Clear();
            }

            if (_cache.ContainsKey(roleId))
            {
                return _cache[roleId];
            }

            using (var db = new BilliardsDatabaseEntities())
            {
                var access = db.UserRoles
                    .Where(x => x.Id == roleId)
                    .Select(x => x.Module_Access)
                    .FirstOrDefault();

                // Null results are not cached, so an unknown role queries the database on every
                // call.
                if (access != null)
                {
                    _cache[roleId] = access;
                    _lastUpdate = DateTime.Now;
                }

                return access;
            }
        }

        public static void ClearCache()
        {
            _cache.Clear();
        }
    }

}
