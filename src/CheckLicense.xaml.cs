/*
 * Lets the user pick a license file and a signature file, and copies them into a License folder
 * under the application's base directory. It then verifies them against public_key.xml in that
 * same folder. Verification checks an RSA SHA-256 PKCS#1 signature over the raw license bytes,
 * then reads the expiry date and machine id from the license JSON. Those are compared with the
 * clock service's current time and this computer's processor id. On success the window closes with
 * DialogResult true; every failure puts a message in errorMessage instead.
 */
using Lorrovan.ViewModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan
{
    public partial class CheckLicense : Window
    {
        /// <summary>
        /// Path chosen by SelectLic_Click, or by the fallback dialog in VerifyLicense_Click. It
        /// stays null until a file is picked.
        /// </summary>
        private string licPath;
        private string sigPath;

        public CheckLicense()
        {
            InitializeComponent();
        }

        private void SelectLic_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "License File|*.lic" };
            // ShowDialog returns bool?, so cancelling leaves any earlier path untouched.
            if (ofd.ShowDialog() == true)
                licPath = ofd.FileName;
        }

        private void SelectSig_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "Signature File|*.sig" };
            if (ofd.ShowDialog() == true)
                sigPath = ofd.FileName;
        }

        /// <summary>
        /// Picks the files to verify in three cases. If both paths were picked, they replace the
        /// stored copies. Otherwise the stored copies are used if both exist. If neither holds,
        /// dialogs ask for the files.
        /// </summary>
        private void VerifyLicense_Click(object sender, RoutedEventArgs e)
        {
            // Thư mục License và đường dẫn file chính xác (luôn về BaseDirectory + License)
            string licenseFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License");

            // Tạo thư mục nếu chưa tồn tại
            System.IO.Directory.CreateDirectory(licenseFolder);

            // Đường dẫn các file license, chữ ký, public key
            string licFile = System.IO.Path.Combine(licenseFolder, "license.lic");
            string sigFile = System.IO.Path.Combine(licenseFolder, "license.sig");
            string pubKeyFile = System.IO.Path.Combine(licenseFolder, "public_key.xml");

            // Các file đã chọn bằng nút Chọn file thay cho file đang có trong thư mục License
            if (licPath != null && sigPath != null)
            {
                System.IO.File.Copy(licPath, licFile, true);
                System.IO.File.Copy(sigPath, sigFile, true);
            }
            else if (!System.IO.File.Exists(licFile) || !System.IO.File.Exists(sigFile))
            {
                // Chỉ cho chọn file nếu chưa có sẵn trong thư mục License
                OpenFileDialog ofdLic = new OpenFileDialog()
                {
                    Title = "Chọn file license",
                    Filter = "License File (*.lic)|*.lic"
                };
                if (ofdLic.ShowDialog() != true)
                {
                    errorMessage.Text = "Bạn chưa chọn file license.";
                    return;
                }
                licPath = ofdLic.FileName;

                // A signature with the same name beside the license is used without asking. For
                // example, shop.lic gives shop.sig.
                string defaultSigPath = System.IO.Path.ChangeExtension(licPath, ".sig");
                if (!System.IO.File.Exists(defaultSigPath))
                {
                    OpenFileDialog ofdSig = new OpenFileDialog()
                    {
                        Title = "Chọn file chữ ký",
                        Filter = "Signature File (*.sig)|*.sig"
                    };
                    if (ofdSig.ShowDialog() != true)
                    {
                        errorMessage.Text = "Bạn chưa chọn file chữ ký.";
                        return;
                    }
                    sigPath = ofdSig.FileName;
                }
                else
                {
                    sigPath = defaultSigPath;
                }

                // Copy file vào thư mục License (ghi đè)
                System.IO.File.Copy(licPath, licFile, true);
                // Overwrite is true, so an older license.lic or license.sig is replaced in place.
                System.IO.File.Copy(sigPath, sigFile, true);
            }

            // This check runs after copying, so the new files stay in the folder even when the key
            // is missing.
            if (!System.IO.File.Exists(pubKeyFile))
            {
                errorMessage.Text = "Không tìm thấy public_key.xml trong thư mục License.";
                return;
            }

            string result;
            if (ValidateLicense(licFile, sigFile, pubKeyFile, out result))
            {
                errorMessage.Text = "";
                MessageBox.Show("✅ License hợp lệ!\n" + result, "Thành công", MessageBoxButton.OK, MessageBoxImage.Information);
                // DialogResult true tells the ShowDialog caller that the license passed.
                DialogResult = true;
                this.Close();
            }
            else
            {
                errorMessage.Text = result;
            }
        }


        /// <summary>
        /// Checks the signature before reading any field, so the JSON is parsed only from bytes the
        /// key vouches for. Any exception (missing file, bad XML or base64, malformed JSON, missing
        /// field, unparsable date) is caught, turned into the message and returns false.
        /// </summary>
        private bool ValidateLicense(string licPath, string sigPath, string publicKeyPath, out string message)
        {
            try
            {
                byte[] licBytes = File.ReadAllBytes(licPath);
                byte[] sigBytes = File.ReadAllBytes(sigPath);
                string publicKeyXml = File.ReadAllText(publicKeyPath);

                var rsa = RSA.Create();
                rsa.FromXmlString(publicKeyXml);

                // The signature covers the exact file bytes, so any change, even whitespace, fails
                // here.
                bool isSignatureValid = rsa.VerifyData(licBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (!isSignatureValid)
                {
                    message = "❌ Chữ ký không hợp lệ.";
                    return false;
                }

                string licJson = Encoding.UTF8.GetString(licBytes);
                dynamic licData = JsonConvert.DeserializeObject(licJson);

                // DateTime.Parse uses the current culture's date formats.
                DateTime expiry = DateTime.Parse((string)licData.ExpiryDate);
                // Only dates are compared, so a license still passes on its expiry day and fails
                // from the next day.
                if (PreciseClockService.Instance.CurrentTime.DateTime.Date > expiry.Date)
                {
                    message = "❌ License đã hết hạn.";
                    return false;
                }

                string thisMachineId = GetComputerId();
                // This is an exact, case-sensitive string match. When the id cannot be read, the
                // local value is UNKNOWN.
                if (((string)licData.MachineId) != thisMachineId)
                {
                    message = "❌ License không hợp lệ cho máy này.";
                    return false;
                }

                message = $"✔️ Tên khách hàng: {licData.CustomerName}\n✔️ Hạn dùng: {expiry:yyyy-MM-dd}";
                return true;
            }
            catch (Exception ex)
            {
                message = "❌ Lỗi xác thực: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the processor id of the first Win32_Processor instance through WMI. It returns
        /// UNKNOWN when no instance exists, the property is null, or the query throws.
        /// </summary>
        public static string GetComputerId()
        {
            try
            {
                var mc = new System.Management.ManagementClass("win32_processor");
                foreach (System.Management.ManagementObject mo in mc.GetInstances())
                {
                    // Returning inside the loop means only the first processor reported counts.
                    return mo.Properties["processorID"]?.Value?.ToString() ?? "UNKNOWN";
                }
            }
            catch { }
            return "UNKNOWN";
        }
    }

    /// <summary>
    /// Adds an XML key import that reads only the Modulus and Exponent children of the root
    /// element. Every other element is skipped, so the imported key is public only.
    /// </summary>
    public static class RSAExtensions
    {
        public static void FromXmlString(this RSA rsa, string xmlString)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(xmlString);

            RSAParameters rsaParams = new RSAParameters();
            foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Modulus":
                        // Each value is base64 text decoded to the big-endian bytes that
                        // RSAParameters expects.
                        rsaParams.Modulus = Convert.FromBase64String(node.InnerText);
                        break;
                    case "Exponent":
                        rsaParams.Exponent = Convert.FromBase64String(node.InnerText);
                        break;
                }
            }

            rsa.ImportParameters(rsaParams);
        }
    }
}
