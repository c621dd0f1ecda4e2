using System;
using System.Collections.Concurrent;
using System.Threading;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Quản lý lock để tránh thanh toán/xóa card đồng thời
    /// </summary>
    internal static class PaymentLockManager
    {
        // ✅ Lock cho từng bàn (tránh xóa card khi đang thanh toán)
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _tableLocks
            = new ConcurrentDictionary<int, SemaphoreSlim>();

        // ✅ Lock cho từng khách hàng (tránh thay đổi sổ phút đồng thời)
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _customerLocks
            = new ConcurrentDictionary<int, SemaphoreSlim>();

        /// <summary>
        /// Lấy lock cho bàn (nếu chưa có, tạo mới)
        /// </summary>
        public static SemaphoreSlim GetTableLock(int tableId)
        {
            // GetOrAdd makes sure callers asking for the same table id get one shared semaphore.
            // With a count of 1 and a max of 1, only one holder at a time can enter for that
            // table.
            return _tableLocks.GetOrAdd(tableId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Lấy lock cho khách hàng (nếu chưa có, tạo mới)
        /// </summary>
        public static SemaphoreSlim GetCustomerLock(int customerId)
        {
            // Works the same way as the table lock but is keyed by customer id. The customer and
            // table dictionaries are separate, so table 5 and customer 5 do not block each other.
            return _customerLocks.GetOrAdd(customerId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Giữ lại lock của bàn sau khi xong để dùng lại
        /// </summary>
        public static void ClearTableLock(int tableId)
        {
            // Không remove ngay, để lại để reuse
        }

        /// <summary>
        /// Giữ lại lock của khách sau khi xong để dùng lại
        /// </summary>
        public static void ClearCustomerLock(int customerId)
        {
            // Không remove ngay
        }

        /// <summary>
        /// Force dispose tất cả lock (gọi khi app shutdown)
        /// </summary>
        public static void DisposeAll()
        {
            // Waits that are still pending or still held on a disposed semaphore can fail, so call
            // this only at shutdown. Errors from Dispose are swallowed so one failure does not
            // stop the rest from being disposed.
            foreach (var kvp in _tableLocks)
            {
                try { kvp.Value?.Dispose(); } catch { }
            }
            // After Clear, a later GetTableLock creates a new semaphore, unrelated to any that
            // were handed out before.
            _tableLocks.Clear();

            foreach (var kvp in _customerLocks)
            {
                try { kvp.Value?.Dispose(); } catch { }
            }
            _customerLocks.Clear();

            Console.WriteLine("[PaymentLockManager] ✅ All locks disposed");
        }
    }
}
