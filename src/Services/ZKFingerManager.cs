/*
 * Wraps the zkfp2 fingerprint SDK as one shared instance. It detects the attached reader and keeps
 * an in-memory template cache filled from the Customers and Users tables. Against that cache it
 * runs capture, enrollment, 1:N identification, 1:1 verification and deletion. InitializeAsync
 * must succeed first: it starts the SDK, probes reader 0 for its image size and for LED and beep
 * parameters that accept writes, closes the reader, then creates and fills the cache. Every public
 * operation waits on one semaphore. The reader is opened only for each capture and closed with its
 * LED off afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Lorrovan.Models;
using libzkfpcsharp;

namespace Lorrovan.Services
{
    /// <summary>
    /// ZKTeco Finger Reader Manager - Singleton
    /// HỖ TRỢ: ZK4500, ZK6500, ZK8500, ZK9000, ZK9500, SLK20R
    /// </summary>
    public class ZKFingerManager : IDisposable
    {
        // ========== SINGLETON ==========
        private static readonly Lazy<ZKFingerManager> _instance = new Lazy<ZKFingerManager>(() => new ZKFingerManager());
        /// <summary>
        /// Lazy runs the factory on first access, and its default mode lets only one thread execute
        /// it, so concurrent first callers all receive the same manager.
        /// </summary>
        public static ZKFingerManager Instance => _instance.Value;

        // ========== DEVICE HANDLE ==========
        private IntPtr _deviceHandle = IntPtr.Zero;
        /// <summary>
        /// Handle of the SDK template cache returned by DBInit. Every DBAdd, DBDel, DBMerge,
        /// DBIdentify, DBMatch and DBClear call passes it, and Dispose frees it.
        /// </summary>
        private IntPtr _dbCacheHandle = IntPtr.Zero;
        /// <summary>
        /// Becomes true only after the cache exists. The capture, enroll and identify paths require
        /// both this flag and the SDK flag below.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Tracks whether zkfp2.Init is in effect, so the failure paths in InitializeAsync and
        /// Dispose know when Terminate is owed.
        /// </summary>
        private bool _isSdkInitialized = false; // Track SDK init state
        /// <summary>
        /// Binary semaphore that serializes every public operation on the reader and the cache. It
        /// is not reentrant, so code already holding it must call CaptureInternalAsync rather than
        /// CaptureFingerprintAsync, or it would wait on itself forever.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);

        // ========== DEVICE INFO ==========
        private int _deviceWidth = 0;
        /// <summary>
        /// Width, height and DPI are filled from the reader's parameters during InitializeAsync and
        /// stay zero until then.
        /// </summary>
        private int _deviceHeight = 0;
        private int _deviceDPI = 0;
        private string _deviceModel = "Unknown";
        /// <summary>
        /// Capacity of each template buffer, including the merged enrollment buffer.
        /// DetectDeviceModel sets it to 2048 in every branch, and CalculateQuality divides by it.
        /// </summary>
        private int _templateSize = 2048;
        /// <summary>
        /// Size of one raw image buffer, width times height, at one byte per pixel. For example,
        /// 288 x 384 gives 110,592 bytes.
        /// </summary>
        private int _imageSize = 0;

        // ========== LED CONTROL ==========
        private bool _ledControlSupported = false;
        /// <summary>
        /// Parameter ID that accepted an LED write during probing. -1 means none was found, and the
        /// LED helpers skip any value that is not above zero.
        /// </summary>
        private int _workingLedParamId = -1; // Store which param ID works
        private bool _beepControlSupported = false;
        /// <summary>
        /// Same convention as the LED ID: -1 until a beep write is accepted, and the beep helpers
        /// act only on a positive value.
        /// </summary>
        private int _workingBeepParamId = -1;

        // Unified ID offset for both Users and Customers in the SDK cache
        // Customers: Customer.Id
        // Users: 1,000,000 + User.Id
        private const int USER_ID_OFFSET = 1000000;

        // ========== EVENTS ==========
        public event EventHandler<FingerprintCapturedEventArgs> FingerprintCaptured;
        /// <summary>
        /// Raised only when identification matches a customer; a matched user returns its result
        /// without this event.
        /// </summary>
        public event EventHandler<FingerprintVerifiedEventArgs> FingerprintVerified;
        /// <summary>
        /// Carries user-facing status text. During the database load it is raised from a
        /// thread-pool thread, so handlers must marshal to the UI themselves.
        /// </summary>
        public event EventHandler<string> StatusChanged;
        /// <summary>
        /// Raised when initialization or the database load throws. The other operations let their
        /// exceptions propagate to the caller instead.
        /// </summary>
        public event EventHandler<Exception> ErrorOccurred;

        // ========== PRIVATE CONSTRUCTOR ==========
        private ZKFingerManager()
        {
        }

        // ========== INITIALIZATION ==========
        public async Task<bool> InitializeAsync()
        {
            // The lock is held for the whole initialization, including the database load at the
            // end, so no capture can start against a half-built cache.
            await _lock.WaitAsync();
            try
            {
                // Check if already initialized
                if (_isInitialized)
                {
                    // A repeat call does nothing but report the already detected model and return
                    // true.
                    Console.WriteLine("[ZKFinger] Already initialized - Model: " + _deviceModel);
                    StatusChanged?.Invoke(this, "Đã khởi tạo - " + _deviceModel);
                    return true;
                }

                try
                {
                    // ✅ CLEANUP: Terminate if there's any existing session
                    try
                    {
                        Console.WriteLine("[ZKFinger] 🔄 Cleaning up any existing devices...");
                        // Terminate runs first so that a session left by an earlier run or a
                        // failed attempt does not block Init. Any exception here is only logged,
                        // and the 500 ms pause gives the driver time to settle.
                        zkfp2.Terminate();
                        await Task.Delay(500);
                    }
                    catch (Exception cleanupEx)
                    {
                        Console.WriteLine("[ZKFinger] Cleanup warning: " + cleanupEx.Message);
                    }

                    // Step 1: Initialize SDK
                    int ret = zkfp2.Init();
                    // ALREADY_INIT counts as success, so a session the Terminate above did not end
                    // is reused rather than treated as a failure.
                    if (ret != zkfp.ZKFP_ERR_OK && ret != zkfp.ZKFP_ERR_ALREADY_INIT)
                    {
                        string error = GetErrorMessage(ret);
                        Console.WriteLine("[ZKFinger] Init failed: " + error);
                        StatusChanged?.Invoke(this, "Khởi tạo thất bại: " + error);
                        return false;
                    }

                    _isSdkInitialized = true; // ✅ Mark SDK as initialized

                    // Step 2: Check device count
                    int deviceCount = zkfp2.GetDeviceCount();
                    Console.WriteLine($"[ZKFinger] Found {deviceCount} device(s)");

                    // With no reader, the SDK is shut down again and both flags stay false, so a
                    // later InitializeAsync call retries from the start.
                    if (deviceCount <= 0)
                    {
                        Console.WriteLine("[ZKFinger] No device found");
                        StatusChanged?.Invoke(this, "Không tìm thấy thiết bị");
                        
                        // ✅ Terminate SDK if no device found
                        zkfp2.Terminate();
                        _isSdkInitialized = false;
                        return false;
                    }

                    // Step 3: Open device TEMPORARILY to detect specs
                    IntPtr tempHandle = zkfp2.OpenDevice(0);
                    // OpenDevice(0) always selects the first reader. This handle is used only for
                    // probing and is closed before the method returns.
                    if (tempHandle == IntPtr.Zero)
                    {
                        Console.WriteLine("[ZKFinger] Failed to open device");
                        StatusChanged?.Invoke(this, "Không thể mở thiết bị");
                        
                        // ✅ Terminate SDK if cannot open device
                        zkfp2.Terminate();
                        _isSdkInitialized = false;
                        return false;
                    }

                    // Step 4: Auto-detect device specs
                    byte[] paramValue = new byte[4];
                    // size is passed by ref and the SDK may rewrite it, so it is reset to 4 before
                    // each read. Each value is decoded as a 4-byte int in machine byte order.
                    int size = 4;

                    // Get width
                    zkfp2.GetParameters(tempHandle, 1, paramValue, ref size);
                    _deviceWidth = BitConverter.ToInt32(paramValue, 0);

                    // Get height
                    size = 4;
                    zkfp2.GetParameters(tempHandle, 2, paramValue, ref size);
                    _deviceHeight = BitConverter.ToInt32(paramValue, 0);

                    // Get DPI
                    size = 4;
                    zkfp2.GetParameters(tempHandle, 3, paramValue, ref size);
                    _deviceDPI = BitConverter.ToInt32(paramValue, 0);

                    // One byte per pixel, so for example 272 x 349 gives 94,928 bytes for the
                    // image buffer used by every capture.
                    _imageSize = _deviceWidth * _deviceHeight;
                    _deviceModel = DetectDeviceModel(_deviceWidth, _deviceHeight, _deviceDPI);

                    // ✅ DEBUG LOG: Print detected device specs
                    Console.WriteLine("[ZKFinger] ==========================================");
                    Console.WriteLine("[ZKFinger] ✅ DETECTED: " + _deviceModel);
                    Console.WriteLine($"[ZKFinger] Resolution: {_deviceWidth}x{_deviceHeight} @ {_deviceDPI} DPI");
                    Console.WriteLine($"[ZKFinger] Image Size: {_imageSize} bytes");
                    Console.WriteLine($"[ZKFinger] Template Size: {_templateSize} bytes");
                    Console.WriteLine("[ZKFinger] ==========================================");

                    // Step 5: Test LED/Beep control functionality
                    await TestBeepControlAsync(tempHandle);
                    await TestLedControlAsync(tempHandle);

                    // Reset LED to OFF before closing device
                    if (_ledControlSupported && _workingLedParamId > 0)
                    {
                        byte[] ledOff = BitConverter.GetBytes(0);
                        zkfp2.SetParameters(tempHandle, _workingLedParamId, ledOff, 4);
                    }

                    // Step 6: CLOSE device immediately and release LED
                    zkfp2.CloseDevice(tempHandle);
                    await Task.Delay(200); // Give device time to fully release
                    Console.WriteLine("[ZKFinger] ✅ Device closed - Light OFF 🌑");

                    // Step 7: Create DB cache for future operations
                    _dbCacheHandle = zkfp2.DBInit();
                    // A cache failure also undoes Init, because nothing can be enrolled or matched
                    // without the cache handle.
                    if (_dbCacheHandle == IntPtr.Zero)
                    {
                        Console.WriteLine("[ZKFinger] Failed to create DB cache");
                        StatusChanged?.Invoke(this, "Không thể tạo cache");
                        
                        // ✅ Terminate SDK if cannot create cache
                        zkfp2.Terminate();
                        _isSdkInitialized = false;
                        return false;
                    }

                    // The flag is set before the database load. A load failure is only logged and
                    // reported, so the manager still ends up ready, holding whatever templates
                    // were added before the failure.
                    _isInitialized = true;
                    Console.WriteLine("[ZKFinger] ✅ Initialized successfully");
                    StatusChanged?.Invoke(this, "Sẵn sàng - " + _deviceModel);

                    // ✅ Load fingerprints from database
                    await LoadFingerprintsFromDatabaseAsync();

                    return true;
                }
                catch (Exception ex)
                {
                    // An exception thrown after Init leaves _isInitialized false without calling
                    // Terminate. The next InitializeAsync call begins with Terminate anyway.
                    Console.WriteLine("[ZKFinger] Init error: " + ex.Message);
                    ErrorOccurred?.Invoke(this, ex);
                    StatusChanged?.Invoke(this, "Lỗi: " + ex.Message);
                    return false;
                }
            }
            finally
            {
                // Runs on every path, including the early returns and the exception path.
                _lock.Release();
            }
        }

        /// <summary>
        /// ⭐ AUTO-DETECT DEVICE MODEL
        /// </summary>
        private string DetectDeviceModel(int width, int height, int dpi)
        {
            // ZK4500: 272x349 @ 569 DPI
            if (width == 272 && height == 349)
            {
                // Branches compare exact width and height pairs and take the first match; DPI
                // appears only in the fallback label. Each branch sets _templateSize and, when
                // MainWindow.GlobalMessageQueue is non-null, posts a notice to it.
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK4500 ({width}x{height})");
                return "ZKTeco ZK4500";
            }
            // ZK4500 variant: 280x360
            else if (width == 280 && height == 360)
            {
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK4500 v2 ({width}x{height})");
                return "ZKTeco ZK4500";
            }
            // ZK9500/SLK20R: 288x384 @ 500 DPI
            else if (width == 288 && height == 384)
            {
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK9500/SLK20R ({width}x{height})");
                return "ZKTeco ZK9500/SLK20R";
            }
            // ZK9500 variant: 300x375
            else if (width == 300 && height == 375)
            {
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK9500 ({width}x{height})");
                return "ZKTeco ZK9500/SLK20R";
            }
            // ZK9000: 300x400 @ 500 DPI
            else if (width == 300 && height == 400)
            {
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK9000 ({width}x{height})");
                return "ZKTeco ZK9000";
            }
            // ZK6500: 292x385 @ 500 DPI
            else if (width == 292 && height == 385)
            {
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK6500 ({width}x{height})");
                return "ZKTeco ZK6500";
            }
            // ZK8500: 360x450 @ 500 DPI
            else if (width == 360 && height == 450)
            {
                _templateSize = 2048;
                MainWindow.GlobalMessageQueue?.Enqueue($"✅ Phát hiện: ZKTeco ZK8500 ({width}x{height})");
                return "ZKTeco ZK8500";
            }
            // ⭐ AUTO-ADAPTIVE: Chấp nhận mọi thiết bị ZKTeco
            else
            {
                // An unrecognized resolution is accepted rather than rejected. The returned label
                // embeds the measured values, so 256x360 at 500 DPI yields a generic name ending
                // in "256x360@500DPI".
                Console.WriteLine($"[ZKFinger] ⚠️ UNKNOWN DEVICE: {width}x{height} @ {dpi} DPI");
                Console.WriteLine($"[ZKFinger] ⚠️ Sẽ sử dụng cấu hình mặc định và tự động điều chỉnh");
                MainWindow.GlobalMessageQueue?.Enqueue($"⚠️ Thiết bị: {width}x{height} @ {dpi}DPI (Tự động cấu hình)");
                _templateSize = 2048;
                return $"ZKTeco Generic ({width}x{height}@{dpi}DPI)";
            }
        }

        /// <summary>
        /// Test if beep control works
        /// </summary>
        private async Task TestBeepControlAsync(IntPtr handle)
        {
            // Writes the value 1 to each candidate ID in order and keeps the first one the SDK
            // accepts. An accepted write may sound the beeper, hence the 200 ms wait. If none is
            // accepted, or a call throws, beep support stays false.
            try
            {
                // Try common beep parameters
                int[] beepParamIds = new int[] { 9, 6, 1502, 2005, 10, 1503 };
                
                foreach (int paramId in beepParamIds)
                {
                    byte[] beepValue = BitConverter.GetBytes(1);
                    int ret = zkfp2.SetParameters(handle, paramId, beepValue, 4);
                    if (ret == zkfp.ZKFP_ERR_OK)
                    {
                        Console.WriteLine($"[ZKFinger] 🔊 Beep available (param {paramId})");
                        _beepControlSupported = true;
                        _workingBeepParamId = paramId;
                        await Task.Delay(200); // Let beep play
                        return;
                    }
                }

                Console.WriteLine("[ZKFinger] ℹ️ Beep control not available");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ZKFinger] Beep test error: {ex.Message}");
            }
        }

        /// <summary>
        /// Test if LED control works
        /// </summary>
        private async Task TestLedControlAsync(IntPtr handle)
        {
            // Writes 0 to each candidate ID in order and keeps the first one accepted. Because the
            // probe writes 0, it never leaves the LED lit. Acceptance of the write is the only
            // test applied.
            try
            {
                // Try different LED parameter IDs
                int[] ledParamIds = new int[] { 8, 104, 105, 1500, 1501, 2004, 106, 1504 };
                
                foreach (int paramId in ledParamIds)
                {
                    // turn OFF LED first
                    byte[] ledValue = BitConverter.GetBytes(0);
                    int ret = zkfp2.SetParameters(handle, paramId, ledValue, 4);
                    if (ret == zkfp.ZKFP_ERR_OK)
                    {
                        Console.WriteLine($"[ZKFinger] 💡 LED available (param {paramId})");
                        _ledControlSupported = true;
                        _workingLedParamId = paramId;
                        // Leave LED OFF for now
                        return;
                    }
                }

                Console.WriteLine("[ZKFinger] ℹ️ LED control not available");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ZKFinger] LED test error: {ex.Message}");
            }
        }

        /// <summary>
        /// Open device for capture and turn ON LED
        /// </summary>
        private bool OpenDeviceForCapture()
        {
            // Idempotent: an already open handle is reused as is, and the LED is not written
            // again.
            if (_deviceHandle != IntPtr.Zero)
            {
                return true; // Already open
            }

            // On failure the field stays IntPtr.Zero, so every later check still sees the reader
            // as closed.
            _deviceHandle = zkfp2.OpenDevice(0);
            if (_deviceHandle == IntPtr.Zero)
            {
                Console.WriteLine("[ZKFinger] ❌ Failed to open device");
                return false;
            }

            // Turn ON LED when device is opened
            TurnOnLED();
            Console.WriteLine("[ZKFinger] 💡 Device OPENED - Light ON");

            return true;
        }

        /// <summary>
        /// Close device and turn OFF LED
        /// </summary>
        private void CloseDeviceAfterCapture()
        {
            // The LED is switched off while the handle is still valid, then the handle is cleared
            // so the helpers and the next OpenDeviceForCapture see a closed reader. Does nothing
            // when the reader is already closed.
            if (_deviceHandle != IntPtr.Zero)
            {
                TurnOffLED();
                zkfp2.CloseDevice(_deviceHandle);
                _deviceHandle = IntPtr.Zero;
                Console.WriteLine("[ZKFinger] 🌑 Device CLOSED - Light OFF");
            }
        }

        /// <summary>
        /// Turn ON LED (green light on sensor)
        /// </summary>
        private void TurnOnLED()
        {
            try
            {
                // Returns without writing unless the reader is open and probing found a working
                // LED ID. A rejected write or an exception is only logged.
                if (_deviceHandle == IntPtr.Zero || !_ledControlSupported || _workingLedParamId <= 0)
                    return;

                // Turn ON LED (value = 1)
                byte[] ledValue = BitConverter.GetBytes(1);
                int ret = zkfp2.SetParameters(_deviceHandle, _workingLedParamId, ledValue, 4);

                if (ret == zkfp.ZKFP_ERR_OK)
                {
                    Console.WriteLine("[ZKFinger] 💚 LED ON");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ZKFinger] LED ON error: {ex.Message}");
            }
        }

        /// <summary>
        /// Turn OFF LED
        /// </summary>
        private void TurnOffLED()
        {
            try
            {
                // Same guards as TurnOnLED. It is called before CloseDevice because the handle
                // must still be valid for the write.
                if (_deviceHandle == IntPtr.Zero || !_ledControlSupported || _workingLedParamId <= 0)
                    return;

                // Turn OFF LED (value = 0)
                byte[] ledValue = BitConverter.GetBytes(0);
                int ret = zkfp2.SetParameters(_deviceHandle, _workingLedParamId, ledValue, 4);

                if (ret == zkfp.ZKFP_ERR_OK)
                {
                    Console.WriteLine("[ZKFinger] 🖤 LED OFF");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ZKFinger] LED OFF error: {ex.Message}");
            }
        }

        // ========== DATABASE OPERATIONS ==========

        /// <summary>
        /// Load all fingerprints from database into SDK cache
        /// Uses unified ID offset for both customers and users
        /// </summary>
        private async Task LoadFingerprintsFromDatabaseAsync()
        {
            // The query and the DBAdd loop run on a thread-pool thread. The method takes no lock
            // itself; its only callers, InitializeAsync and ReloadDatabaseAsync, already hold
            // _lock.
            await Task.Run(() =>
            {
                try
                {
                    // Only rows with a non-null template are added. Customers go in under their
                    // own Id and users under Id plus USER_ID_OFFSET, so user 42 becomes cache ID
                    // 1,000,042. A rejected add is skipped and left out of the counts.
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // ✅ Load Customers (IDs: 1 - 999999)
                        var customers = db.Customers
                            .Where(c => c.Fingerprint_Template != null)
                            .ToList();

                        int loaded = 0;
                        foreach (var customer in customers)
                        {
                            int ret = zkfp2.DBAdd(_dbCacheHandle, customer.Id, customer.Fingerprint_Template);
                            if (ret == zkfp.ZKFP_ERR_OK)
                                loaded++;
                        }

                        // ✅ Load Users (IDs: 1,000,000 + User.Id)
                        var users = db.Users
                            .Where(u => u.Fingerprint_Template != null)
                            .ToList();

                        int usersLoaded = 0;
                        foreach (var user in users)
                        {
                            int cacheId = user.Id + USER_ID_OFFSET; // Add 1,000,000 offset
                            
                            int ret = zkfp2.DBAdd(_dbCacheHandle, cacheId, user.Fingerprint_Template);
                            if (ret == zkfp.ZKFP_ERR_OK)
                                usersLoaded++;
                        }

                        Console.WriteLine($"[ZKFinger] ✅ Loaded {loaded} Customers + {usersLoaded} Users");
                        StatusChanged?.Invoke(this, $"Đã tải {loaded} KH + {usersLoaded} NV");
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the load partway through, and templates added before it
                    // stay in the cache.
                    Console.WriteLine($"[ZKFinger] Load DB error: {ex.Message}");
                    ErrorOccurred?.Invoke(this, ex);
                }
            });
        }

        // ========== CAPTURE ==========

        /// <summary>
        /// Internal capture logic - caller holds the lock
        /// </summary>
        private async Task<CaptureResult> CaptureInternalAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Must run with _lock already held. It takes no lock so that enrollment and
            // identification can call it several times inside their own critical section.
            if (!_isInitialized || !_isSdkInitialized)
            {
                return new CaptureResult { Success = false, Message = "SDK chưa khởi tạo" };
            }

            // Open device and turn ON LED
            if (!OpenDeviceForCapture())
            {
                return new CaptureResult { Success = false, Message = "Không thể mở thiết bị" };
            }

            try
            {
                Console.WriteLine("[ZKFinger] 🔄 Starting capture...");
                StatusChanged?.Invoke(this, "Đặt ngón tay lên máy...");

                // Prepare buffers based on device specs
                byte[] fpImage = new byte[_imageSize];
                byte[] fpTemplate = new byte[_templateSize];
                int templateSize = _templateSize;

                // Poll for fingerprint - max 15 seconds, 100ms interval
                int ret = zkfp.ZKFP_ERR_FAIL;
                // Polls AcquireFingerprint every 100 ms for up to 15 seconds of wall-clock time,
                // about 150 attempts at most, and stops early on success or cancellation.
                DateTime startTime = DateTime.Now;
                int attemptCount = 0;

                while ((DateTime.Now - startTime).TotalSeconds < 15 && !cancellationToken.IsCancellationRequested)
                {
                    attemptCount++;
                    ret = zkfp2.AcquireFingerprint(_deviceHandle, fpImage, fpTemplate, ref templateSize);

                    // Debug log mỗi 10 attempts
                    if (attemptCount % 10 == 0)
                    {
                        Console.WriteLine($"[ZKFinger] Attempt {attemptCount}, ret={ret}");
                    }

                    if (ret == zkfp.ZKFP_ERR_OK)
                    {
                        Console.WriteLine($"[ZKFinger] ✅ SUCCESS after {attemptCount} attempts!");
                        break;
                    }

                    // If cancellation arrives during this delay, Task.Delay throws
                    // OperationCanceledException, which reaches the caller after the finally block
                    // closes the reader. The check below covers cancellation seen at the loop
                    // condition.
                    await Task.Delay(100, cancellationToken);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return new CaptureResult { Success = false, Message = "Đã hủy" };
                }

                // On timeout, ret holds the last acquisition result, and its text becomes the
                // failure message.
                if (ret != zkfp.ZKFP_ERR_OK)
                {
                    string error = GetErrorMessage(ret);
                    Console.WriteLine("[ZKFinger] ❌ FAILED: " + error);
                    return new CaptureResult { Success = false, Message = error };
                }

                // Copy actual template data
                byte[] actualTemplate = new byte[templateSize];
                Array.Copy(fpTemplate, actualTemplate, templateSize);

                Console.WriteLine($"[ZKFinger] ✅ Captured ({templateSize} bytes)");
                StatusChanged?.Invoke(this, "Quét thành công!");

                // Beep via software if supported
                PlayBeep();

                var result = new CaptureResult
                {
                    Success = true,
                    Message = "Quét thành công",
                    Template = actualTemplate,
                    ImageData = fpImage,
                    Quality = CalculateQuality(actualTemplate)
                };

                // Raised synchronously while _lock is held and the reader is open. A handler that
                // calls a locked method of this manager would wait for a lock this call never
                // releases.
                FingerprintCaptured?.Invoke(this, new FingerprintCapturedEventArgs
                {
                    Template = actualTemplate,
                    ImageData = fpImage,
                    Quality = result.Quality
                });

                return result;
            }
            finally
            {
                // Always close device and turn OFF LED after capture
                CloseDeviceAfterCapture();
            }
        }

        /// <summary>
        /// Capture fingerprint - PUBLIC method with lock for sequential capture
        /// </summary>
        public async Task<CaptureResult> CaptureFingerprintAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation can end the wait for the lock before anything is captured. The wait
            // sits outside the try, so the lock is released only if it was actually acquired.
            await _lock.WaitAsync(cancellationToken);
            try
            {
                return await CaptureInternalAsync(cancellationToken);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Enroll fingerprint for Customer
        /// </summary>
        public async Task<EnrollResult> EnrollFingerprintAsync(int customerId,
            IProgress<EnrollProgress> progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Three captures run inside one critical section, each opening and closing the reader.
            // The SDK then merges them into one registration template. A failed capture aborts
            // with its step number, and nothing is written until all three succeed.
            await _lock.WaitAsync(cancellationToken);
            try
            {
                Console.WriteLine($"[ZKFinger] 🔄 Enroll Customer #{customerId}");

                if (!_isInitialized || !_isSdkInitialized)
                {
                    return new EnrollResult { Success = false, Message = "SDK chưa khởi tạo" };
                }

                var temps = new byte[3][];

                for (int i = 0; i < 3; i++)
                {
                    progress?.Report(new EnrollProgress
                    {
                        Step = i + 1,
                        Message = $"Đặt ngón tay lần {i + 1}/3..."
                    });

                    // The 500 ms pause before each capture, and the 300 ms and 1000 ms pauses
                    // between captures, give the prompt time to show and the finger time to be
                    // lifted. All of these pauses are cancellable.
                    await Task.Delay(500, cancellationToken);

                    var capture = await CaptureInternalAsync(cancellationToken);

                    if (!capture.Success)
                    {
                        return new EnrollResult
                        {
                            Success = false,
                            Message = $"Quét lần {i + 1} thất bại: {capture.Message}"
                        };
                    }

                    temps[i] = capture.Template;

                    progress?.Report(new EnrollProgress
                    {
                        Step = i + 1,
                        Message = $"✅ Quét lần {i + 1} thành công!"
                    });

                    // The lift prompt is skipped after the third capture, which goes straight on
                    // to merging.
                    if (i < 2)
                    {
                        await Task.Delay(300, cancellationToken);
                        progress?.Report(new EnrollProgress
                        {
                            Step = i + 1,
                            Message = "👆 Nhấc tay ra..."
                        });
                        await Task.Delay(1000, cancellationToken);
                    }
                }

                // Step 4 comes after the three capture steps so that progress listeners can tell
                // the processing phase apart from the captures.
                progress?.Report(new EnrollProgress { Step = 4, Message = "🔄 Đang xử lý..." });

                // Merge 3 templates
                byte[] regTemp = new byte[_templateSize];
                int regTempLen = _templateSize;
                // regTempLen goes in as the buffer capacity and comes back as the merged length,
                // which then trims the buffer.
                int ret = zkfp2.DBMerge(_dbCacheHandle, temps[0], temps[1], temps[2], regTemp, ref regTempLen);

                if (ret != zkfp.ZKFP_ERR_OK)
                {
                    return new EnrollResult { Success = false, Message = "Merge thất bại: " + GetErrorMessage(ret) };
                }

                byte[] finalTemplate = new byte[regTempLen];
                Array.Copy(regTemp, finalTemplate, regTempLen);
                // Quality comes from the CalculateQuality heuristic and is stored next to the
                // template in the same row.
                int quality = CalculateQuality(finalTemplate);

                // Add to SDK cache
                ret = zkfp2.DBAdd(_dbCacheHandle, customerId, finalTemplate);
                // The template is cached under customerId itself, which is how
                // IdentifyFingerprintAsync maps a match below USER_ID_OFFSET back to the Customers
                // row.
                if (ret != zkfp.ZKFP_ERR_OK)
                {
                    return new EnrollResult { Success = false, Message = "Thêm cache thất bại" };
                }

                // Save to database
                using (var db = new BilliardsDatabaseEntities())
                {
                    // Find looks up the row by primary key. The template and quality are written
                    // together in one SaveChanges.
                    var customer = db.Customers.Find(customerId);
                    if (customer != null)
                    {
                        customer.Fingerprint_Template = finalTemplate;
                        customer.Fingerprint_Quality = quality;
                        db.SaveChanges();
                    }
                    else
                    {
                        return new EnrollResult { Success = false, Message = "Không tìm thấy khách hàng" };
                    }
                }

                Console.WriteLine($"[ZKFinger] ✅ Enrolled Customer #{customerId}, Quality: {quality}");
                PlaySuccessBeep();

                return new EnrollResult
                {
                    Success = true,
                    Message = "Đăng ký thành công",
                    Template = finalTemplate,
                    Quality = quality
                };
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// ✅ Enroll fingerprint for User (Staff)
        /// Uses offset 1,000,000 for SDK cache ID
        /// </summary>
        public async Task<EnrollResult> EnrollFingerprintUserAsync(int userId,
            IProgress<EnrollProgress> progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            await _lock.WaitAsync(cancellationToken);
            try
            {
                // Same sequence as customer enrollment; only the cache ID differs. User 42 is
                // cached as 1,000,042, while the Users row is looked up and saved under 42.
                int cacheId = userId + USER_ID_OFFSET;
                Console.WriteLine($"[ZKFinger] 🔄 Enroll User #{userId} (CacheID: {cacheId})");

                if (!_isInitialized || !_isSdkInitialized)
                {
                    return new EnrollResult { Success = false, Message = "SDK chưa khởi tạo" };
                }

                var temps = new byte[3][];

                for (int i = 0; i < 3; i++)
                {
                    progress?.Report(new EnrollProgress
                    {
                        Step = i + 1,
                        Message = $"Đặt ngón tay lần {i + 1}/3..."
                    });

                    await Task.Delay(500, cancellationToken);

                    var capture = await CaptureInternalAsync(cancellationToken);

                    if (!capture.Success)
                    {
                        return new EnrollResult
                        {
                            Success = false,
                            Message = $"Quét lần {i + 1} thất bại: {capture.Message}"
                        };
                    }

                    temps[i] = capture.Template;

                    progress?.Report(new EnrollProgress
                    {
                        Step = i + 1,
                        Message = $"✅ Quét lần {i + 1} thành công!"
                    });

                    if (i < 2)
                    {
                        await Task.Delay(300, cancellationToken);
                        progress?.Report(new EnrollProgress
                        {
                            Step = i + 1,
                            Message = "👆 Nhấc tay ra..."
                        });
                        await Task.Delay(1000, cancellationToken);
                    }
                }

                progress?.Report(new EnrollProgress { Step = 4, Message = "🔄 Đang xử lý..." });

                // Merge 3 templates
                byte[] regTemp = new byte[_templateSize];
                int regTempLen = _templateSize;
                int ret = zkfp2.DBMerge(_dbCacheHandle, temps[0], temps[1], temps[2], regTemp, ref regTempLen);

                if (ret != zkfp.ZKFP_ERR_OK)
                {
                    return new EnrollResult { Success = false, Message = "Merge thất bại: " + GetErrorMessage(ret) };
                }

                byte[] finalTemplate = new byte[regTempLen];
                Array.Copy(regTemp, finalTemplate, regTempLen);
                int quality = CalculateQuality(finalTemplate);

                // Add to SDK cache với cacheId
                ret = zkfp2.DBAdd(_dbCacheHandle, cacheId, finalTemplate);
                if (ret != zkfp.ZKFP_ERR_OK)
                {
                    return new EnrollResult { Success = false, Message = "Thêm cache thất bại" };
                }

                // Save to database (user.Id)
                using (var db = new BilliardsDatabaseEntities())
                {
                    // The database keeps the plain user ID; only the cache uses the offset form.
                    var user = db.Users.Find(userId);
                    if (user != null)
                    {
                        user.Fingerprint_Template = finalTemplate;
                        user.Fingerprint_Quality = quality;
                        db.SaveChanges();
                    }
                    else
                    {
                        return new EnrollResult { Success = false, Message = "Không tìm thấy user" };
                    }
                }

                Console.WriteLine($"[ZKFinger] ✅ Enrolled User #{userId}, Quality: {quality}");
                PlaySuccessBeep();

                return new EnrollResult
                {
                    Success = true,
                    Message = "Đăng ký thành công",
                    Template = finalTemplate,
                    Quality = quality
                };
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// ✅ IDENTIFY: Tìm checker theo vân tay (1-N)
        /// Returns the matched Customer or the matched User's ID
        /// </summary>
        public async Task<VerifyResult> IdentifyFingerprintAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            await _lock.WaitAsync(cancellationToken);
            try
            {
                // No capture is attempted before initialization, so no reader is opened and the
                // lock is released right away.
                if (!_isInitialized || !_isSdkInitialized)
                {
                    return new VerifyResult { Success = false, Message = "SDK chưa khởi tạo" };
                }

                StatusChanged?.Invoke(this, "Đặt ngón tay...");

                // Capture fingerprint template
                var captureResult = await CaptureInternalAsync(cancellationToken);
                if (!captureResult.Success)
                {
                    return new VerifyResult { Success = false, Message = captureResult.Message };
                }

                // Identify using 1-N matching
                int fid = 0;
                int score = 0;
                // DBIdentify searches the whole cache and returns the best ID and its score
                // through the ref parameters.
                int ret = zkfp2.DBIdentify(_dbCacheHandle, captureResult.Template, ref fid, ref score);

                // A match needs both an OK return code and a score of at least 55. Anything lower
                // is reported as no match, with the score attached.
                if (ret != zkfp.ZKFP_ERR_OK || score < 55)
                {
                    Console.WriteLine($"[ZKFinger] No match (score: {score})");
                    PlayErrorBeep();
                    return new VerifyResult { Success = false, Message = "Không khớp", Score = score };
                }

                // ✅ Determine if it's a User or Customer
                bool isUser = fid >= USER_ID_OFFSET;
                // IDs at or above USER_ID_OFFSET are treated as users and shifted back. For
                // example, fid 1,000,042 gives user 42, while fid 17 gives customer 17.
                int actualId = isUser ? (fid - USER_ID_OFFSET) : fid;

                // A matched ID whose row cannot be found is returned as a failure, even though the
                // fingerprint itself matched a cached template.
                using (var db = new BilliardsDatabaseEntities())
                {
                    if (isUser)
                    {
                        // It's a User (Staff)
                        var user = db.Users.Find(actualId);
                        if (user == null)
                        {
                            return new VerifyResult { Success = false, Message = "Không tìm thấy user" };
                        }

                        Console.WriteLine($"[ZKFinger] ✅ User: {user.Real_Name} (Score: {score})");
                        PlaySuccessBeep();

                        // A user match returns only UserId and does not raise FingerprintVerified.
                        return new VerifyResult
                        {
                            Success = true,
                            Message = "User: " + user.Real_Name,
                            Score = score,
                            IsUser = true,
                            UserId = actualId
                        };
                    }
                    else
                    {
                        // It's a Customer
                        var customer = db.Customers.Find(actualId);
                        if (customer == null)
                        {
                            return new VerifyResult { Success = false, Message = "Không tìm thấy khách hàng" };
                        }

                        Console.WriteLine($"[ZKFinger] ✅ Customer: {customer.Real_Name} (Score: {score})");
                        PlaySuccessBeep();

                        // Raised synchronously while the lock is held, before the result is
                        // returned to the caller.
                        FingerprintVerified?.Invoke(this, new FingerprintVerifiedEventArgs
                        {
                            Success = true,
                            Customer = customer,
                            Score = score
                        });

                        return new VerifyResult
                        {
                            Success = true,
                            Message = "KH: " + customer.Real_Name,
                            Customer = customer,
                            Score = score,
                            IsUser = false
                        };
                    }
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// 1:1 VERIFICATION: Verify against specific customer
        /// </summary>
        public async Task<VerifyResult> Verify1to1Async(int customerId, System.Threading.CancellationToken cancellationToken = default)
        {
            await _lock.WaitAsync(cancellationToken);
            try
            {
                // Get stored template
                byte[] storedTemplate;
                using (var db = new BilliardsDatabaseEntities())
                {
                    // The stored template is read from the database row, not from the cache. A
                    // customer without a template is rejected before the reader is opened.
                    var customer = db.Customers.Find(customerId);
                    if (customer == null || customer.Fingerprint_Template == null)
                    {
                        return new VerifyResult { Success = false, Message = "Chưa đăng ký vân tay" };
                    }
                    storedTemplate = customer.Fingerprint_Template;
                }

                // Capture
                var captureResult = await CaptureInternalAsync(cancellationToken);
                if (!captureResult.Success)
                {
                    return new VerifyResult { Success = false, Message = captureResult.Message };
                }

                // 1:1 Match - returns the match score
                int score = zkfp2.DBMatch(_dbCacheHandle, captureResult.Template, storedTemplate);

                // DBMatch's return value is used directly as the score, against the same threshold
                // of 55 that identification uses.
                bool matched = score >= 55;
                return new VerifyResult
                {
                    Success = matched,
                    Message = matched ? "Khớp" : "Không khớp",
                    Score = score
                };
            }
            finally
            {
                _lock.Release();
            }
        }

        // ========== DELETE ==========

        /// <summary>
        /// Delete fingerprint of Customer
        /// </summary>
        public async Task<bool> DeleteFingerprintAsync(int customerId)
        {
            await _lock.WaitAsync();
            try
            {
                // The cache entry is removed first, and the database row is cleared whatever DBDel
                // returned. The result reflects only the cache removal, so false can still come
                // with a cleared row.
                int ret = zkfp2.DBDel(_dbCacheHandle, customerId);

                // Delete from database
                using (var db = new BilliardsDatabaseEntities())
                {
                    var customer = db.Customers.Find(customerId);
                    if (customer != null)
                    {
                        customer.Fingerprint_Template = null;
                        customer.Fingerprint_Quality = null;
                        db.SaveChanges();
                    }
                }

                // Logged on every path, including when the customer row does not exist.
                Console.WriteLine($"[ZKFinger] ✅ Deleted Customer #{customerId}");
                return ret == zkfp.ZKFP_ERR_OK;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// ✅ Delete fingerprint of User (Staff)
        /// </summary>
        public async Task<bool> DeleteFingerprintUserAsync(int userId)
        {
            await _lock.WaitAsync();
            try
            {
                // Uses the offset ID for the cache and the plain ID for the row, matching how
                // EnrollFingerprintUserAsync stored them.
                int cacheId = userId + USER_ID_OFFSET;
                int ret = zkfp2.DBDel(_dbCacheHandle, cacheId);

                // Delete from database
                using (var db = new BilliardsDatabaseEntities())
                {
                    var user = db.Users.Find(userId);
                    if (user != null)
                    {
                        user.Fingerprint_Template = null;
                        user.Fingerprint_Quality = null;
                        db.SaveChanges();
                    }
                }

                Console.WriteLine($"[ZKFinger] ✅ Deleted User #{userId}");
                return ret == zkfp.ZKFP_ERR_OK;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Clear all cached templates in SDK
        /// </summary>
        public async Task<bool> ClearAllCacheAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Empties only the in-memory cache. The database keeps its templates, and
                // ReloadDatabaseAsync or a fresh initialization restores them.
                int ret = zkfp2.DBClear(_dbCacheHandle);
                Console.WriteLine("[ZKFinger] ✅ Cleared cache");
                return ret == zkfp.ZKFP_ERR_OK;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Reload all fingerprints from database
        /// </summary>
        public async Task ReloadDatabaseAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // The clear result is ignored. The load below runs under the lock this method
                // holds, which is why LoadFingerprintsFromDatabaseAsync takes none of its own.
                zkfp2.DBClear(_dbCacheHandle);
                Console.WriteLine("[ZKFinger] ✅ Cleared cache");
                await LoadFingerprintsFromDatabaseAsync();
            }
            finally
            {
                _lock.Release();
            }
        }

        // ========== BEEP/LED CONTROL HELPER METHODS ==========

        /// <summary>
        /// Play single beep (via software if device supports)
        /// </summary>
        private void PlayBeep()
        {
            try
            {
                // Sounds only while a reader handle is open, meaning inside a capture before
                // CloseDeviceAfterCapture; otherwise it returns silently. Exceptions are
                // swallowed.
                if (_deviceHandle == IntPtr.Zero || !_beepControlSupported || _workingBeepParamId <= 0)
                    return;

                // Use the parameter ID that worked during initialization
                byte[] beepValue = BitConverter.GetBytes(1); // 1 = single beep
                zkfp2.SetParameters(_deviceHandle, _workingBeepParamId, beepValue, 4);
            }
            catch { }
        }

        /// <summary>
        /// Play success beep pattern (✅ KHỚP!) - 2 beeps
        /// </summary>
        private async void PlaySuccessBeep()
        {
            // async void, so the caller does not wait: the second beep follows 100 ms later while
            // the caller carries on. Exceptions are caught so none reach the synchronization
            // context. Each beep is subject to PlayBeep's open-handle guard.
            try
            {
                PlayBeep();
                await Task.Delay(100);
                PlayBeep();
            }
            catch { }
        }

        /// <summary>
        /// Play error beep (❌ KHÔNG KHỚP!) - beep value 2
        /// </summary>
        private void PlayErrorBeep()
        {
            try
            {
                // Writes 2 instead of 1 to the working beep parameter. Like PlayBeep, it needs an
                // open handle and swallows exceptions.
                if (_deviceHandle == IntPtr.Zero || !_beepControlSupported || _workingBeepParamId <= 0)
                    return;

                byte[] pattern = BitConverter.GetBytes(2);
                zkfp2.SetParameters(_deviceHandle, _workingBeepParamId, pattern, 4);
            }
            catch { }
        }


        /// <summary>
        /// ✅ FORCE DISABLE LED: Force disable LED when app exits
        /// Use this when LED won't turn off via normal close
        /// </summary>
        public async Task<bool> ForceDisableLEDAsync()
        {
            await _lock.WaitAsync();
            try
            {
                // Returns false without touching the hardware if probing found no LED parameter,
                // or, below, if the reader cannot be opened.
                if (!_ledControlSupported)
                    return false;

                // Re-open device briefly to set LED OFF
                bool wasOpened = (_deviceHandle != IntPtr.Zero);

                // An already open handle is used and left open. Otherwise the reader is opened
                // just for this write, then closed again with the same 200 ms settle pause used
                // after the probe.
                if (!wasOpened)
                {
                    _deviceHandle = zkfp2.OpenDevice(0);
                    if (_deviceHandle == IntPtr.Zero)
                        return false;
                }

                // Set LED OFF
                if (_workingLedParamId > 0)
                {
                    byte[] ledValue = BitConverter.GetBytes(0);
                    zkfp2.SetParameters(_deviceHandle, _workingLedParamId, ledValue, 4);
                }

                // Close if we opened it
                if (!wasOpened)
                {
                    zkfp2.CloseDevice(_deviceHandle);
                    _deviceHandle = IntPtr.Zero;
                    await Task.Delay(200);
                }

                return true;
            }
            finally
            {
                _lock.Release();
            }
        }
        /// <summary>
        /// Calculate template quality
        /// </summary>
        private int CalculateQuality(byte[] template)
        {
            if (template == null || template.Length == 0)
                return 0;

            // Averages a length ratio with a byte average and clamps the result to 0..100. For a
            // 1024-byte template with _templateSize 2048, the ratio is 50; if the first 100 bytes
            // average 120, the quality is (50+120)/2 = 85.
            int quality = Math.Min(100, (template.Length * 100) / _templateSize);

            int avgValue = 0;
            int sampleSize = Math.Min(template.Length, 100);

            for (int i = 0; i < sampleSize; i++)
            {
                avgValue += template[i];
            }
            // sampleSize is at least 1 because empty templates returned earlier, so this division
            // never divides by zero.
            avgValue /= sampleSize;

            quality = (quality + avgValue) / 2;

            // The byte average can reach 255, so the sum can exceed 100. For example, ratio 100
            // with average 200 gives 150, which is clamped to 100.
            return Math.Max(0, Math.Min(100, quality));
        }

        /// <summary>
        /// Error message
        /// </summary>
        private string GetErrorMessage(int errorCode)
        {
            // Maps SDK return codes to Vietnamese text through a chain of comparisons. Any code
            // not listed falls through to a message containing the raw number.
            if (errorCode == zkfp.ZKFP_ERR_OK) return "Thành công";
            if (errorCode == zkfp.ZKFP_ERR_ALREADY_INIT) return "Đã khởi tạo";
            if (errorCode == zkfp.ZKFP_ERR_INITLIB) return "Lỗi thư viện";
            if (errorCode == zkfp.ZKFP_ERR_INIT) return "Lỗi khởi tạo";
            if (errorCode == zkfp.ZKFP_ERR_NO_DEVICE) return "Không có thiết bị";
            if (errorCode == zkfp.ZKFP_ERR_NOT_SUPPORT) return "Không hỗ trợ";
            if (errorCode == zkfp.ZKFP_ERR_INVALID_PARAM) return "Tham số không hợp lệ";
            if (errorCode == zkfp.ZKFP_ERR_OPEN) return "Không thể mở";
            if (errorCode == zkfp.ZKFP_ERR_INVALID_HANDLE) return "Handle không hợp lệ";
            if (errorCode == zkfp.ZKFP_ERR_CAPTURE) return "Lỗi quét";
            if (errorCode == zkfp.ZKFP_ERR_BUSY) return "Đang bận";
            if (errorCode == zkfp.ZKFP_ERR_MERGE) return "Lỗi merge";
            if (errorCode == zkfp.ZKFP_ERR_NOT_OPENED) return "Chưa mở";
            if (errorCode == zkfp.ZKFP_ERR_NOT_INIT) return "Chưa khởi tạo";
            if (errorCode == zkfp.ZKFP_ERR_ALREADY_OPENED) return "Đã mở";
            if (errorCode == zkfp.ZKFP_ERR_FAIL) return "Thất bại";
            return $"Lỗi ({errorCode})";
        }

        // ========== DISPOSE ==========

        public void Dispose()
        {
            // Blocks synchronously for the lock. The finally block releases and disposes the
            // semaphore on every path, including the early return when the manager was never
            // initialized. After that, any call that waits on _lock throws
            // ObjectDisposedException.
            _lock.Wait();
            try
            {
                if (!_isInitialized)
                    return;

                // Teardown order: the cache is freed, the reader is closed with its LED off, and
                // the SDK is terminated last.
                if (_dbCacheHandle != IntPtr.Zero)
                {
                    zkfp2.DBFree(_dbCacheHandle);
                    _dbCacheHandle = IntPtr.Zero;
                }

                CloseDeviceAfterCapture();

                if (_isSdkInitialized)
                {
                    zkfp2.Terminate();
                    _isSdkInitialized = false;
                }

                _isInitialized = false;
                Console.WriteLine("[ZKFinger] ✅ Disposed");
            }
            finally
            {
                _lock.Release();
                _lock.Dispose();
            }
        }

        // ========== SETTINGS PROPERTIES ==========
        public bool IsReady => _isInitialized && _isSdkInitialized;
        /// <summary>
        /// Read without the lock. These values hold the specs detected by the last initialization
        /// and keep their defaults until then.
        /// </summary>
        public string DeviceModel => _deviceModel;
        public int DeviceWidth => _deviceWidth;
        public int DeviceHeight => _deviceHeight;
    }
}
