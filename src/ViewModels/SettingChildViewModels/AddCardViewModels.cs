/*
 * Backs a screen for maintaining customer cards. WindowLoaded builds a fixed list of three card
 * types and loads every Customer_Cards row from the shared DataProvider context. Picking a row
 * copies its values into the bound form fields. Add, Edit and Delete read those form fields, write
 * through the same context with SaveChanges, and then call Reset_Card_Form, which reloads the list
 * and clears the form. The form fields are therefore shared state between selection and the
 * commands, and Edit and Delete act on whatever card is still selected when they run. Type
 * matching uses List_Type_Cards, so that list must be filled before a card is selected, or the
 * Where call has no source.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    /// <summary>
    /// Pairs the number stored in Customer_Cards.Type_Card with a display name. Instances exist
    /// only in the list WindowLoaded builds, so a card is matched to its type by Id_Type, not by
    /// reference.
    /// </summary>
    internal class Type_Cards
    {
        public string Name_Type { set; get; }
        public int Id_Type { set; get; }
    }

    internal class AddCardViewModels : BaseViewModels
    {
        private Customer_Cards _Selected_Customer_Card_Item;

        /// <summary>
        /// Setting a card copies its name, discounts and amounts into the form fields, converting
        /// each numeric value to int, and selects the type whose Id_Type equals the card's
        /// Type_Card. Setting null, as Reset_Card_Form does, only raises the change and leaves the
        /// form fields as they are.
        /// </summary>
        public Customer_Cards Selected_Customer_Card_Item
        {
            get { return _Selected_Customer_Card_Item; }
            set
            {
                _Selected_Customer_Card_Item = value;
                OnPropertyChanged("Selected_Customer_Card_Item");

                if (Selected_Customer_Card_Item != null)
                {
                    Name_Card = Selected_Customer_Card_Item.Name_Card;
                    Discount_Game = Convert.ToInt32(Selected_Customer_Card_Item.Discount_Game);
                    Discount_Product = Convert.ToInt32(Selected_Customer_Card_Item.Discount_Product);
                    Total_Money_Card = Convert.ToInt32(Selected_Customer_Card_Item.Total_Money_Card);
                    Class_Money_Card = Convert.ToInt32(Selected_Customer_Card_Item.Class_Money_Card);
                    Real_Price_Card = Convert.ToInt32(Selected_Customer_Card_Item.Real_Price_Card);

                    // SingleOrDefault gives null when no type has that id, for example a card
                    // stored with Type_Card 4; the previous type selection is then kept rather
                    // than cleared.
                    var temp = List_Type_Cards.Where(c => c.Id_Type == Selected_Customer_Card_Item.Type_Card).SingleOrDefault();
                    if (temp != null)
                    {
                        Selected_Type_Card_Item = temp;
                    }
                }
            }
        }

        private ObservableCollection<Customer_Cards> _List_Customer_Cards;

        public ObservableCollection<Customer_Cards> List_Customer_Cards
        {
            get { return _List_Customer_Cards; }
            set
            {
                _List_Customer_Cards = value;
                OnPropertyChanged("List_Customer_Cards");
            }
        }

        private ObservableCollection<Type_Cards> _List_Type_Cards;

        public ObservableCollection<Type_Cards> List_Type_Cards
        {
            get { return _List_Type_Cards; }
            set
            {
                _List_Type_Cards = value;
                OnPropertyChanged("List_Type_Cards");
            }
        }

        private Type_Cards _Selected_Type_Card_Item;

        /// <summary>
        /// Required by both Add and Edit; its Id_Type is the value written to the card's Type_Card.
        /// </summary>
        public Type_Cards Selected_Type_Card_Item
        {
            get { return _Selected_Type_Card_Item; }
            set
            {
                _Selected_Type_Card_Item = value;
                OnPropertyChanged("Selected_Type_Card_Item");
            }
        }

        private string _Name_Card;

        public string Name_Card
        {
            get { return _Name_Card; }
            set
            {
                _Name_Card = value;
                OnPropertyChanged("Name_Card");
            }
        }

        private int _Discount_Game;

        public int Discount_Game
        {
            get { return _Discount_Game; }
            set
            {
                _Discount_Game = value;
                OnPropertyChanged("Discount_Game");
            }
        }

        private int _Discount_Product;

        public int Discount_Product
        {
            get { return _Discount_Product; }
            set
            {
                _Discount_Product = value;
                OnPropertyChanged("Discount_Product");
            }
        }

        private int _Class_Money_Card;

        public int Class_Money_Card
        {
            get { return _Class_Money_Card; }
            set
            {
                _Class_Money_Card = value;
                OnPropertyChanged("Class_Money_Card");
            }
        }


        private int _Total_Money_Card;

        public int Total_Money_Card
        {
            get { return _Total_Money_Card; }
            set
            {
                _Total_Money_Card = value;
                OnPropertyChanged("Total_Money_Card");
            }
        }
        private int _Real_Price_Card;

        public int Real_Price_Card
        {
            get { return _Real_Price_Card; }
            set
            {
                _Real_Price_Card = value;
                OnPropertyChanged("Real_Price_Card");
            }
        }


        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Cards_Command { get; set; }
        public ICommand Edit_Cards_Command { get; set; }
        public ICommand Delete_Cards_Command { get; set; }


        /// <summary>
        /// Plain auto-property, so WindowLoaded assigns it without raising a change notification.
        /// </summary>
        public string Discount_Title { get; set; }

        public AddCardViewModels()
        {
            // Runs on each window load. It rebuilds the three types with ids 1, 2 and 3 and
            // reloads all cards. Replacing List_Type_Cards creates new instances, so an earlier
            // Selected_Type_Card_Item no longer equals any entry.
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                this.Discount_Title = "Quản Lý Thẻ / Hạng Khách Hàng";

                Type_Cards card_1 = new Type_Cards { Id_Type = 1, Name_Type = "Thẻ VIP" };
                Type_Cards card_2 = new Type_Cards { Id_Type = 2, Name_Type = "Thẻ Tập" };
                Type_Cards card_3 = new Type_Cards { Id_Type = 3, Name_Type = "Thẻ Tiền" };
                List_Type_Cards = new ObservableCollection<Type_Cards>();
                List_Type_Cards.Add(card_1);
                List_Type_Cards.Add(card_2);
                List_Type_Cards.Add(card_3);
                this.List_Customer_Cards = new ObservableCollection<Customer_Cards>(DataProvider.Ins.Data.Customer_Cards);
            });

            // Enabled when a type is chosen and Name_Card is non-empty; the discounts and amounts
            // may stay at 0. The new card takes every form value, its Type_Card from the selected
            // type's id and Created_Date from PreciseClockService. It is then saved, and the form
            // is reset so the reloaded list includes it.
            Add_Cards_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Type_Card_Item == null)
                    return false;

                if (String.IsNullOrEmpty(Name_Card) )
                {
                    return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    var card = new Customer_Cards();
                    card.Name_Card = Name_Card;
                    card.Discount_Game = Discount_Game;
                    card.Discount_Product = Discount_Product;
                    card.Type_Card = Selected_Type_Card_Item.Id_Type;
                    card.Total_Money_Card = Total_Money_Card;
                    card.Class_Money_Card = Class_Money_Card;
                    card.Created_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    card.Real_Price_Card = Real_Price_Card;
                    DataProvider.Ins.Data.Customer_Cards.Add(card);
                    DataProvider.Ins.Data.SaveChanges();
                    Reset_Card_Form();

                }
                catch (Exception Exp)
                {
                    // Any failure in building or saving shows the exception message.
                    // Reset_Card_Form is skipped, so the form keeps what was typed.
                    MessageBox.Show("Có lỗi trong quá trình tạo thẻ : " + Exp.Message);
                }
                
            });

            // Also needs a selected card. Writes the form values onto that card, stamps
            // Updated_Date instead of Created_Date and saves, so no new row is created.
            Edit_Cards_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Customer_Card_Item == null)
                    return false;

                if (Selected_Type_Card_Item == null)
                    return false;

                if (String.IsNullOrEmpty(Name_Card) )
                {
                    return false;
                }
                return true;
            }, (p) =>
            {
                try
                {
                    Selected_Customer_Card_Item.Name_Card = Name_Card;
                    Selected_Customer_Card_Item.Discount_Game = Discount_Game;
                    Selected_Customer_Card_Item.Discount_Product = Discount_Product;
                    Selected_Customer_Card_Item.Type_Card = Selected_Type_Card_Item.Id_Type;
                    Selected_Customer_Card_Item.Total_Money_Card = Total_Money_Card;
                    Selected_Customer_Card_Item.Class_Money_Card = Class_Money_Card;
                    Selected_Customer_Card_Item.Updated_Date = PreciseClockService.Instance.CurrentTime.DateTime;
                    Selected_Customer_Card_Item.Real_Price_Card = Real_Price_Card;
                    // SaveChanges alone is enough here, because a card picked from
                    // List_Customer_Cards was loaded through this same context and its property
                    // changes are tracked there.
                    DataProvider.Ins.Data.SaveChanges();
                    Reset_Card_Form();

                }
                catch (Exception Exp)
                {
                    MessageBox.Show("Có lỗi trong quá trình tạo thẻ : " + Exp.Message);
                }
            });

            // Enabled for any selected card; on success it resets the form the same way Add and
            // Edit do.
            Delete_Cards_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Customer_Card_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                try
                {
                    // If SaveChanges fails, the entity is set back to unchanged so it is no longer
                    // marked for removal in the shared context.
                    DataProvider.Ins.Data.Customer_Cards.Remove(Selected_Customer_Card_Item);
                    DataProvider.Ins.Data.SaveChanges();
                    Reset_Card_Form();
                }
                catch (Exception Exp)
                {
                    if (DataProvider.Ins.Data.Entry(Selected_Customer_Card_Item).State == System.Data.Entity.EntityState.Deleted)
                        DataProvider.Ins.Data.Entry(Selected_Customer_Card_Item).State = System.Data.Entity.EntityState.Unchanged;
                    MessageBox.Show("Có lỗi trong quá trình tạo thẻ : " + Exp.Message);
                }
            });

        }

        /// <summary>
        /// The list is reloaded from the context first, so it shows the saved state. Then the
        /// selection and every form field are cleared. With Selected_Customer_Card_Item null, Edit
        /// and Delete stay disabled until a new card is picked, and Add needs a type and name
        /// chosen again.
        /// </summary>
        void Reset_Card_Form()
        {
            this.List_Customer_Cards = new ObservableCollection<Customer_Cards>(DataProvider.Ins.Data.Customer_Cards);
            Selected_Customer_Card_Item = null;
            Selected_Type_Card_Item = null;
            Name_Card = string.Empty;
            Discount_Game = 0;
            Discount_Product = 0;
            Total_Money_Card = 0;
            Class_Money_Card = 0;
            Real_Price_Card = 0;

        }


    }
}
