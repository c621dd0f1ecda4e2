using System;
using System.Collections.Concurrent;
using Lorrovan.Models;

namespace Lorrovan
{
    #region Capture Results

    /// <summary>
    /// Kết quả quét vân tay
    /// </summary>
    public class CaptureResult
    {
        /// <summary>
        /// Template and ImageData are raw bytes from the scanner and can be null when Success is
        /// false.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public byte[] Template { get; set; }
        public byte[] ImageData { get; set; }
        public int Quality { get; set; }
    }

    /// <summary>
    /// Kết quả đăng ký vân tay
    /// </summary>
    public class EnrollResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public byte[] Template { get; set; }
        public int Quality { get; set; }
    }

    /// <summary>
    /// Kết quả xác thực vân tay
    /// </summary>
    public class VerifyResult
    {
        /// <summary>
        /// A match is either a Customer or, when IsUser is true, a user identified by UserId.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public Customer Customer { get; set; }
        public int Score { get; set; }

        /// <summary>
        /// This defaults to false, so a result is read as a customer match unless it is set.
        /// </summary>
        public bool IsUser { get; set; } = false;
        public int? UserId { get; set; }
    }

    #endregion

    #region Progress Callback

    /// <summary>
    /// Progress cho việc đăng ký vân tay
    /// </summary>
    public class EnrollProgress
    {
        /// <summary>
        /// Step counts the enrollment stages so the UI can show how far the scan has got.
        /// </summary>
        public int Step { get; set; }
        public string Message { get; set; }
    }

    #endregion

    #region Events

    /// <summary>
    /// Event args cho capture complete
    /// </summary>
    public class FingerprintCapturedEventArgs : EventArgs
    {
        public byte[] Template { get; set; }
        public byte[] ImageData { get; set; }
        public int Quality { get; set; }
    }

    /// <summary>
    /// Event args cho verification complete
    /// </summary>
    public class FingerprintVerifiedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public Customer Customer { get; set; }
        public int Score { get; set; }
    }

    #endregion
}
