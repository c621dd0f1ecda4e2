/*
 * Backs a password dialog that confirms deleting one record. PasswordBox_Changed copies the typed
 * password into Password, and Delete_Game_Command uses it later. The delete hashes the password
 * with SHA-256 and compares it with the digest of a fixed string. On a match it removes the row
 * whose Id equals Id_Game from Game_Orders or Ouput_Orders, chosen by Is_Product, saves, and
 * closes the window.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        private delegate void UpdateUiTextDelegate(Int32 Id_Table, bool Type);
    }
    class InputPasswordWindowVM : BaseViewModels
    {
        private string _Password;
        /// <summary>
        /// Id of the row to remove, looked up in whichever table Is_Product selects.
        /// </summary>
        private int _Id_Game;
        /// <summary>
        /// False targets Game_Orders and true targets Ouput_Orders.
        /// </summary>
        private bool _Is_Product;

        public Int32 Id_Game
        {
            get => _Id_Game;
            set
            {
                _Id_Game = value;
                OnPropertyChanged(nameof(Id_Game));
            }
        }

        public Boolean Is_Product
        {
            get => _Is_Product;
            set
            {
                _Is_Product = value;
                OnPropertyChanged(nameof(Is_Product));
            }
        }

        public string Password
        {
            get => _Password;
            set
            {
                _Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public ICommand PasswordBox_Changed { get; set; }
        public ICommand Delete_Game_Command { get; set; }

        public InputPasswordWindowVM()
        {
            // PasswordBox.Password is not a bindable dependency property, so the text is pushed
            // into Password on each change instead.
            PasswordBox_Changed = new RelayCommand<PasswordBox>((p) => { return true; }, (p) =>
            {
                Password = p.Password;
            });

            // Disabled until a password is entered and the window is passed as the parameter, so
            // the execute body can call p.Close() without a null check.
            Delete_Game_Command = new RelayCommand<Window>((p) =>
            {
                if (string.IsNullOrEmpty(Password))
                {
                    return false;
                }
                if (p == null)
                {
                    return false;
                }
                return true;

            }, (p) =>
            {
                
                try
                {
                    var account = DataProvider.Ins.Data.Server_Accounts.FirstOrDefault().Account_Password;
                    // Password is replaced by its hex digest here, so the comparison below is
                    // digest against digest.
                    Password = Sha256Encode(Password);
                    
                    if (Password == Sha256Encode("ADMIN_PASSWORD_PLACEHOLDER"))
                    {
                        if (Is_Product == false)
                        {
                            // SingleOrDefault throws if two rows share the Id, and the catch below
                            // then shows that exception's message.
                            var Game_Order = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Id_Game).SingleOrDefault();
                            if (Game_Order != null)
                            {
                                DataProvider.Ins.Data.Game_Orders.Remove(Game_Order);
                                DataProvider.Ins.Data.SaveChanges();
                            }
                        }
                        else
                        {
                            var Game_Output = DataProvider.Ins.Data.Ouput_Orders.Where(c => c.Id == Id_Game).SingleOrDefault();
                            if (Game_Output != null)
                            {
                                DataProvider.Ins.Data.Ouput_Orders.Remove(Game_Output);
                                DataProvider.Ins.Data.SaveChanges();
                            }
                        }
                                        

                        // The window closes only after a match, so on a wrong password the dialog
                        // stays open.
                        p.Close();
                    }
                    else
                    {
                        MessageBox.Show("Sai mật khẩu !");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
            });
        }

        /// <summary>
        /// Builds lowercase hex, two characters per byte via "x2", so a 32-byte digest gives 64
        /// characters, and byte 10 becomes "0a".
        /// </summary>
        public string Sha256Encode(string str)
        {
            using (SHA256 hash = SHA256.Create())
            {
                var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(str));
                var sb = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }

}
