/*
 * Builds a QR code for ordering at one table and lets the user save it as a captioned PNG. On
 * window load, OnWindowLoaded encodes an order link for Current_Table. It keeps the System.Drawing
 * bitmap in _qrBitmap for export and publishes a WPF copy through QrImage, along with two caption
 * strings for the view. SaveQrCommand is enabled only once _qrBitmap exists, so saving depends on
 * the load step having run with a table set.
 */
using Lorrovan.Models;
using QRCoder;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Drawing;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Lorrovan.ViewModels
{
    class QROrderViewModels : BaseViewModels
    {
        private string _QrText1;
        private string _QrText2;
        public BitmapImage QrImage { get; private set; }
        public String QrText1
        {
            get
            {
                return _QrText1;
            }

            set
            {
                _QrText1 = value;
                OnPropertyChanged("QrText1");
            }
        }
        public String QrText2
        {
            get
            {
                return _QrText2;
            }

            set
            {
                _QrText2 = value;
                OnPropertyChanged("QrText2");
            }
        }
        public ICommand WindowLoaded { get; set; }
        public ICommand SaveQrCommand { get; set; }
        /// <summary>
        /// Must be set before WindowLoaded fires; if it is null the load step returns early, no QR
        /// is produced and saving stays disabled.
        /// </summary>
        public Cus_Table Current_Table { get; set; }
        private Bitmap _qrBitmap;

        public QROrderViewModels()
        {
            WindowLoaded = new RelayCommand<object>(p => true, p => OnWindowLoaded());
            SaveQrCommand = new RelayCommand<object>(p => _qrBitmap != null, p => SaveQrImage());
        }
        private void OnWindowLoaded()
        {
            if (Current_Table == null)
                return;

            try
            {
                // The encoded link is the mobile server base from the bottom bar view model
                // followed by order.html with the table's Id as table_id; no separator is inserted
                // between the two parts.
                string qrText1 = $"{BottomBarViewModels.Instance.Billb_Mobile_Server_QR_Status}order.html?table_id={Current_Table.Table_Item.Id}";
                string qrText3 = "Quét QR để Order " + Current_Table.Table_Item.Vn_Table_Name;
                string qrText2 = "Lorrovan - Phần Mềm Quản Lý Billiards Điều Khiển Đèn Bàn Tự Động - 0123.45.678";
                // ECC level H is QR's highest error-correction level, which keeps the code
                // readable while the logo covers its centre.
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrText1, QRCodeGenerator.ECCLevel.H))
                {
                    string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Webs/wwwroot/images/logo.png");
                    Bitmap logoBitmap = null;
                    if (File.Exists(logoPath))
                    {
                        logoBitmap = (Bitmap)Image.FromFile(logoPath);
                    }
                    using (QRCode qrCode = new QRCode(qrCodeData))
                    {
                        // 20 pixels per module, black on white, logo at 20 percent of the code's
                        // size with a 6-pixel border, quiet zones drawn; a null logo draws no
                        // centre image.
                        _qrBitmap = qrCode.GetGraphic(20, Color.Black, Color.White, logoBitmap, 20, 6, true);
                        QrImage = ConvertBitmapToImageSource(_qrBitmap);
                        OnPropertyChanged(nameof(QrImage)); // Thông báo cho MVVM binding
                    }
                    logoBitmap?.Dispose();
                }
                // The on-screen caption QrText1 receives the table caption built above, not the
                // encoded link held in the local qrText1.
                QrText1 = qrText3;
                QrText2=qrText2;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi khi tạo QR: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveQrImage()
        {
            try
            {
                // The default file name uses the table name; _qrBitmap, which enables this
                // command, is only produced after OnWindowLoaded has checked Current_Table.
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = "PNG Image|*.png",
                    FileName = "QR_Order_" + Current_Table.Table_Item.Vn_Table_Name + ".png"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    ExportQrWithText(_qrBitmap, saveFileDialog.FileName);
                    MessageBox.Show("Đã lưu ảnh QR thành công!", "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể lưu ảnh QR: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private BitmapImage ConvertBitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, ImageFormat.Png);
                memoryStream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                // OnLoad makes EndInit read the whole stream at once, which lets the using block
                // dispose the stream before the image is ever displayed.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }
        private void ExportQrWithText(Bitmap qrBitmap, string outputFile)
        {
            // These captions repeat the wording set in OnWindowLoaded instead of reading QrText1
            // and QrText2, so a wording change must be made in both places.
            string qrText1 = "Quét QR để Order " + Current_Table.Table_Item.Vn_Table_Name;
            string qrText2 = "Lorrovan - Phần Mềm Quản Lý Billiards Điều Khiển Đèn Bàn Tự Động - 0123.45.678";

            using (Font font1 = new Font("Arial", 20, System.Drawing.FontStyle.Bold))
            using (Font font2 = new Font("Arial", 14, System.Drawing.FontStyle.Regular))
            using (Graphics g = Graphics.FromImage(qrBitmap))
            {
                // The Graphics over the QR bitmap is used only to measure the captions; all
                // drawing goes onto newImage.
                SizeF textSize1 = g.MeasureString(qrText1, font1);
                SizeF textSize2 = g.MeasureString(qrText2, font2);

                // Width is the larger of the QR width and the longer caption plus 20 pixels.
                // Height is the QR height plus both text heights plus 50 pixels. Example: a
                // 600-pixel QR with captions of 700×32 and 500×22 gives a canvas 720 wide and 704
                // tall, with the QR at x = 60.
                int newWidth = Math.Max(qrBitmap.Width, (int)Math.Max(textSize1.Width, textSize2.Width) + 20);
                int newHeight = qrBitmap.Height + (int)(textSize1.Height + textSize2.Height) + 50;

                using (Bitmap newImage = new Bitmap(newWidth, newHeight))
                using (Graphics ng = Graphics.FromImage(newImage))
                {
                    ng.Clear(Color.White);

                    // Tính vị trí để QR nằm chính giữa
                    int qrX = (newWidth - qrBitmap.Width) / 2;
                    ng.DrawImage(qrBitmap, qrX, 0); // Vẽ QR vào vị trí nằm chính giữa theo chiều ngang

                    using (Brush textBrush = new SolidBrush(Color.Black))
                    {
                        float xText1 = (newWidth - textSize1.Width) / 2;
                        // The first caption sits 10 pixels below the QR and the second 5 pixels
                        // below the first, leaving 35 of the 50 spare pixels as bottom margin.
                        float yText1 = qrBitmap.Height + 10;
                        ng.DrawString(qrText1, font1, textBrush, xText1, yText1);

                        float xText2 = (newWidth - textSize2.Width) / 2;
                        float yText2 = yText1 + textSize1.Height + 5;
                        ng.DrawString(qrText2, font2, textBrush, xText2, yText2);
                    }

                    newImage.Save(outputFile, ImageFormat.Png);
                }
            }
        }
    }
}
