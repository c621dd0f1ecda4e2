/*
 * Backs a window that manages one customer's card purchases. The customer is chosen by
 * Id_Customer, which must be set before the WindowLoaded command runs. Loading reads the
 * customer's title, the cards on offer, the training cards and the customer's purchases from the
 * shared DataProvider context. It then wraps each purchase with its card, and for type 100 with
 * its training card, into numbered rows. The add, edit and delete commands write through that same
 * context and rebuild the lists with Reload_Customer_Cards. The selection setters keep a purchase
 * row and a training card from being selected together.
 */
using Lorrovan.ViewModels;
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Lorrovan.ViewModels.CustomerChildViewModels;
namespace Lorrovan.ViewModels.CustomerChildViewModels
{
    /// <summary>
    /// Each settable property raises OnPropertyChanged with its own name so bound controls refresh.
    /// Lists are replaced with new collections rather than edited, and that assignment notifies the
    /// binding through the property.
    /// </summary>
    class DetailCustomerViewModels : BaseViewModels
    {
        private Training_Cards _Selected_Training_Card;
        public Training_Cards Selected_Training_Card
        {
            get { return _Selected_Training_Card; }
            // A non-null training card clears the selected purchase row, while null clears
            // nothing. With the row setter below, only one of the two stays selected. The chain
            // stops because each setter passes only null to the other.
            set { _Selected_Training_Card = value; OnPropertyChanged("Selected_Training_Card"); if (value != null) Selected_Cus_Customer_Buy_Card_Item = null; }
        }
        /// <summary>
        /// Training cards offered for sale are those whose Active_Card is 0 or null. They are
        /// loaded in WindowLoaded and not refreshed by Reload_Customer_Cards.
        /// </summary>
        private ObservableCollection<Training_Cards> _List_Training_Cards;
        public ObservableCollection<Training_Cards> List_Training_Cards { get => _List_Training_Cards; set { _List_Training_Cards = value; OnPropertyChanged("List_Training_Cards"); } }
        private ObservableCollection<Cus_Customer_Buy_Cards> _List_Cus_Customer_Buy_Cards;
        /// <summary>
        /// Display rows for the customer's purchases, one per entry of List_Customer_Buy_Cards and
        /// in the same order. Each row carries a 1-based Stt, the purchase, its Customer_Cards
        /// match and, for Type_Card 100, its Training_Cards match.
        /// </summary>
        public ObservableCollection<Cus_Customer_Buy_Cards> List_Cus_Customer_Buy_Cards
        {
            get => _List_Cus_Customer_Buy_Cards;
            set
            {
                _List_Cus_Customer_Buy_Cards = value;
                OnPropertyChanged("List_Cus_Customer_Buy_Cards");
            }
        }

