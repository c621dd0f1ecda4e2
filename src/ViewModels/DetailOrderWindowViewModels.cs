/*
 * Lists the order lines of one game. When the WindowLoaded command runs with Id_Game set, it
 * rebuilds List_Output_Orders from that game's Ouput_Orders rows. Each row is numbered from 1 and
 * gets a customer name when it has a customer.
 */
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class DetailOrderWindowViewModels : BaseViewModels
    {
        /// <summary>
        /// Null means no game is chosen; the load command then leaves the list untouched.
        /// </summary>
        private int? _Id_Game;
        public int? Id_Game
        {
            get { return _Id_Game; }
            set { _Id_Game = value; OnPropertyChanged(); }
        }
        public ICommand WindowLoaded { get; set; }

        private ObservableCollection<Cus_Ouput_Orders> _List_Output_Orders;
        public ObservableCollection<Cus_Ouput_Orders> List_Output_Orders
        {
            get { return _List_Output_Orders; }
            set { _List_Output_Orders = value; OnPropertyChanged(); }
        }
        public DetailOrderWindowViewModels()
        {
            // CanExecute is always true, so Id_Game must be assigned before the view fires this
            // command or nothing loads.
            WindowLoaded = new RelayCommand<Object>((p) => { return true; }, (p) =>
            {
                if (Id_Game != null)
                {
                    // A new collection replaces the old one, so repeated loads don't pile up rows,
                    // and the setter notifies the view to rebind.
                    List_Output_Orders = new ObservableCollection<Cus_Ouput_Orders>();
                    int number = 0;
                    using (var db = new BilliardsDatabaseEntities())
                    {
                        // Wrapping the query in a collection runs it while the context is still
                        // open; the database's row order sets each row's Stt.
                        ObservableCollection<Ouput_Orders> List_OutPut_Order = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == Id_Game));
                        foreach (Ouput_Orders Output_Order_Item in List_OutPut_Order)
                        {
                            number++;
                            Cus_Ouput_Orders Cus_OutPut_Order_Item = new Cus_Ouput_Orders();

                            // Stt is a 1-based row position, e.g. the third row read gets 3.
                            Cus_OutPut_Order_Item.Stt = number;
                            Cus_OutPut_Order_Item.Output_Order = Output_Order_Item;

                            // The name lookup runs only when Id_Customer's text form is non-empty;
                            // otherwise Customer_Name stays null.
                            if (!string.IsNullOrEmpty(Output_Order_Item.Id_Customer.ToString()))
                            {
                                Cus_OutPut_Order_Item.Customer_Name = db.Customers.Where(c => c.Id == Output_Order_Item.Id_Customer).SingleOrDefault().Real_Name;
                            }
                            else
                                Cus_OutPut_Order_Item.Customer_Name = null;

                            List_Output_Orders.Add(Cus_OutPut_Order_Item);
                        }
                    }
                }
            });
        }
    }
}
