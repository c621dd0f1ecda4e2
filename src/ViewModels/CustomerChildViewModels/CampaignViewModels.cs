/*
 * Backs a campaign list window. It loads campaigns from the database ordered by Id, lets the user
 * add, edit or delete one, and opens the vouchers window for a chosen campaign. Selecting a row
 * copies its name and note into the two input fields that the add and edit commands read. Each
 * command opens its own short-lived database context, saves, reloads the whole list and clears the
 * inputs, and failures surface as message boxes. The acting staff id comes from the login window's
 * view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lorrovan.Models;
using WebSocketSharp;

namespace Lorrovan.ViewModels.CustomerChildViewModels
{
    class CampaignViewModels : BaseViewModels
    {
        private Campaign _Selected_Campaign_Item;
        public Campaign Selected_Campaign_Item
        {
            get => _Selected_Campaign_Item;
            // Only a non-null selection is copied into the fields, so clearing the selection
            // leaves the name and note to be cleared separately.
            set
            {
                _Selected_Campaign_Item = value;
                OnPropertyChanged("Selected_Campaign_Item");
                if (Selected_Campaign_Item != null)
                {
                    Campaign_Name = Selected_Campaign_Item.Campaign_Name;
                    Campaign_Note = Selected_Campaign_Item.Campaign_Note;
                }
            }
        }
        private ObservableCollection<Campaign> _List_Campaign;
        public ObservableCollection<Campaign> List_Campaign
        {
            get => _List_Campaign;
            set
            {
                _List_Campaign = value;
                OnPropertyChanged("List_Campaign");
            }
        }
        private string _Campaign_Name;
        public string Campaign_Name
        {
            get => _Campaign_Name;
            set
            {
                _Campaign_Name = value;
                OnPropertyChanged("Campaign_Name");
            }
        }
        private string _Campaign_Note;
        public string Campaign_Note
        {
            get => _Campaign_Note;
            set
            {
                _Campaign_Note = value;
                OnPropertyChanged("Campaign_Note");
            }
        }
        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Campaign { get; set; }
        public ICommand Edit_Campaign { get; set; }
        public ICommand Delete_Campaign { get; set; }
        public ICommand Open_Vouchers_In_Campaign { get; set; }
        public CampaignViewModels()
        {
            // The clicked button's Tag carries the campaign Id: Convert.ToInt32 turns a null Tag
            // into 0 and throws on text that is not a number. The Id is set on the vouchers view
            // model before ShowDialog, which blocks until that window closes, so Activate runs
            // only afterwards.
            Open_Vouchers_In_Campaign = new RelayCommand<Button>((p) => true, (p) =>
           {
               Vouchers x = new Vouchers();
               VouchersViewModels xvmd = x.DataContext as VouchersViewModels;
               xvmd.Id_Campaign = Convert.ToInt32(p.Tag);
               x.ShowDialog();
               x.Activate();
           });

            // The context is disposed right after the list is filled, so the loaded Campaign
            // objects stay in memory detached; Edit_Campaign reattaches the selected one to its
            // own context.
            WindowLoaded = new RelayCommand<object>((p) => true, (p) =>
           {
               using (var xContext = new BilliardsDatabaseEntities())
               {
                   ResetInput();
                   List_Campaign = new ObservableCollection<Campaign>(xContext.Campaigns.OrderBy(c => c.Id));
               }
           });

            // Enabled only when both name and note have non-whitespace text; for example, a note
            // of "   " trims to empty and keeps the command disabled.
            Add_Campaign = new RelayCommand<object>((p) =>
            {
                if (Campaign_Name == null || Campaign_Name.ToString().Trim().IsNullOrEmpty()) return false;
                else if (Campaign_Note == null || Campaign_Note.ToString().Trim().IsNullOrEmpty()) return false;
                else return true;
            }, (p) =>
            {
                using (var xContext = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        // The staff id is the signed-in user's: every login window shares one view
                        // model (App.xaml).
                        LoginWindow xwd = new LoginWindow();
                        LoginWindowViewModels xwdvm = xwd.DataContext as LoginWindowViewModels;
                        int Id_Staff = xwdvm.Id_Login;

                        // Created_Dated and Edited_Date take the same clock reading here;
                        // afterwards only Edit_Campaign moves Edited_Date.
                        Campaign xCP = new Campaign()
                        {
                            Campaign_Name = Campaign_Name,
                            Campaign_Note = Campaign_Note,
                            User_Id = Id_Staff,
                            Created_Dated = PreciseClockService.Instance.CurrentTime.DateTime,
                            Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime
                        };

                        xContext.Campaigns.Add(xCP);
                        xContext.Entry(xCP).State = EntityState.Added;
                        xContext.SaveChanges();

                        // The list is rebuilt from the database instead of appending xCP, so it
                        // shows the row as saved. Inputs clear only after a successful save, so a
                        // failed save keeps the typed text for another try.
                        List_Campaign = new ObservableCollection<Campaign>(xContext.Campaigns.OrderBy(c => c.Id));
                        ResetInput();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            });

            // Same text checks as Add_Campaign, plus a required selection, because the edit writes
            // into the selected object.
            Edit_Campaign = new RelayCommand<object>((p) =>
            {
                if (Campaign_Name == null || Campaign_Name.ToString().Trim().IsNullOrEmpty()) return false;
                else if (Campaign_Note == null || Campaign_Note.ToString().Trim().IsNullOrEmpty()) return false;
                else if (Selected_Campaign_Item == null) return false;
                else return true;
            }, (p) =>
            {
                using (var xContext = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        LoginWindow xwd = new LoginWindow();
                        LoginWindowViewModels xwdvm = xwd.DataContext as LoginWindowViewModels;
                        int Id_Staff = xwdvm.Id_Login;

                        // User_Id is overwritten with the editor's id, and Created_Dated is left
                        // as it was.
                        Selected_Campaign_Item.Campaign_Name = Campaign_Name;
                        Selected_Campaign_Item.Campaign_Note = Campaign_Note;
                        Selected_Campaign_Item.User_Id = Id_Staff;
                        Selected_Campaign_Item.Edited_Date = PreciseClockService.Instance.CurrentTime.DateTime;

                        // Marking the state Modified attaches the detached object to this new
                        // context and flags every property as changed, so the whole row is
                        // written, not just the edited fields.
                        xContext.Entry(Selected_Campaign_Item).State = EntityState.Modified;
                        xContext.SaveChanges();

                        List_Campaign = new ObservableCollection<Campaign>(xContext.Campaigns.OrderBy(c => c.Id));
                        ResetInput();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            });

            // The button's Tag must hold the campaign Id; the command is enabled for any non-null
            // button.
            Delete_Campaign = new RelayCommand<Button>((p) =>
            {
                if (p == null) return false;
                else return true;
            }, (p) =>
            {
                using (var xContext = new BilliardsDatabaseEntities())
                {
                    try
                    {
                        LoginWindow xwd = new LoginWindow();
                        LoginWindowViewModels xwdvm = xwd.DataContext as LoginWindowViewModels;
                        int? Id_Staff = xwdvm.Id_Login;
                        // The signed-in user is looked up in this context to check the role; if no
                        // user matches, the command ends with no message.
                        var xuser = xContext.Users.Where(c => c.Id == Id_Staff).SingleOrDefault();

                        if (xuser != null)
                        {
                            // Only Role values 1 and 2 may delete; any other role gets a refusal
                            // message.
                            if (xuser.Role == 1 || xuser.Role == 2)
                            {
                                // Yes/No confirmation before anything is removed.
                                MessageBoxResult Mess_rs = MessageBox.Show("Bạn Chắc Chắn Xóa Chiến Dịch Này Chứ ?", "Thông Báo !", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                                if (Mess_rs == MessageBoxResult.Yes)
                                {
                                    int Campaign_Id = Convert.ToInt32(p.Tag);
                                    // The campaign is fetched again by Id rather than taken from
                                    // the selection, so a row that is already gone is reported by
                                    // message instead of being removed.
                                    Campaign xCP = xContext.Campaigns.Where(c => c.Id == Campaign_Id).SingleOrDefault();
                                    if (xCP != null)
                                    {
                                        xContext.Campaigns.Remove(xCP);
                                        xContext.SaveChanges();

                                        List_Campaign = new ObservableCollection<Campaign>(xContext.Campaigns.OrderBy(c => c.Id));
                                        ResetInput();
                                    }
                                    else
                                    {
                                        MessageBox.Show("Chiến Dịch Này Không Còn Tồn Tại !");
                                    }
                                }
                                else
                                {
                                    // Declining still clears the inputs and the selection.
                                    ResetInput();
                                }
                            }
                            else
                            {
                                MessageBox.Show("Bạn không có quyền này !");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }

            });

        }

        /// <summary>
        /// Runs after each load, successful add, edit or delete, and declined delete. The fields
        /// are cleared first, and the selection setter ignores null, so nothing is copied back into
        /// them.
        /// </summary>
        public void ResetInput()
        {
            Campaign_Name = null;
            Campaign_Note = null;
            Selected_Campaign_Item = null;
        }
    }
}
