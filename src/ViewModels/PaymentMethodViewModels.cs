using Lorrovan.Models;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// View model for the payment-method dialog. Id_Table and Total_Balance must be set before
    /// WindowLoaded runs, because that command reads them to build Text_Payment.
    /// </summary>
    internal class PaymentMethodViewModels : BaseViewModels
    {

        public int Id_Table { get; set; }
        public int Total_Balance { get; set; }


        private string _QR_Static_Source;
        private string _QR_Code;
        private string _Text_Payment;


        private string _Customer_Name;
        private string _Customer_Email;
        private string _Customer_TaxCode;
        private string _Customer_Address;
        private string _Customer_Phone;
        private System.Windows.Media.ImageSource _QRCodeImage;
        private bool _IsImageLoaded;

        public System.Windows.Media.ImageSource QRCodeImage
        {
            get => _QRCodeImage;
            set { _QRCodeImage = value; OnPropertyChanged("QRCodeImage"); }
        }
        public bool IsImageLoaded
        {
            get => _IsImageLoaded;
            set { _IsImageLoaded = value; OnPropertyChanged("IsImageLoaded"); }
        }

        public string Customer_Name
        {
            get => _Customer_Name; set
            {
                _Customer_Name = value;
                OnPropertyChanged("Customer_Name");
            }
        }
        public string Customer_Email
        {
            get => _Customer_Email; set
            {
                _Customer_Email = value;
                OnPropertyChanged("Customer_Email");
            }
        }
        public string Customer_TaxCode
        {
            get => _Customer_TaxCode; set
            {
                _Customer_TaxCode = value;
                OnPropertyChanged("Customer_TaxCode");
            }
        }
        public string Customer_Address
        {
            get => _Customer_Address; set
            {
                _Customer_Address = value;
                OnPropertyChanged("Customer_Address");
            }
        }

        public string Customer_Phone
        {
            get => _Customer_Phone; set
            {
                _Customer_Phone = value;
                OnPropertyChanged("Customer_Phone");
            }
        }

        public string QR_Code { get => _QR_Code; set { _QR_Code = value; OnPropertyChanged("QR_Code");  } }
        public string Text_Payment { get => _Text_Payment; set { _Text_Payment = value; OnPropertyChanged("Text_Payment"); } }
        public string QR_Static_Source { get => _QR_Static_Source; set { _QR_Static_Source = value; OnPropertyChanged("QR_Static_Source"); } }


        /// <summary>
        /// The static QR is the default. The setter below reacts only to a real change, so picking
        /// the already selected type does not reload the image.
        /// </summary>
        private PaymentType _SelectedPaymentType = PaymentType.MaQRTinh;
        public PaymentType SelectedPaymentType
        {
            get => _SelectedPaymentType;
            set
            {
                if (_SelectedPaymentType != value)
                {
                    _SelectedPaymentType = value;
                    OnPropertyChanged(nameof(SelectedPaymentType));

                    // LOGIC HIỂN THỊ
                    if (_SelectedPaymentType == PaymentType.MaQRDong)
                    {
                        // Chế độ "Mã QR Động": Gọi API lấy QR Code theo tài khoản ngân hàng
                        LoadQRCodeImage(null); // Truyền null để hàm tự tạo link QR
                    }
                    else if (_SelectedPaymentType == PaymentType.MaQRTinh)
                    {
                        // Chế độ "Mã QR Tĩnh": Hiển thị ngay lập tức, không gọi API
                        LoadQRCodeImage(QR_Static_Source);
                    }
                }
            }
        }

        public string Table_Name { get; set; }


        public ICommand WindowLoaded { get; set; }
        public ICommand Click_OK { get; set; }
        public PaymentMethodViewModels()
        {
            // If no table matches Id_Table, Table_Name keeps its previous value. On a first load
            // that is null, so Text_Payment then starts with an empty name.
            WindowLoaded = new RelayCommand<Cus_Table_Home>((p) => { return true; }, p =>
            {

                using (BilliardsDatabaseEntities _context = new BilliardsDatabaseEntities())
                {
                    var Data_Selected = _context.Tables.SingleOrDefault(c => c.Id == Id_Table);
                    if (Data_Selected != null)
                    {
                        Table_Name = Data_Selected.Vn_Table_Name;

                    }
                 

                    // The en-US culture is fixed so grouping does not depend on the PC's settings.
                    // For example, 150000 is shown as "150,000" followed by the currency word.
                    Text_Payment = Table_Name + " cần thanh toán " + Total_Balance.ToString("N0", CultureInfo.GetCultureInfo("en-US")) + " đồng";
                    var club_info = _context.Club_Info.FirstOrDefault();
                    if (club_info != null)
                    {
                        if (!string.IsNullOrEmpty(club_info.Club_Director_Phone))
                        {
                            // The director's phone is used as a file name inside the Images folder
                            // of the current working directory. When the phone is empty,
                            // QR_Static_Source stays null. Selecting the static type then passes
                            // null, which makes LoadQRCodeImage build the bank-transfer link
                            // instead.
                            QR_Static_Source = System.IO.Path.Combine(Environment.CurrentDirectory + "\\Images\\", club_info.Club_Director_Phone); // mặc định
                            LoadQRCodeImage(QR_Static_Source);

                        }

                    }

                }
            });
            // The result is assigned before DialogResult because setting DialogResult ends
            // ShowDialog. The caller reads SelectedPaymentTypeResult only after that.
            Click_OK = new RelayCommand<Window>((p) => { return true; }, async (p) =>
            {
                if (p is PaymentMethodWindow window)
                {
                    // GÁN kết quả trước khi đóng.
                    window.SelectedPaymentTypeResult = this.SelectedPaymentType;

                    window.DialogResult = true;
                    window.Close();
                }

            });
        }

      
        /// <summary>
        /// Loading is async void, so failures never reach the caller and are absorbed by the catch.
        /// IsImageLoaded stays false, with the overlay shown, until the download completes or
        /// fails, or creation throws; an image that is not downloaded (a local file) hides it at once.
        /// </summary>
        public async void LoadQRCodeImage(string Link_Image)
        {
            try
            {
                IsImageLoaded = false;
                string qrLink = "";
                int Total_Money = Total_Balance;
                if (string.IsNullOrEmpty(Link_Image))
                {

                    // VietQR: Tài khoản ngân hàng đầu tiên đã lưu
                    // Cấu trúc: https://img.vietqr.io/image/{BankID}-{AccountNo}-{Template}.jpg?amount={Amount}&addInfo={Description}&accountName={AccountName}

                    var List_Banking_Account = DbCreator.selectBankingAccount("BankingAccount");
                    // When no bank account is stored, qrLink stays empty. The Uri constructor then
                    // throws and the catch hides the overlay.
                    if (List_Banking_Account.Count != 0)
                    {
                        qrLink = $"https://img.vietqr.io/image/{List_Banking_Account[0].accountCode}-{List_Banking_Account[0].accountNum}-compact.jpg?amount={Total_Money}&addInfo=Lorrovan CK&accountName={List_Banking_Account[0].accountName}";
                    }
                }
                else
                {
                    qrLink = Link_Image;
                }
              

                // Load ảnh bất đồng bộ
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(qrLink, UriKind.Absolute);
                // OnLoad reads the whole image during load, so the file or stream is not held open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // cần cho các URI mạng
                bitmap.EndInit();
                bitmap.DownloadCompleted += (s, e) =>
                {
                    IsImageLoaded = true; // ẩn overlay sau khi load xong
                };
                bitmap.DownloadFailed += (s, e) =>
                {
                    // nếu fail vẫn ẩn overlay
                    IsImageLoaded = true;
                };
                // A local file is read during EndInit and raises neither event.
                if (!bitmap.IsDownloading) IsImageLoaded = true;
              
                QRCodeImage = bitmap;
            }
            catch
            {
                // Lỗi khi tạo ảnh QR: ẩn overlay
                IsImageLoaded = true;
            }
        }

    }

    /// <summary>
    /// Hình thức thanh toán chọn trong cửa sổ PaymentMethodWindow
    /// </summary>
    public enum PaymentType
    {
        TienMat,
        MaQRTinh,
        MaQRDong
    }
}
