/*
 * Nested helper types for SocketManager: a disposable scope that raises a semaphore's count when
 * created and lowers it when disposed, so the count tracks open operations; a per-request context
 * that lets later requests join an open one and get a replay of up to eight recorded JSON
 * messages; and plain data holders for device-token requests, web-user expiry and permission,
 * server discount figures and payment totals.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using Newtonsoft.Json;
using System.Web;
using static Lorrovan.CustomControls.Tables;
using System.Windows.Automation.Text;
using Lorrovan.Models;
using SocketIOClient;
using Socket = SocketIOClient.SocketIO;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        private class OperationScope : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;
            private bool _disposed = false;

            public OperationScope(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
                // Release raises the count instead of acquiring a slot, so CurrentCount equals the
                // number of open scopes; if the semaphore has a maximum count, going past it
                // throws SemaphoreFullException.
                _semaphore.Release(); // Tăng CurrentCount lên
                Console.WriteLine($"[OperationScope] Started - Active operations: {_semaphore.CurrentCount}");
            }

            public void Dispose()
            {
                if (!_disposed)
                {
                    // Matches the single Release in the constructor; the _disposed flag keeps a
                    // second Dispose call from lowering the count twice.
                    _semaphore.Wait(); // Giảm CurrentCount
                    _disposed = true;
                    Console.WriteLine($"[OperationScope] Ended - Active operations: {_semaphore.CurrentCount}");
                }
            }
        }
        private class RequestContext
        {
            public string RequestId;
            public string Prop;
            public string Nick;
            public string Key;

            private readonly object _sync = new object();
            private readonly List<string> _followers = new List<string>();
            private readonly List<string> _emitted = new List<string>();
            private bool _closed;

            /// <summary>
            /// Under one lock, either adds the follower and hands back a copy of the messages
            /// recorded so far for replay, or returns false with a null list once Close has run.
            /// </summary>
            public bool TryAddFollower(string requestId, out List<string> alreadyEmitted)
            {
                lock (_sync)
                {
                    alreadyEmitted = null;
                    if (_closed) return false;
                    _followers.Add(requestId);
                    alreadyEmitted = new List<string>(_emitted);
                    return true;
                }
            }

            public List<string> Followers
            {
                // Returns a copy, so callers can loop over it without holding the lock.
                get { lock (_sync) return new List<string>(_followers); }
            }

            public void Record(string json)
            {
                // Only the first eight messages are kept and later ones are dropped; nothing is
                // recorded after Close.
                lock (_sync) { if (!_closed && _emitted.Count < 8) _emitted.Add(json); }
            }

            public void Close()
            {
                // Existing followers stay listed, but new joins fail and later Record calls do
                // nothing.
                lock (_sync) { _closed = true; _emitted.Clear(); }
            }
        }

        private class DeviceTokenRequest
        {
            public string UserAccount { get; set; }
            public string DeviceToken { get; set; }
            public string DeviceType { get; set; }
            public string DeviceName { get; set; }
            public string Permission { get; set; }
            public int? MinLevel { get; set; }
            public string Request_Id { get; set; }
        }

        private class StockWebUser
        {
            public DateTime Expires { get; set; }
            public string Permission { get; set; }
        }

        private class ServerDiscountResult
        {
            public int DiscountGame { get; set; }
            public int DiscountProduct { get; set; }
            public int UpPriceGame { get; set; }
            public int UpPriceProduct { get; set; }
            public Dictionary<int, int> ProductLineDiscounts { get; set; }
        }

        private class PaymentSummary
        {
            /// <summary>
            /// Both lists start empty, so they are not null unless a caller sets them to null.
            /// </summary>
            public List<int> ListIdGame { get; set; } = new List<int>();
            public List<int> ListIdProduct { get; set; } = new List<int>();
            public int TotalGameMoney { get; set; }
            public int TotalProductMoney { get; set; }
        }
    }
}