        private Cus_Customer_Buy_Cards _Selected_Cus_Customer_Buy_Card_Item;
        public Cus_Customer_Buy_Cards Selected_Cus_Customer_Buy_Card_Item
        {
            get => _Selected_Cus_Customer_Buy_Card_Item;
            set
            {
                _Selected_Cus_Customer_Buy_Card_Item = value;
                OnPropertyChanged("Selected_Cus_Customer_Buy_Card_Item");
                // Choosing a row loads it into the editor: its card becomes the selected card, its
                // expiry fills Exp_Date, and the training card selection is cleared. The cast
                // needs the purchase's Exp_Date to hold a value. Clearing the row to null leaves
                // those fields unchanged.
                if (Selected_Cus_Customer_Buy_Card_Item != null)
                {
                    Selected_Customer_Card_Item = Selected_Cus_Customer_Buy_Card_Item.Customer_Cards;
                    Exp_Date = (DateTime)Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Exp_Date;
                    Selected_Training_Card = null;
                }
            }
        }
        /// <summary>
        /// Plain property without change notification. Every query filters on it, so it must be
        /// assigned before WindowLoaded executes.
        /// </summary>
        public int Id_Customer { get; set; }
        private Customer_Cards _Selected_Customer_Card_Item;
        public Customer_Cards Selected_Customer_Card_Item { get => _Selected_Customer_Card_Item; set { _Selected_Customer_Card_Item = value; OnPropertyChanged("Selected_Customer_Card_Item"); } }
        private Customer_Buy_Cards _Selected_Customer_Buy_Card_Item;
        public Customer_Buy_Cards Selected_Customer_Buy_Card_Item { get => _Selected_Customer_Buy_Card_Item; set { _Selected_Customer_Buy_Card_Item = value; OnPropertyChanged("Selected_Customer_Buy_Card_Item"); } }
        private string _Title_Customer;
        public string Title_Customer { get => _Title_Customer; set { _Title_Customer = value; OnPropertyChanged("Title_Customer"); } }
        private DateTime _Exp_Date;
        /// <summary>
        /// Expiry used for new purchases and edits. It is reset to the current clock time on load
        /// and on each reload, and overwritten when a purchase row is selected.
        /// </summary>
        public DateTime Exp_Date { get => _Exp_Date; set { _Exp_Date = value; OnPropertyChanged("Exp_Date"); } } 
        private ObservableCollection<Customer_Cards> _List_Customer_Cards;
        public ObservableCollection<Customer_Cards> List_Customer_Cards { get => _List_Customer_Cards; set { _List_Customer_Cards = value; OnPropertyChanged("List_Customer_Cards"); } }
        private ObservableCollection<Customer_Buy_Cards> _List_Customer_Buy_Cards;
        public ObservableCollection<Customer_Buy_Cards> List_Customer_Buy_Cards { get => _List_Customer_Buy_Cards; set { _List_Customer_Buy_Cards = value; OnPropertyChanged("List_Customer_Buy_Cards"); } }
        public System.Windows.Input.ICommand WindowLoaded { get; set; }
        public System.Windows.Input.ICommand Add_Customer_Cards { get; set; }
        public System.Windows.Input.ICommand Edit_Customer_Cards { get; set; }
        public System.Windows.Input.ICommand Delete_Customer_Cards { get; set; }
        public DetailCustomerViewModels()
        {
            // CanExecute always returns true, and the body loads everything the window shows. Any
            // exception is caught and ignored, so lists assigned before the failure stay and the
            // rest keep their previous values.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) => 
            {
                try
                {
                    // Loading uses the shared DataProvider context rather than a new one. The
                    // loaded entities therefore stay tracked by it, which the commands rely on
                    // when they call SaveChanges there.
                    BilliardsDatabaseEntities data = DataProvider.Ins.Data;
                    {
                        // SingleOrDefault yields null when no customer has this Id, and then the
                        // title stays as it was.
                        var temp_Customer = data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                        if (temp_Customer != null)
                        {
                            Title_Customer = "QL Thẻ Tập KH : " + temp_Customer.Real_Name + " (" + temp_Customer.Id.ToString() + ")";
                        }
                        Exp_Date = PreciseClockService.Instance.CurrentTime.DateTime;

                        // The cards on offer exclude rows whose Type_Card is 1. Purchases come
                        // newest-updated first, which fixes the Stt numbering below.
                        List_Customer_Cards = new ObservableCollection<Customer_Cards>(data.Customer_Cards.Where(c => c.Type_Card != 1));
                        List_Customer_Buy_Cards = new ObservableCollection<Customer_Buy_Cards>(data.Customer_Buy_Cards.Where(c => c.Id_Customer == Id_Customer).OrderByDescending(c => c.Updated_Date));
                        List_Training_Cards = new ObservableCollection<Training_Cards>(data.Training_Cards.Where(c => c.Active_Card == 0 || c.Active_Card == null));

                        // i is incremented before use, so numbering starts at 1. Purchases updated
                        // at 10:00, 9:00 and 8:00 become rows 1, 2 and 3.
                        int i = 0;
                        List_Cus_Customer_Buy_Cards = new ObservableCollection<Cus_Customer_Buy_Cards>();
                        foreach (var item in List_Customer_Buy_Cards)
                        {
                            i++;
                            Cus_Customer_Buy_Cards temp_Child = new Cus_Customer_Buy_Cards();
                            temp_Child.Stt = i;
                            temp_Child.Customer_Buy_Cards = item;
                            // Id_Card is looked up in Customer_Cards for every purchase, training
                            // purchases included; for those, the training match is stored
                            // separately below.
                            var temp_Card = data.Customer_Cards.Where(c => c.Id == item.Id_Card).SingleOrDefault();
                            temp_Child.Customer_Cards = temp_Card;
                            if (item.Type_Card == 100)
                            {
                                var temp_Train = data.Training_Cards.Where(c => c.Id == item.Id_Card).FirstOrDefault();
                                temp_Child.Training_Cards = temp_Train;
                            }
                            List_Cus_Customer_Buy_Cards.Add(temp_Child);
                        }
                    }
                }
                catch (Exception)
                {

                }

            });

