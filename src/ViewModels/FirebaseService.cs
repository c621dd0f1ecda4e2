/*
 * Wraps the Firebase Admin SDK in one shared instance that sends push notifications and logs every
 * outcome to the console. Initialize must run first: it creates the default FirebaseApp from a
 * service-account file, and each send method refuses to work until the _isInitialized flag is set.
 * Each send method builds a message with the same title/body notification, optional data map and
 * high-priority Android settings, and passes it to FirebaseMessaging.DefaultInstance. The outcome,
 * or any exception, becomes a boolean or, for the detailed variant, a list of tokens the service
 * reports as unregistered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;

namespace Lorrovan.ViewModels
{
    public class FirebaseService
    {
        /// <summary>
        /// Backing field for Instance, created on the first read of Instance; the private
        /// constructor means no other object can be made.
        /// </summary>
        private static FirebaseService _instance;
        private FirebaseApp _firebaseApp;
        public static FirebaseService Instance => _instance ?? (_instance = new FirebaseService());
        /// <summary>
        /// Set only after FirebaseApp.Create succeeds; while it is false, every send method returns
        /// false or an empty list.
        /// </summary>
        private bool _isInitialized = false;

        private FirebaseService()
        {
        }

        /// <summary>
        /// Returns true when the app was already set up or has just been created. Returns false
        /// when the file is missing or credential loading or app creation throws; the exception
        /// text is only logged.
        /// </summary>
        public bool Initialize(string serviceAccountPath)
        {
            try
            {
                // Prevents a second FirebaseApp.Create for the default app, which the SDK rejects
                // once a default app exists, so repeated calls are a logged no-op.
                if (_isInitialized && _firebaseApp != null)
                {
                    Console.WriteLine("[Firebase] Already initialized");
                    return true;
                }
                // A missing file gives false before GoogleCredential.FromFile runs, so this
                // misconfiguration produces its own log line instead of an exception message.
                if (!File.Exists(serviceAccountPath))
                {
                    Console.WriteLine("[Firebase] Service account file not found: " + serviceAccountPath);
                    return false;
                }
                _firebaseApp = FirebaseApp.Create(new AppOptions()
                {
                    Credential = GoogleCredential.FromFile(serviceAccountPath)
                });
                _isInitialized = true;
                Console.WriteLine("[Firebase] ✓ Initialized successfully");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Firebase] ✗ Initialization failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends one message to one registration token. True means the service accepted it; false
        /// covers both the uninitialized case and any send exception. A null data argument sends no
        /// data payload.
        /// </summary>
        public async Task<bool> SendNotificationToDevice(string deviceToken, string title, string body, Dictionary<string, string> data = null)
        {
            if (!_isInitialized)
            {
                Console.WriteLine("[Firebase] Not initialized. Call Initialize() first.");
                return false;
            }
            try
            {
                // Android gets high priority plus a channel, sound, colour and small-icon name.
                // iOS gets the default sound and sets the badge to 1, not an incremented count.
                var message = new Message()
                {
                    Token = deviceToken,
                    Notification = new Notification() { Title = title, Body = body },
                    Data = data,
                    Android = new AndroidConfig()
                    {
                        Priority = Priority.High,
                        Notification = new AndroidNotification()
                        {
                            Sound = "default",
                            ChannelId = "lorrovan_notifications",
                            Color = "#FF6B35",
                            Icon = "ic_notification"
                        }
                    },
                    Apns = new ApnsConfig()
                    {
                        Aps = new Aps() { Sound = "default", Badge = 1 }
                    }
                };
                string response = await FirebaseMessaging.DefaultInstance.SendAsync(message);
                Console.WriteLine("[Firebase] ✓ Notification sent: " + response);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Firebase] ✗ Failed to send notification: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true when at least one device accepted the notification. Per-token failures are
        /// only logged; use SendNotificationDetailed when token-level results are needed.
        /// </summary>
        public async Task<bool> SendNotificationToMultipleDevices(List<string> deviceTokens, string title, string body, Dictionary<string, string> data = null)
        {
            if (!_isInitialized)
            {
                Console.WriteLine("[Firebase] Not initialized");
                return false;
            }
            try
            {
                var message = new MulticastMessage()
                {
                    Tokens = deviceTokens,
                    Notification = new Notification() { Title = title, Body = body },
                    Data = data,
                    Android = new AndroidConfig()
                    {
                        Priority = Priority.High,
                        Notification = new AndroidNotification()
                        {
                            Sound = "default",
                            ChannelId = "lorrovan_notifications",
                            Color = "#FF6B35"
                        }
                    }
                };
                // SendEachForMulticastAsync sends a separate request per token and returns one
                // SendResponse per token in the same order, so one failed token does not stop the
                // others.
                BatchResponse response = await FirebaseMessaging.DefaultInstance.SendEachForMulticastAsync(message);
                Console.WriteLine(string.Format("[Firebase] ✓ Sent to {0}/{1} devices", response.SuccessCount, deviceTokens.Count));
                // Example: with 3 tokens and 2 delivered, SuccessCount is 2 and FailureCount is 1;
                // this logs "Sent to 2/3 devices" and one error line and returns true. If every
                // token fails, it returns false.
                if (response.FailureCount > 0)
                {
                    foreach (SendResponse result in response.Responses)
                    {
                        if (!result.IsSuccess)
                        {
                            Console.WriteLine("[Firebase] Error: " + result.Exception?.Message);
                        }
                    }
                }
                return response.SuccessCount > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Firebase] ✗ Failed to send multicast: " + ex.Message);
                return false;
            }
        }

        // Gửi cho nhiều máy, trả về danh sách token không còn hợp lệ (Unregistered)
        public async Task<List<string>> SendNotificationDetailed(List<string> deviceTokens, string title, string body, Dictionary<string, string> data = null)
        {
            var invalidTokens = new List<string>();
            // Not initialized, a null token list and an empty token list all return an empty list
            // with no log line, the same result as a fully successful send.
            if (!_isInitialized || deviceTokens == null || deviceTokens.Count == 0)
            {
                return invalidTokens;
            }
            try
            {
                // Unlike the plain multicast method, this one adds APNs headers for an alert push
                // at priority 10 and also puts the title and body in the aps alert.
                var message = new MulticastMessage()
                {
                    Tokens = deviceTokens,
                    Notification = new Notification() { Title = title, Body = body },
                    Data = data,
                    Android = new AndroidConfig()
                    {
                        Priority = Priority.High,
                        Notification = new AndroidNotification()
                        {
                            Sound = "default",
                            ChannelId = "lorrovan_notifications",
                            Color = "#FF6B35"
                        }
                    },
                    Apns = new ApnsConfig()
                    {
                        Headers = new Dictionary<string, string>()
                        {
                            { "apns-push-type", "alert" },
                            { "apns-priority", "10" }
                        },
                        Aps = new Aps()
                        {
                            Alert = new ApsAlert() { Title = title, Body = body },
                            Sound = "default"
                        }
                    }
                };
                BatchResponse response = await FirebaseMessaging.DefaultInstance.SendEachForMulticastAsync(message);
                Console.WriteLine(string.Format("[Firebase] ✓ Sent to {0}/{1} devices", response.SuccessCount, deviceTokens.Count));
                // Relies on responses being in token order to pair each result with
                // deviceTokens[i]; bounding by both counts never reads past either list.
                for (int i = 0; i < response.Responses.Count && i < deviceTokens.Count; i++)
                {
                    SendResponse result = response.Responses[i];
                    // Logs only the last six characters of a token. For a token of four
                    // characters, Math.Max keeps the start at 0 and the whole token is printed.
                    string tokenTail = deviceTokens[i].Substring(Math.Max(0, deviceTokens[i].Length - 6));
                    if (result.IsSuccess)
                    {
                        Console.WriteLine("[Firebase] ✓ Token ..." + tokenTail + " → " + result.MessageId);
                    }
                    else
                    {
                        FirebaseMessagingException error = result.Exception;
                        // Only the Unregistered code adds a token to the returned list, so callers
                        // can drop tokens the service no longer recognises. Other failures are
                        // logged but not returned.
                        if (error != null && error.MessagingErrorCode == MessagingErrorCode.Unregistered)
                        {
                            invalidTokens.Add(deviceTokens[i]);
                        }
                        // The extra hint is appended only for ThirdPartyAuthError, which concerns
                        // the iOS push credentials set up in the Firebase project.
                        string hint = (error != null && error.MessagingErrorCode == MessagingErrorCode.ThirdPartyAuthError)
                            ? " → Firebase chưa có APNs key (.p8) hợp lệ cho app iOS, hoặc sai Team ID/Key ID"
                            : "";
                        Console.WriteLine("[Firebase] ✗ Token ..." + tokenTail + " lỗi "
                            + (error?.MessagingErrorCode.ToString() ?? "?")
                            + ": " + result.Exception?.Message + hint);
                    }
                }
            }
            catch (Exception ex)
            {
                // A whole-batch exception, such as a network failure, is logged, and the list
                // collected so far is returned; it is empty when the await itself threw.
                Console.WriteLine("[Firebase] ✗ Failed to send multicast: " + ex.Message);
            }
            return invalidTokens;
        }

        /// <summary>
        /// Sends to every device subscribed to the topic, with only Android settings and no APNs
        /// block; returns true once the service accepts it.
        /// </summary>
        public async Task<bool> SendNotificationToTopic(string topic, string title, string body, Dictionary<string, string> data = null)
        {
            if (!_isInitialized)
            {
                Console.WriteLine("[Firebase] Not initialized");
                return false;
            }
            try
            {
                var message = new Message()
                {
                    Topic = topic,
                    Notification = new Notification() { Title = title, Body = body },
                    Data = data,
                    Android = new AndroidConfig()
                    {
                        Priority = Priority.High,
                        Notification = new AndroidNotification()
                        {
                            Sound = "default",
                            ChannelId = "lorrovan_notifications"
                        }
                    }
                };
                string response = await FirebaseMessaging.DefaultInstance.SendAsync(message);
                Console.WriteLine("[Firebase] ✓ Sent to topic '" + topic + "': " + response);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Firebase] ✗ Failed to send to topic: " + ex.Message);
                return false;
            }
        }
    }
}
