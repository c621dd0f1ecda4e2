// Stand-in for FirebaseAdmin (not served here): a push-notification service, which is not rebuilt.
// FirebaseApp.Create keeps its options; every send is refused as not delivered (no push service),
// so the program logs each notification as failed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin
{
    public sealed class AppOptions
    {
        public GoogleCredential Credential { get; set; }
    }

    public sealed class FirebaseApp
    {
        public static FirebaseApp DefaultInstance { get; private set; }
        public AppOptions Options { get; private set; }

        public static FirebaseApp Create(AppOptions options)
        {
            if (DefaultInstance != null) throw new ArgumentException("The default FirebaseApp already exists.");
            return DefaultInstance = new FirebaseApp { Options = options };
        }
    }
}

namespace FirebaseAdmin.Messaging
{
    public enum Priority { Normal, High }
    public enum MessagingErrorCode { Internal, InvalidArgument, QuotaExceeded, SenderIdMismatch, ThirdPartyAuthError, Unavailable, Unregistered }

    public sealed class Notification { public string Title { get; set; } public string Body { get; set; } }
    public sealed class AndroidNotification { public string Sound { get; set; } public string ChannelId { get; set; } public string Color { get; set; } public string Icon { get; set; } }
    public sealed class AndroidConfig { public Priority? Priority { get; set; } public AndroidNotification Notification { get; set; } }
    public sealed class ApsAlert { public string Title { get; set; } public string Body { get; set; } }
    public sealed class Aps { public string Sound { get; set; } public int? Badge { get; set; } public ApsAlert Alert { get; set; } }
    public sealed class ApnsConfig { public Aps Aps { get; set; } public IDictionary<string, string> Headers { get; set; } }

    public sealed class Message
    {
        public string Token { get; set; }
        public string Topic { get; set; }
        public Notification Notification { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public AndroidConfig Android { get; set; }
        public ApnsConfig Apns { get; set; }
    }

    public sealed class MulticastMessage
    {
        public IReadOnlyList<string> Tokens { get; set; }
        public Notification Notification { get; set; }
        public IReadOnlyDictionary<string, string> Data { get; set; }
        public AndroidConfig Android { get; set; }
        public ApnsConfig Apns { get; set; }
    }

    public sealed class FirebaseMessagingException : Exception
    {
        public FirebaseMessagingException(MessagingErrorCode code, string message) : base(message) { MessagingErrorCode = code; }
        public MessagingErrorCode? MessagingErrorCode { get; }
    }

    public sealed class SendResponse
    {
        public string MessageId { get; internal set; }
        public FirebaseMessagingException Exception { get; internal set; }
        public bool IsSuccess => Exception == null;
    }

    public sealed class BatchResponse
    {
        public IReadOnlyList<SendResponse> Responses { get; internal set; }
        public int SuccessCount => Responses.Count(r => r.IsSuccess);
        public int FailureCount => Responses.Count - SuccessCount;
    }

    public sealed class FirebaseMessaging
    {
        public static FirebaseMessaging DefaultInstance => FirebaseApp.DefaultInstance == null ? null : new FirebaseMessaging();

        private static FirebaseMessagingException NotDelivered() =>
            new FirebaseMessagingException(MessagingErrorCode.Unavailable, "Not delivered: no push service is reachable from this program.");

        /// <summary>
        /// Every send fails here with an Unavailable FirebaseMessagingException, unlike
        /// FirebaseAdmin, which sends the message through Firebase Cloud Messaging and returns its
        /// message id.
        /// </summary>
        public Task<string> SendAsync(Message message) => Task.FromException<string>(NotDelivered());

        /// <summary>
        /// No request goes out, and each token gets a failed response; FirebaseAdmin sends the
        /// message to each token and reports per-token success.
        /// </summary>
        public Task<BatchResponse> SendEachForMulticastAsync(MulticastMessage message) =>
            Task.FromResult(new BatchResponse
            {
                Responses = (message.Tokens ?? new string[0]).Select(_ => new SendResponse { Exception = NotDelivered() }).ToList()
            });
    }
}