            // Enabled only when a card or a training card is chosen and the logged-in user passes
            // the role check.
            Add_Customer_Cards = new RelayCommand<object>((p) =>
            {
                if (Selected_Customer_Card_Item == null && Selected_Training_Card == null)
                    return false;
                try
                {
                    // The staff id is the Id_Login of the view model every login window shares
                    // (App.xaml). Only users with Role 1 or 2 may add. An unknown user or any
                    // exception disables the command.
                    var loginWindowModel = System.Windows.Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;
                    int? Id_Staff = loginWindowModel.Id_Login;
                    // A short-lived context is opened and disposed for each check, separate from
                    // the shared one used for loading and writing.
                    using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                    {
                        var account = data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (account != null)
                        {
                            if (account.Role == 1 || account.Role == 2)
                            {
                                return true;
                            }
                            else return false;
                        }
                        else return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }, (p) =>
            {
                // A selected training card takes precedence. With none selected, the purchase
                // copies the chosen card's type and amounts. A card with Total_Money_Card 500 and
                // Real_Price_Card 450 starts with 500 as both total and current balance and
                // records 450 as paid.
                if (Selected_Training_Card == null)
                {
                    Customer_Buy_Cards temp_Buy_Card = new Customer_Buy_Cards();
                    temp_Buy_Card.Id_Customer = Id_Customer;
                    temp_Buy_Card.Id_Card = Selected_Customer_Card_Item.Id;
                    temp_Buy_Card.Type_Card = Selected_Customer_Card_Item.Type_Card;
                    temp_Buy_Card.Buy_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    temp_Buy_Card.Exp_Date = Exp_Date;
                    temp_Buy_Card.Total_Card_Money = Selected_Customer_Card_Item.Total_Money_Card;
                    temp_Buy_Card.Current_Money_Card = Selected_Customer_Card_Item.Total_Money_Card;
                    temp_Buy_Card.Total_Payment_Card = Selected_Customer_Card_Item.Real_Price_Card;
                    temp_Buy_Card.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    // Writes go through the shared DataProvider context, the one the lists are
                    // loaded from. Reload_Customer_Cards reads from the same shared context, so it
                    // sees this change.
                    DataProvider.Ins.Data.Customer_Buy_Cards.Add(temp_Buy_Card);
                    DataProvider.Ins.Data.SaveChanges();
                }
                else
                {
                    // Training purchases are tagged Type_Card 100, the value the loaders use to
                    // fetch the Training_Cards match. All three amounts take Training_Minutes, so
                    // a 600-minute card records 600 for total, balance and payment.
                    Customer_Buy_Cards temp_Buy_Card = new Customer_Buy_Cards();
                    temp_Buy_Card.Id_Customer = Id_Customer;
                    temp_Buy_Card.Id_Card = Selected_Training_Card.Id;
                    temp_Buy_Card.Type_Card = 100;
                    temp_Buy_Card.Buy_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    temp_Buy_Card.Exp_Date = Exp_Date;
                    temp_Buy_Card.Total_Card_Money = Selected_Training_Card.Training_Minutes;
                    temp_Buy_Card.Current_Money_Card = Selected_Training_Card.Training_Minutes;
                    temp_Buy_Card.Total_Payment_Card = Selected_Training_Card.Training_Minutes;
                    temp_Buy_Card.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    DataProvider.Ins.Data.Customer_Buy_Cards.Add(temp_Buy_Card);
                    DataProvider.Ins.Data.SaveChanges();
                }
                // Runs after either branch, rebuilding the lists from the shared context and
                // resetting the expiry and the selected card.
                Reload_Customer_Cards();
            });

            Edit_Customer_Cards = new RelayCommand<object>((p) =>
            {
                // Editing needs a purchase row plus a card or training card. The role check that
                // follows matches the one on Add.
                if (Selected_Cus_Customer_Buy_Card_Item == null)
                    return false;
                if (Selected_Customer_Card_Item == null && Selected_Training_Card == null)
                    return false;
                try
                {
                    var loginWindowModel = System.Windows.Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;
                    int? Id_Staff = loginWindowModel.Id_Login;
                    using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                    {
                        var account = data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (account != null)
                        {
                            if (account.Role == 1 || account.Role == 2)
                            {
                                return true;
                            }
                            else return false;
                        }
                        else return false;
                    }
                }
                catch
                {
                    return false;
                }
            }, (p) =>
            {
                if (Selected_Cus_Customer_Buy_Card_Item != null)
                {
                    // Without a training card, the row takes the chosen card's Id and type, the
                    // current Exp_Date and a fresh Updated_Date, then it is saved and the lists
                    // reload.
                    if(Selected_Training_Card==null)
                    {
                        // Editing changes the tracked entity in place. SaveChanges on the shared
                        // context persists it because the row was loaded from that context.
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Id_Card = Selected_Customer_Card_Item.Id;
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Type_Card = Selected_Customer_Card_Item.Type_Card;
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Exp_Date = Exp_Date;
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                        DataProvider.Ins.Data.SaveChanges();
                        Reload_Customer_Cards();
                    }
                    else
                    {
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Id_Card = Selected_Customer_Card_Item.Id;
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Exp_Date = Exp_Date;
                        Selected_Cus_Customer_Buy_Card_Item.Customer_Buy_Cards.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    }
                }
            });

            Delete_Customer_Cards = new RelayCommand<object>((p) =>
            {
                // Delete is enabled by a non-null parameter rather than by a selection. The
                // parameter is the Button that invoked the command, and its Tag holds the purchase
                // Id.
                if (p == null)
                    return false;
                try
                {
                    var loginWindowModel = System.Windows.Application.Current.Resources["Login_ViewModel"] as LoginWindowViewModels;
                    int? Id_Staff = loginWindowModel.Id_Login;
                    using (BilliardsDatabaseEntities data = new BilliardsDatabaseEntities())
                    {
                        var account = data.Users.Where(c => c.Id == Id_Staff).FirstOrDefault();
                        if (account != null)
                        {
                            if (account.Role == 1 || account.Role == 2)
                            {
                                return true;
                            }
                            else return false;
                        }
                        else return false;
                    }
                }
                catch
                {
                    return false;
                }
            }, (p) =>
            {
                // Convert.ToInt32 accepts an int or a numeric string in Tag. A purchase that is
                // not found is skipped, but the lists reload either way.
                int Id_Customer_Buy_Cards = Convert.ToInt32((p as System.Windows.Controls.Button).Tag);
                var Customer_Buy_Card = DataProvider.Ins.Data.Customer_Buy_Cards.Where(c => c.Id == Id_Customer_Buy_Cards).SingleOrDefault();
                if(Customer_Buy_Card!=null)
                {
                    DataProvider.Ins.Data.Customer_Buy_Cards.Remove(Customer_Buy_Card);
                    DataProvider.Ins.Data.SaveChanges();
                }
                Reload_Customer_Cards();
            });
        }

        /// <summary>
        /// Rebuilds the title, the card list and the purchase rows from the shared context,
        /// repeating WindowLoaded's steps except for the training card list. It clears the selected
        /// card and purchase entity but leaves the selected row and training card as they are. Only
        /// the title lookup is inside a try, so an exception in the list queries reaches the
        /// calling command.
        /// </summary>
        private void Reload_Customer_Cards()
        {
            Selected_Customer_Card_Item = null;
            Selected_Customer_Buy_Card_Item = null;
            try
            {
                var temp_Customer = DataProvider.Ins.Data.Customers.Where(c => c.Id == Id_Customer).SingleOrDefault();
                if (temp_Customer != null)
                {
                    Title_Customer = "QL Thẻ Tập KH : " + temp_Customer.Real_Name + " (" + temp_Customer.Id.ToString() + ")";
                }
            }
            catch (Exception)
            {

            }
            Selected_Customer_Card_Item = null;
            Selected_Customer_Buy_Card_Item = null;
            Exp_Date = PreciseClockService.Instance.CurrentTime.DateTime;

            List_Customer_Cards = new ObservableCollection<Customer_Cards>(DataProvider.Ins.Data.Customer_Cards.Where(c => c.Type_Card != 1));
            // Sorted newest-updated first, as in WindowLoaded, so Stt numbers agree after each
            // change.
            List_Customer_Buy_Cards = new ObservableCollection<Customer_Buy_Cards>(DataProvider.Ins.Data.Customer_Buy_Cards.Where(c => c.Id_Customer == Id_Customer).OrderByDescending(c => c.Updated_Date));

            int i = 0;
            List_Cus_Customer_Buy_Cards = new ObservableCollection<Cus_Customer_Buy_Cards>();
            foreach (var item in List_Customer_Buy_Cards)
            {
                i++;
                Cus_Customer_Buy_Cards temp_Child = new Cus_Customer_Buy_Cards();
                temp_Child.Stt = i;
                temp_Child.Customer_Buy_Cards = item;
                var temp_Card = DataProvider.Ins.Data.Customer_Cards.Where(c => c.Id == item.Id_Card).SingleOrDefault();
                temp_Child.Customer_Cards = temp_Card;
                // Type 100 rows also get their Training_Cards match, and FirstOrDefault takes the
                // first one when several share the Id.
                if (item.Type_Card == 100)
                {
                    var temp_Train = DataProvider.Ins.Data.Training_Cards.Where(c => c.Id == item.Id_Card).FirstOrDefault();
                    temp_Child.Training_Cards = temp_Train;
                }
                List_Cus_Customer_Buy_Cards.Add(temp_Child);
            }
        }
    }
    /// <summary>
    /// Plain data holder pairing an integer id with a name, with no behavior.
    /// </summary>
    class Vouchers_Type
    {
        public int Id_Tpe { get; set; }
        public string Name_Type { get; set; }
    }
    /// <summary>
    /// Same shape as Vouchers_Type: an integer id and a name with no behavior.
    /// </summary>
    class Vouchers_Class
    {
        public int Id_Class { get; set; }
        public string Name_Class { get; set; }
    }
}
