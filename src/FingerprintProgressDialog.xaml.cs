using System;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    /// <summary>
    /// Dialog hiển thị tiến trình scan vân tay
    /// </summary>
    public partial class FingerprintProgressDialog : Window
    {
        /// <summary>
        /// Owned by the caller; the dialog only cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        public bool IsSuccess { get; private set; }
        public bool IsCancelled { get; private set; }

        public FingerprintProgressDialog()
        {
            InitializeComponent();
        }

        public void SetCancellationTokenSource(System.Threading.CancellationTokenSource cts)
        {
            _cts = cts;
        }

        public void UpdateProgress(int step, string message)
        {
            // Đảm bảo luôn chạy trên UI Thread với Invoke
            if (this.Dispatcher.CheckAccess())
            {
                // Already on the UI thread, so calling Invoke would be unnecessary; update
                // directly.
                DoUpdateProgress(step, message);
            }
            else
            {
                // Chạy trên UI thread và đợi nó hoàn thành
                this.Dispatcher.Invoke(() => DoUpdateProgress(step, message));
            }
        }

        private void DoUpdateProgress(int step, string message)
        {
            try
            {
                // Cập nhật progress bar
                progressBar.Value = step;
                txtMessage.Text = message;
                // The text assumes four steps, so step should run from 1 to 4 and the progress bar
                // maximum should match.
                txtStep.Text = $"Bước {step}/4";

                // Log
                System.Diagnostics.Debug.WriteLine($"[Dialog UI] Updated to Step {step}: {message}");
                Console.WriteLine($"[Dialog UI] Updated to Step {step}: {message}");
            }
            catch (Exception ex)
            {
                // Errors are only logged so a failed UI update never breaks the scan running on
                // the worker thread.
                System.Diagnostics.Debug.WriteLine($"[Dialog UI ERROR] {ex.Message}");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            // IsCancelled lets the caller tell a user cancel apart from a failed scan, since
            // IsSuccess is false in both cases.
            IsCancelled = true;
            IsSuccess = false;
            this.Close();
        }

        /// <summary>
        /// Đánh dấu hoàn thành và cho phép đóng
        /// </summary>
        public void Complete(bool success)
        {
            // Safe to call from a worker thread; the flags are set before Close so they are ready
            // when ShowDialog returns.
            this.Dispatcher.Invoke(() =>
            {
                IsSuccess = success;
                IsCancelled = false;
                this.Close();
            });
        }
    }
}
