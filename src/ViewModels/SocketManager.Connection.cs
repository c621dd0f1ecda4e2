/*
 * Manages the client socket connection and answers the requests that arrive on it. SafeReconnect
 * swaps in a fresh client under _clientLock, wires it through RegisterEvents, connects, announces
 * the nickname again and retires the old client later. Each "wpf-recive-data" message goes to
 * DispatchRequest, which throttles read requests through _readLimiter, merges identical in-flight
 * reads in _inflightReads, and stores a RequestContext in _requestCtx. Replies sent through
 * EmitWpfAsync then carry the caller's Request_Id and are copied to any merged followers.
 * Connection state is shown by posting text and a brush to BottomBarViewModels on the UI
 * dispatcher; device-token registration and customer discount pricing are handled here too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Lorrovan.Models;
using Lorrovan.ViewModels.Helpers;
using Newtonsoft.Json;
using SocketIOClient;
using Application = System.Windows.Application;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Lorrovan.ViewModels
{
    public partial class SocketManager : BaseViewModels
    {
        /// <summary>
        /// Builds a brand-new client instead of reusing the old one. Every early exit leaves the
        /// current client in place. Failures are logged rather than thrown, and all except a
        /// disposed semaphore set the same status text that OnDisconnected uses.
        /// </summary>
        private async Task SafeReconnect()
        {
            // Check if we're in the middle of an important operation
            if (_operationSemaphore.CurrentCount > 0)
            {
                Console.WriteLine($"[SafeReconnect] {_operationSemaphore.CurrentCount} operations in progress, skipping");
                return;
            }

            // A null or cancelled _cancellationTokenSource is treated as the manager having shut
            // down, so no new client is built.
            if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
            {
                Console.WriteLine("[SafeReconnect] SocketManager disposed, skipping");
                return;
            }

            bool lockAcquired = false;

            try
            {
                // A zero timeout makes this a non-blocking try: a second caller arriving during a
                // reconnect returns at once instead of queueing another one. lockAcquired records
                // success so the finally block releases only a slot this call actually took.
                lockAcquired = await _reconnectLock.WaitAsync(0);

                if (!lockAcquired)
                {
                    Console.WriteLine("[SafeReconnect] Already reconnecting, skipping");
                    return;
                }

                Console.WriteLine("[SafeReconnect] ═══════ START RECONNECT ═══════");

                // Create new client in lock
                SocketIOClient.SocketIO oldClient;
                // The swap and RegisterEvents happen together under _clientLock, so code taking
                // the same lock never sees the new client without its handlers.
                lock (_clientLock)
                {
                    oldClient = client;

                    // With Reconnection = false the library does not retry by itself, which leaves
                    // retrying to this method. The 10 s ConnectionTimeout sits inside the 15 s
                    // outer timeout below.
                    client = new SocketIOClient.SocketIO(ServerEndpoints.SocketUrl, new SocketIOOptions
                    {
                        AutoUpgrade = true,
                        EIO = 4,
                        Path = null,
                        Reconnection = false,
                        ConnectionTimeout = TimeSpan.FromSeconds(10),
                        Transport = SocketIOClient.Transport.TransportProtocol.WebSocket
                    });

                    // Handlers are attached before connecting so that the connect and disconnect
                    // events of this client reach the status bar.
                    RegisterEvents(client);
                }

                // Connect with timeout
                var connectTask = ConnectClientAsync(client);
                // Racing the connect against a delay bounds the wait. On timeout, connectTask is
                // left running and the method returns without awaiting it.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(15));

                var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    Console.WriteLine("[SafeReconnect] ✗ Connect timeout");
                    UpdateConnectionStatus("Mất Kết Nối", Brushes.Black);
                    return;
                }

                // Awaiting the already finished task rethrows any connect exception into the
                // general catch below.
                await connectTask;

                // Connected is read after ConnectClientAsync has polled for it; false leads to the
                // same status text as a timeout.
                if (client.Connected)
                {
                    Console.WriteLine("[SafeReconnect] ✓ Connected successfully");

                    // Send nickname with retries
                    bool nicknameSuccess = false;
                    // Up to three attempts, waiting 1 s before the second and the third; the loop
                    // stops at the first true from SafeEmitAsync. Example: fail, fail, success
                    // costs 2 s of delay.
                    for (int i = 0; i < 3 && !nicknameSuccess; i++)
                    {
                        if (i > 0) await Task.Delay(1000);
                        nicknameSuccess = await SafeEmitAsync("send-nickname", new User_Data { NickName = _nickname, Room = _room });
                    }

                    if (nicknameSuccess)
                    {
                        UpdateConnectionStatus("Đã Kết Nối", Brushes.White);
                        // Resetting lastPong gives the new connection a fresh baseline; the
                        // pong-check handler keeps the same field current.
                        lastPong = DateTime.Now;
                        Console.WriteLine("[SafeReconnect] ✓ Nickname sent successfully");
                    }
                    else
                    {
                        Console.WriteLine("[SafeReconnect] ✗ Failed to send nickname");
                    }

                    // Dispose old client after delay
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(5000);
                        try
                        {
                            if (oldClient != null)
                            {
                                await oldClient.DisconnectAsync();
                                oldClient.Dispose();
                                Console.WriteLine("[SafeReconnect] ✓ Old client disposed");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[SafeReconnect] Error disposing old client: {ex.Message}");
                        }
                    });
                }
                else
                {
                    Console.WriteLine("[SafeReconnect] ✗ Failed to connect");
                    UpdateConnectionStatus("Mất Kết Nối", Brushes.Black);
                }

                Console.WriteLine("[SafeReconnect] ═══════ END RECONNECT ═══════");
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("[SafeReconnect] Semaphore disposed");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SafeReconnect] ✗ Error: {ex.Message}");
                UpdateConnectionStatus("Mất Kết Nối", Brushes.Black);
            }
            finally
            {
                // Release can throw when the semaphore is gone or already full; both cases are
                // swallowed so the finally block itself never throws.
                if (lockAcquired)
                {
                    try
                    {
                        _reconnectLock?.Release();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Semaphore already disposed
                    }
                    catch (SemaphoreFullException)
                    {
                        // Semaphore already released
                    }
                }
            }
        }

        // ═══════ Helper method ═══════

        /// <summary>
        /// SocketIOClient 3.0.6 returns from ConnectAsync once the websocket is open, before the
        /// server's connect acknowledgement sets Connected, which the callers read next (the code
        /// was written for 3.1); this waits for the acknowledgement, up to 5 s.
        /// </summary>
        private static async Task ConnectClientAsync(SocketIOClient.SocketIO socket)
        {
            await socket.ConnectAsync();
            // Polls Connected every 50 ms for at most 100 rounds and returns early once it is
            // true. Reaching the limit does not throw, so callers must check Connected themselves.
            for (int i = 0; i < 100 && !socket.Connected; i++) await Task.Delay(50);
        }

        /// <summary>
        /// Posts the text and brush to the bottom bar on the UI dispatcher at Background priority
        /// without waiting for them to apply. When Application.Current is null, the whole update is
        /// skipped.
        /// </summary>
        private void UpdateConnectionStatus(string message, Brush foreground)
        {
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                BottomBarViewModels.Instance.Billb_Mobile_Server_Status = message;
                BottomBarViewModels.Instance.Net_Foreground = foreground;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Called once for each new client, so the handlers belong to that client. Lifecycle events
        /// only change the status bar; the two server messages update lastPong or feed
        /// DispatchRequest.
        /// </summary>
        private void RegisterEvents(SocketIOClient.SocketIO socket)
        {
            socket.OnConnected += (_, __) =>
            {
                UpdateConnectionStatus("Đã Kết Nối", Brushes.White);
            };

            socket.OnDisconnected += (_, e) =>
            {
                Console.WriteLine($"[Socket] Disconnected: {e}");
                UpdateConnectionStatus("Mất Kết Nối", Brushes.Black);
            };

            socket.OnReconnectAttempt += (_, __) =>
            {
                UpdateConnectionStatus("Đang Thử Kết Nối Lại....", Brushes.Black);
            };

            socket.OnReconnectFailed += (_, __) =>
            {
                UpdateConnectionStatus("Không Thể Kết Nối Lại", Brushes.Black);
            };

            socket.On("pong-check", response =>
            {
                // Each pong refreshes lastPong and restores the connected status text.
                lastPong = DateTime.Now;
                UpdateConnectionStatus("Đã Kết Nối", Brushes.White);
            });

            socket.On("wpf-recive-data", (response) =>
            {
                // Work moves to the thread pool so a slow request does not hold the socket's event
                // callback. Exceptions from deserializing or dispatching are logged here because
                // nothing awaits this task.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        Received_Data rs = response.GetValue<Received_Data>();
                        await DispatchRequest(rs);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[wpf-recive-data] Error: {ex.Message}\n{ex.StackTrace}");
                    }
                });
            });
        }

        /// <summary>
        /// Read-only requests can be deduplicated and throttled.
        /// </summary>
        private static bool IsReadProp(string prop)
        {
            // Null or empty props count as writes. Example: "table_list" or "bill_get" is a read
            // by its suffix; any other prop is a read only if ReadProps contains it.
            if (string.IsNullOrEmpty(prop)) return false;
            return ReadProps.Contains(prop) || prop.EndsWith("_list") || prop.EndsWith("_init") || prop.EndsWith("_get") || prop.EndsWith("_suggest");
        }

        /// <summary>Extract Request_Id from the request JSON; also return the normalized data body (without Request_Id).</summary>
        private static string ExtractRequestId(Received_Data rs, out string normalizedData)
        {
            // normalizedData stays empty when Data is null or fails to parse. Example:
            // {"Request_Id":"7","Page":1} returns "7" with normalizedData {"Page":1}. A non-object
            // body such as [1,2] returns null with its compact text. An empty or missing id
            // returns null. Dropping the id lets requests that differ only by id share a dedupe
            // key.
            normalizedData = "";
            try
            {
                if (rs.Data == null) return null;
                var token = Newtonsoft.Json.Linq.JToken.Parse(rs.Data.ToString());
                if (token is not Newtonsoft.Json.Linq.JObject jo)
                {
                    normalizedData = token.ToString(Formatting.None);
                    return null;
                }
                string id = jo["Request_Id"]?.ToString();
                jo.Remove("Request_Id");
                normalizedData = jo.ToString(Formatting.None);
                return string.IsNullOrEmpty(id) ? null : id;
            }
            catch { return null; }
        }

        /// <summary>
        /// Every incoming request passes through here, and HandleReceivedData does the actual work.
        /// Reads that carry an id may be merged, reads also take a _readLimiter slot, and a write
        /// clears the in-flight table both before and after it runs. As a result, a read that
        /// arrives after a write never joins one that started before it.
        /// </summary>
        private async Task DispatchRequest(Received_Data rs)
        {
            bool isRead = IsReadProp(rs.Prop);
            string requestId = ExtractRequestId(rs, out string normData);
            var sw = Stopwatch.StartNew();

            RequestContext ctx = null;
            // Requests without an id get no context: they are never merged, and their replies go
            // out unchanged.
            if (requestId != null)
                ctx = new RequestContext { RequestId = requestId, Prop = rs.Prop, Nick = rs.NickName };

            if (!isRead)
            {
                _inflightReads.Clear();
            }
            // Dedupe in-flight read queries (duplicate ids from the same key → reuse one result)
            else if (ctx != null)
            {
                // The key joins room, nickname, prop and the id-free body. Example: two "x_list"
                // requests from the same nick and room with bodies {"Page":1,"Request_Id":"a"} and
                // {"Page":1,"Request_Id":"b"} share the key room|nick|x_list|{"Page":1}.
                ctx.Key = $"{rs.Room}|{rs.NickName}|{rs.Prop}|{normData}";
                // GetOrAdd makes the first request for a key its leader; a later request gets that
                // leader back, which is not ReferenceEquals to its own ctx.
                var leader = _inflightReads.GetOrAdd(ctx.Key, ctx);
                if (!ReferenceEquals(leader, ctx))
                {
                    // When the leader accepts the follower, replay holds the replies the leader
                    // has recorded so far. Each one is re-sent under this follower's id, and this
                    // request ends without running the handler.
                    if (leader.TryAddFollower(requestId, out var replay))
                    {
                        Console.WriteLine($"[Dispatch] {rs.Prop} trùng yêu cầu đang xử lý → dùng chung kết quả ({requestId})");
                        foreach (var json in replay) await SafeEmitCoreAsync("wpf-send-data", RewriteRequestId(json, requestId));
                        return;
                    }
                    _inflightReads[ctx.Key] = ctx; // previous context finished → a fresh leader/context handles this request
                }
            }

            bool slot = false;
            try
            {
                // _requestCtx carries ctx to EmitWpfAsync, which sends replies through
                // EmitReplyForRequestAsync whenever a context is set.
                _requestCtx.Value = ctx;
                // Only reads wait for a _readLimiter slot, and for at most 20 s. On timeout, slot
                // stays false: the handler still runs, and nothing is released afterwards.
                if (isRead) slot = await _readLimiter.WaitAsync(TimeSpan.FromSeconds(20));
                await HandleReceivedData(rs);
            }
            finally
            {
                if (slot) _readLimiter.Release();
                ctx?.Close();
                // The entry is removed only while it still maps to this ctx, so a newer leader
                // that replaced it under the same key stays in the table.
                if (isRead && ctx?.Key != null) ((ICollection<KeyValuePair<string, RequestContext>>)_inflightReads).Remove(new KeyValuePair<string, RequestContext>(ctx.Key, ctx));
                else if (!isRead) _inflightReads.Clear();
                // Requests taking over 1.5 s end to end are logged as slow.
                if (sw.ElapsedMilliseconds > 1500) Console.WriteLine($"[Dispatch] {rs.Prop} xử lý chậm: {sw.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>Replace/add Request_Id in the response (for follower sharing one result but different ids).</summary>
        private static JsonElement RewriteRequestId(string json, string requestId)
        {
            // Writes a copy of the object with every property except Request_Id, then appends
            // Request_Id with the given value. Example: {"Prop":"p","Request_Id":"a","Data":1}
            // with "b" becomes {"Prop":"p","Data":1,"Request_Id":"b"}. The input must be a JSON
            // object, because EnumerateObject throws otherwise.
            using var doc = JsonDocument.Parse(json);
            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Name == "Request_Id") continue;
                    p.WriteTo(writer);
                }
                writer.WriteString("Request_Id", requestId);
                writer.WriteEndObject();
            }
            // Clone detaches the returned element from d2, which is disposed when the method
            // returns.
            using var d2 = JsonDocument.Parse(ms.ToArray());
            return d2.RootElement.Clone();
        }

        private async Task EmitWpfAsync(object data)
        {
            // A context set by DispatchRequest routes the reply through EmitReplyForRequestAsync;
            // without one, data goes out as is on the current client.
            var ctx = _requestCtx.Value;
            if (ctx != null)
            {
                await EmitReplyForRequestAsync(ctx, data);
                return;
            }
            await client.EmitAsync("wpf-send-data", data);
        }

        private async Task<bool> EmitReplyForRequestAsync(RequestContext ctx, object data)
        {
            string json = null;
            try
            {
                // The payload is serialized only to inspect it. It counts as the answer to this
                // request only if it is a JSON object whose Prop and Target_NickName equal the
                // request's prop and nickname. Anything else, including a serialization error, is
                // sent unchanged with no Request_Id added.
                json = JsonSerializer.Serialize(data);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) { json = null; }
                else
                {
                    string prop = root.TryGetProperty("Prop", out var p) ? p.GetString() : null;
                    string target = root.TryGetProperty("Target_NickName", out var t) ? t.GetString() : null;
                    if (prop != ctx.Prop || target != ctx.Nick) json = null;
                }
            }
            catch { json = null; }
            if (json == null) return await SafeEmitCoreAsync("wpf-send-data", data);

            // Recording the reply lets followers that join later replay it in DispatchRequest. The
            // reply then goes out once under the leader's id and once under the id of each
            // follower already attached. The return value reflects only the leader's emit.
            ctx.Record(json);
            bool ok = await SafeEmitCoreAsync("wpf-send-data", RewriteRequestId(json, ctx.RequestId));
            foreach (var extra in ctx.Followers) await SafeEmitCoreAsync("wpf-send-data", RewriteRequestId(json, extra));
            return ok;
        }

        /// <summary>
        /// Always sends exactly one register_device_token reply. Status is true only when a
        /// privileged token was saved, and Data.ok is the privilege result even if saving then
        /// failed. Err_Content carries the reason when Status is false.
        /// </summary>
        private async Task HandleRegisterDeviceToken(Received_Data rs)
        {
            bool ok = false;
            string err = null;
            string reqId = null;
            bool privilegedResult = false;
            try
            {
                var tokenData = JsonConvert.DeserializeObject<DeviceTokenRequest>(rs.Data.ToString());
                // reqId is read before the later steps that can fail, so the reply still echoes
                // the caller's id after an error. A null body or null tokenData throws before this
                // point, and the reply then goes out with a null id.
                reqId = tokenData.Request_Id;

                // Account from the mobile (strip the "-app-flutter" suffix). Nickname mapping also
                // remembers it so push routing can resolve directly from a socket message.
                string account = (rs.NickName ?? "").Replace("-app-flutter", "");
                NotificationService.RememberNick(rs.NickName);
                // The token's UserAccount, with the same suffix removed, is used only when the
                // nickname yields an empty account.
                if (string.IsNullOrEmpty(account)) account = (tokenData.UserAccount ?? "").Replace("-app-flutter", "");
                // Web stock login is the source of truth. Device tokens only make an account reachable;
                // cashiers/staff do not receive privileged cash alerts by default.
                string webPermission = null;
                // The web lookup runs via Task.Run. Its permission, when not blank, overrides the
                // one the device sent.
                bool allowed = await Task.Run(() => TryGetStockWebUser(account, rs.Room, out webPermission));
                string permission = string.IsNullOrWhiteSpace(webPermission) ? tokenData.Permission : webPermission;
                // An account is privileged only if the lookup allowed it and its permission maps
                // to a StockPermission other than the default value.
                bool privileged = allowed && StockMath.PermissionFromName(permission) != default(StockPermission);
                privilegedResult = privileged;
                var now = PreciseClockService.Instance.CurrentTime.DateTime;

                using (var db = new BilliardsDatabaseEntities())
                {
                    var existingToken = db.Device_Tokens.FirstOrDefault(d => d.Device_Token == tokenData.DeviceToken);
                    // A non-privileged registration deactivates an existing active row for this
                    // token rather than deleting it, never creates a row, and sets an error
                    // message for the reply.
                    if (!privileged)
                    {
                        if (existingToken != null && existingToken.Is_Active == true)
                        {
                            existingToken.Is_Active = false;
                            existingToken.Last_Updated = now;
                            db.SaveChanges();
                        }
                        err = "Chỉ Giám Đốc hoặc Kế Toán nhận thông báo.";
                    }
                    else
                    {
                        // Only Director gets its own label; every other non-default permission is
                        // stored under the second label.
                        string permissionName = StockMath.PermissionFromName(permission) == StockPermission.Director ? "Giám Đốc" : "Kế Toán";
                        // A requested level is clamped to 0..2, so 5 becomes 2 and -3 becomes 0.
                        // With no requested level, an update leaves Min_Level untouched.
                        byte? minLevel = tokenData.MinLevel.HasValue ? (byte)Math.Max(0, Math.Min(2, tokenData.MinLevel.Value)) : (byte?)null;
                        if (existingToken != null)
                        {
                            existingToken.User_Account = account;
                            existingToken.Device_Type = tokenData.DeviceType;
                            existingToken.Device_Name = tokenData.DeviceName;
                            existingToken.Permission = permissionName;
                            if (minLevel.HasValue) existingToken.Min_Level = minLevel;
                            existingToken.Last_Updated = now;
                            existingToken.Is_Active = true;
                        }
                        else
                        {
                            // New device token for the account — inherit its alert threshold from any
                            // existing device of that account (so a re-registration doesn't reset it).
                            byte? inherited = minLevel ?? db.Device_Tokens.Where(d => d.User_Account == account && d.Min_Level != null).Select(d => d.Min_Level).FirstOrDefault();
                            // inherited is the requested level if there is one, else the first
                            // non-null Min_Level among this account's rows, else null.
                            db.Device_Tokens.Add(new Device_Tokens
                            {
                                User_Account = account, Device_Token = tokenData.DeviceToken,
                                Device_Type = tokenData.DeviceType, Device_Name = tokenData.DeviceName,
                                Permission = permissionName, Min_Level = inherited,
                                Created_Date = now, Last_Updated = now, Is_Active = true
                            });
                        }
                        db.SaveChanges();
                        ok = true;
                        // Only the first 20 characters of the token are logged; a null token logs
                        // as empty.
                        var shown = tokenData.DeviceToken ?? "";
                        Console.WriteLine($"[Firebase] ✓ Device token registered ({permissionName}): {shown.Substring(0, Math.Min(20, shown.Length))}...");
                    }
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Console.WriteLine($"[HandleRegisterDeviceToken] Error: {ex.Message}");
            }
            await SafeEmitAsync("wpf-send-data", new
            {
                My_NickName = _nickname,
                Target_NickName = rs.NickName,
                Room = _room,
                Prop = "register_device_token",
                Request_Id = reqId,
                Status = ok,
                Err_Content = err,   // null when success (Dart reads `err_content` String?)
                Data = new { ok = privilegedResult }
            });
        }

        private async Task HandleDiscountCustomer(Received_Data rs)
        {
            // InvokeAsync with an async lambda yields an operation whose result is the lambda's
            // Task. The first await gets that Task and the second waits for it to finish, so
            // errors inside the lambda reach the catch below. The database work itself runs on the
            // UI dispatcher at Background priority.
            try
            {
                // Not on the caller thread — a JSON-parse or dispatcher failure here must not
                // escape to the socket event handler (which ignores it) and strand the request.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        var request = JsonConvert.DeserializeObject<DiscountCustomerRequest>(rs.Data.ToString());
                        var customer = db.Customers.FirstOrDefault(c => c.Id == request.Id_Customer);

                        // An unknown customer id still gets a reply, with Status false.
                        if (customer == null)
                        {
                            await SendDiscountCustomerResponse(rs.NickName, new DiscountCustomerResponse { Status = false, Err_Content = "Customer not found" });
                        }
                        else
                        {
                            var response = CalculateCustomerDiscount(db, request, customer);
                            await SendDiscountCustomerResponse(rs.NickName, response);

                            Console.WriteLine($"[HandleDiscountCustomer] Customer #{customer.Id} ({customer.Real_Name})");
                            Console.WriteLine($"  Discount: {response.Discount_Game:N0}đ + {response.Discount_Product:N0}đ");
                            Console.WriteLine($"  Total: {response.Total_Money:N0}đ");
                        }
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[HandleDiscountCustomer] Error: {ex.Message}");
            }
        }

        // One customer's money from its order lines — the single formula behind both DISCOUNT and
        // DISCOUNT_NEED, so threshold detection can never disagree with what gets charged.
        private DiscountCustomerResponse CalculateCustomerDiscount(BilliardsDatabaseEntities db, DiscountCustomerRequest request, Customer customer, Dictionary<int, int> lineMapOut = null)
        {
            // The game and product rates are each the largest of three: the customer's own rate,
            // the newest unexpired bought card, and the best tier card earned by accumulated
            // spending. The customer's Discount and Discount_Product must have values, since
            // .Value throws on null.
            var response = new DiscountCustomerResponse
            {
                Status = true,
                Err_Content = "",
                Id_Customer = customer.Id,
                Customer_Name = customer.Real_Name
            };

            int customerDiscountGame = customer.Discount.Value;
            int customerDiscountProduct = customer.Discount_Product.Value;
            var appConfig = ConfigManager.LoadConfig();
            // A null config leaves both of the customer's own rates as stored. The flags zero only
            // those own rates, not the card rates merged in below.
            if (appConfig != null && !appConfig.allowDiscountGame) customerDiscountGame = 0;
            if (appConfig != null && !appConfig.allowDiscountProduct) customerDiscountProduct = 0;

            var currentDate = PreciseClockService.Instance.CurrentTime.DateTime;

            // Among cards whose Exp_Date is not before now, the most recently created one wins,
            // even if an older card gives more.
            var customerCard = db.Customer_Buy_Cards
                .Where(c => c.Id_Customer == customer.Id && c.Exp_Date >= currentDate)
                .OrderByDescending(c => c.Created_Date)
                .FirstOrDefault();

            if (customerCard != null)
            {
                var card = db.Customer_Cards.FirstOrDefault(c => c.Id == customerCard.Id_Card);
                if (card != null)
                {
                    customerDiscountGame = Math.Max(customerDiscountGame, card.Discount_Game.Value);
                    customerDiscountProduct = Math.Max(customerDiscountProduct, card.Discount_Product.Value);
                }
            }

            // Tier cards (Type_Card 1) unlock when Class_Money_Card is at or below the customer's
            // summed Total_Price, and the one with the highest Discount_Game is taken. Example:
            // 5,000,000 spent, with tiers at 1,000,000 (5%) and 3,000,000 (10%), picks the 10%
            // tier.
            int totalPayment = db.Accumulates.Where(c => c.Id_Customer == customer.Id).Sum(c => c.Total_Price) ?? 0;
            var highestCard = db.Customer_Cards
                .Where(c => c.Type_Card == 1 && (c.Class_Money_Card <= totalPayment))
                .OrderByDescending(c => c.Discount_Game)
                .FirstOrDefault();
            if (highestCard != null)
            {
                customerDiscountGame = Math.Max(customerDiscountGame, highestCard.Discount_Game.Value);
                customerDiscountProduct = Math.Max(customerDiscountProduct, highestCard.Discount_Product.Value);
            }

            response.Customer_Discount_Game = customerDiscountGame;
            response.Customer_Discount_Product = customerDiscountProduct;

            // Empty id lists skip the query entirely; the lists themselves must be non-null.
            var gamesInfo = request.List_Id_Game.Count > 0
                ? db.Game_Orders.Where(g => request.List_Id_Game.Contains(g.Id)).ToList()
                : new List<Game_Orders>();
            var ProductInfo = request.List_Id_Product.Count > 0
                ? db.Ouput_Orders.Where(p => request.List_Id_Product.Contains(p.Id)).ToList()
                : new List<Ouput_Orders>();

            int totalGameMoney = 0, totalProductMoney = 0;
            foreach (var game in gamesInfo) totalGameMoney += (int)game.Price_Game;
            // The game total is rounded once after summing, while gameLines below rounds each line
            // on its own. Capping the game discount at totalGameMoney keeps it from exceeding the
            // billed game total.
            totalGameMoney = DetailTableNewVersionViewModel.RoundUpToThousand(totalGameMoney);
            foreach (var product in ProductInfo) totalProductMoney += product.Product_Price.Value;
            response.Total_Game_Money = totalGameMoney;
            response.Total_Product_Money = totalProductMoney;

            var gameLines = gamesInfo.Select(g => DetailTableNewVersionViewModel.RoundUpToThousand(g.Price_Game.Value)).ToList();
            var productLines = ProductInfo.Select(p => p.Product_Price.Value).ToList();
            // PercentPerLine returns one amount per line in input order. Game amounts are only
            // summed; product amounts are also kept per line for the map below.
            int discountGame = Math.Min(BillAllocator.PercentPerLine(gameLines, customerDiscountGame, DetailTableNewVersionViewModel.RoundUpToThousand).Sum(), totalGameMoney);
            int[] discountProductPerLine = BillAllocator.PercentPerLine(productLines, customerDiscountProduct, DetailTableNewVersionViewModel.RoundUpToThousand);
            int rawDiscountProduct_IsChanged = discountProductPerLine.Sum();

            // Per-line share, keyed by order id → the caller emits a per line_discount_map so the
            // game keeps its own service fee + tax (see DiscountClientCalculator on the Flutter side).
            var sharedProductDiscountMap = new Dictionary<int, int>();
            // The map is keyed by Ouput_Orders id and indexed in step with ProductInfo. A caller's
            // lineMapOut receives the same entries, overwriting any it already holds for those
            // ids.
            for (int k = 0; k < ProductInfo.Count; k++) sharedProductDiscountMap[ProductInfo[k].Id] = discountProductPerLine[k];
            if (lineMapOut != null) { foreach (var kv in sharedProductDiscountMap) lineMapOut[kv.Key] = kv.Value; }

            response.Discount_Game = discountGame;
            response.Discount_Product = rawDiscountProduct_IsChanged;

            // Service fee + tax are stamped per lane (games / products), each from its own rates,
            // on the discount-free charge — so games keep their service fee while a product
            // discount is on (see BillingHelper). Mirrors print-receipt/calculate so the figure
            // this client preview shows matches the receipt.
            var gameProductOrdersForTax = ProductInfo.Select(p => new Game_And_Product_Orders
            {
                Id = p.Id,
                Is_Product = true,
                Is_Payment = false,
                Total_Price = p.Product_Price.Value,
                Output_Order_Item = p
            }).ToList();
            var taxAndFeeConfig = GetTaxAndFeeConfigFromDb(db);
            // The helper receives the undiscounted totals, both discounts, the product lines and
            // their per-line discounts; its six results are copied straight onto the response.
            var taxAndFeeResult = BillingHelper.CalculateTaxAndServiceFee(
                totalGameMoney, totalProductMoney, discountGame, rawDiscountProduct_IsChanged,
                taxAndFeeConfig, gameProductOrdersForTax, sharedProductDiscountMap, 0, 0);
            response.Service_Fee_Game = taxAndFeeResult.ServiceFeeGame;
            response.Service_Fee_Product = taxAndFeeResult.ServiceFeeProduct;
            response.Total_Service_Fee = taxAndFeeResult.TotalServiceFee;
            response.Tax_Game = taxAndFeeResult.TaxGame;
            response.Tax_Product = taxAndFeeResult.TaxProduct;
            response.Total_Tax = taxAndFeeResult.TotalTax;

            // Points are a percent of the discounted game money only, and integer division
            // truncates. Example: 200,000 games with a 20,000 discount and Accumulate 5 gives
            // 180,000 × 5 / 100 = 9,000.
            int accumulateTotal = (totalGameMoney - discountGame) * customer.Accumulate.Value / 100;
            response.A_Plus = accumulateTotal;

            // A_Current is the balance on the latest Accumulates row by Created_Date, or 0 for a
            // customer with no rows.
            var currentCustomerAccumulation = db.Accumulates.Where(c => c.Id_Customer == customer.Id).OrderByDescending(c => c.Created_Date).FirstOrDefault();
            response.A_Current = currentCustomerAccumulation != null ? currentCustomerAccumulation.A_Current.Value : 0;

            // The final total is built from the same discounts, fee and tax figures already placed
            // on the response, so the parts and Total_Money agree.
            response.Total_Money = BillingHelper.CalculateFinalTotal(
                totalGameMoney, totalProductMoney, discountGame, rawDiscountProduct_IsChanged,
                taxAndFeeResult.TotalServiceFee, taxAndFeeResult.TotalTax);

            return response;
        }

        private async Task SendDiscountCustomerResponse(string targetNickname, DiscountCustomerResponse response)
        {
            // Goes through EmitWpfAsync so that, inside a dispatched request, the reply can carry
            // its Request_Id. This happens only when the request's prop was also
            // "discountCustomer", because EmitReplyForRequestAsync compares Prop and
            // Target_NickName.
            await EmitWpfAsync(new
            {
                My_NickName = _nickname,
                Target_NickName = targetNickname,
                Room = _room,
                Prop = "discountCustomer",
                Status = response.Status,
                Data = response
            });
        }
    }
}
