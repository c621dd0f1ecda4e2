/*
 * Shows the progress of a fingerprint identify run elsewhere and reports its outcome back to the
 * caller. The caller hands in a CancellationTokenSource, pushes status text through UpdateMessage,
 * and ends with ShowSuccess or ShowFailure. Each of these goes through Dispatcher.Invoke, so a
 * background thread can call them. The caller reads IdentifiedCustomer, Score and IsSuccess after
 * the window closes; a success closes it after one second and a failure after three.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorrovan
{
    /// <summary>
    /// Dialog hiển thị khi đang xác thực vân tay (Identify)
    /// </summary>
    public partial class FingerprintIdentifyDialog : Window
    {
        /// <summary>
        /// The caller owns this token source. The dialog only cancels it, from the Cancel button,
        /// and only while no success has been shown.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        /// <summary>
        /// Set only inside ShowSuccess, so it stays null after a failure or a cancel.
        /// </summary>
        public Models.Customer IdentifiedCustomer { get; private set; }
        public int Score { get; private set; }
        public bool IsSuccess { get; private set; }

        public FingerprintIdentifyDialog()
        {
            InitializeComponent();
        }

        public void SetCancellationTokenSource(System.Threading.CancellationTokenSource cts)
        {
            _cts = cts;
        }

        public void UpdateMessage(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                txtMessage.Text = message;
            });
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until this block has run, so the result
        /// properties are already set when the call returns.
        /// </summary>
        public void ShowSuccess(Models.Customer customer, int score)
        {
            this.Dispatcher.Invoke(() =>
            {
                IdentifiedCustomer = customer;
                Score = score;
                IsSuccess = true;
                
                // Dừng animation
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
                
                // Đổi màu thành xanh
                iconFingerprint.Foreground = new SolidColorBrush(Colors.Green);
                
                // Hiển thị tên và điểm
                txtMessage.Text = $"✅ Xác thực thành công!\n{customer.Real_Name}\nĐiểm khớp: {score}";
                
                // Đổi nút Cancel thành Đóng
                btnCancel.Content = "Đóng";
                
                // Tự động đóng sau 1 giây
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                // Stopping the timer inside its own Tick keeps a later tick from calling Close a
                // second time.
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    this.Close();
                };
                timer.Start();
            });
        }

        /// <summary>
        /// Leaves IdentifiedCustomer as it was and records the score even though the match failed.
        /// </summary>
        public void ShowFailure(string message, int score)
        {
            this.Dispatcher.Invoke(() =>
            {
                IsSuccess = false;
                Score = score;
                
                // Dừng animation
                progressBar.IsIndeterminate = false;
                
                // Đổi màu thành đỏ
                iconFingerprint.Foreground = new SolidColorBrush(Colors.Red);
                
                // Hiển thị lỗi và điểm
                txtMessage.Text = $"❌ {message}\nĐiểm khớp: {score}";
                
                // Đổi nút Cancel thành Đóng
                btnCancel.Content = "Đóng";
                
                // Tự động đóng sau 3 giây
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    this.Close();
                };
                timer.Start();
            });
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // After a success the button reads "Đóng" and only closes the window. Before that it
            // cancels the pending identify through the shared token source, and does nothing extra
            // if no source was set.
            if (!IsSuccess)
            {
                _cts?.Cancel();
                IsSuccess = false;
            }
            this.Close();
        }
    }
}
