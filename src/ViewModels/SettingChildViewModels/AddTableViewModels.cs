/*
 * Maintains the list of tables and their settings. WindowLoaded builds a fixed palette of seven
 * background colors, loads the table types, and wraps each stored table in a Cus_Table row with a
 * running Stt number and its type names. Selecting a row copies its table into the edit fields.
 * The add, generate, edit and delete commands write through DataProvider.Ins.Data, save, adjust
 * List_Table in place, call ResetAllInput, and then have HomePageMVVM2025.Instance refresh. They
 * rely on List_Table being filled first and on reading Selected_Table_Item before ResetAllInput
 * clears it.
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
    /// One palette entry: a display name, and the color code that is written into a table's
    /// Background_Color.
    /// </summary>
    public class Table_Background
    {
        public string Background_Name { get; set; }
        public string Background_Code { get; set; }
    }
    class AddTableViewModels : BaseViewModels
    {
        /// <summary>
        /// Set to true by the add, generate, edit and single delete commands, and never set back to
        /// false in this class.
        /// </summary>
        public static bool isAddTable;

        private ObservableCollection<Table_Background> _List_Background;
        public ObservableCollection<Table_Background> List_Background
        {
            get { return _List_Background; }
            set { _List_Background = value; OnPropertyChanged("List_Background"); }
        }

        private Table_Background _Selected_Table_Background_Item;
        public Table_Background Selected_Table_Background_Item
        {
            get { return _Selected_Table_Background_Item; }
            set { _Selected_Table_Background_Item = value; OnPropertyChanged("Selected_Table_Background_Item"); }
        }

        /// <summary>
        /// Background for tables made by Generate_Table_Command. It is kept apart from
        /// Selected_Table_Background_Item, which the add and edit commands use.
        /// </summary>
        private Table_Background _Selected_Table_Background_All_Item;
        public Table_Background Selected_Table_Background_All_Item
        {
            get { return _Selected_Table_Background_All_Item; }
            set { _Selected_Table_Background_All_Item = value; OnPropertyChanged("Selected_Table_Background_All_Item"); }
        }

        public ICommand Open_QR_Order { get; set; }



        private TableType _Selected_Table_Type_Item;
        public TableType Selected_Table_Type_Item
        {
            get { return _Selected_Table_Type_Item; }
            set { _Selected_Table_Type_Item = value; OnPropertyChanged("Selected_Table_Type_Item"); }
        }

        private string _Vn_Table_Name;
        public string Vn_Table_Name
        {
            get { return _Vn_Table_Name; }
            set { _Vn_Table_Name = value; OnPropertyChanged("Vn_Table_Name"); }
        }

        private string _Kr_Table_Name;
        public string Kr_Table_Name
        {
            get { return _Kr_Table_Name; }
            set { _Kr_Table_Name = value; OnPropertyChanged("Kr_Table_Name"); }
        }

        private string _Mobile_Mac;
        public string Mobile_Mac
        {
            get { return _Mobile_Mac; }
            set { _Mobile_Mac = value; OnPropertyChanged("Mobile_Mac"); }
        }

        private bool _Active;
        public bool Active
        {
            get { return _Active; }
            set { _Active = value; OnPropertyChanged("Active"); }
        }

        private string _Table_Mac;
        public string Table_Mac
        {
            get { return _Table_Mac; }
            set { _Table_Mac = value; OnPropertyChanged("Table_Mac"); }
        }

        private string _Price_Plus;
        public string Price_Plus
        {
            get { return _Price_Plus; }
            set { _Price_Plus = value; OnPropertyChanged("Price_Plus"); }
        }


        /// <summary>
        /// Price used by the add and edit commands. Generated tables take Table_Price_Per_Minute
        /// instead.
        /// </summary>
        private int? _Table_Price;
        public int? Table_Price
        {
            get { return _Table_Price; }
            set { _Table_Price = value; OnPropertyChanged("Table_Price"); }
        }


        private Cus_Table _Selected_Table_Item;
        public Cus_Table Selected_Table_Item
        {
            get { return _Selected_Table_Item; }
            // Selecting a row loads its table into the edit fields. A null selection, as set by
            // ResetAllInput, changes nothing.
            set
            {
                _Selected_Table_Item = value;
                OnPropertyChanged("Selected_Table_Item");
                if (Selected_Table_Item != null)
                {
                    // The type is fetched again from the database by Id_Table_Type. If no type
                    // matches, the type selection is cleared.
                    TableType Table_Type_Item = DataProvider.Ins.Data.TableTypes.Where(c => c.Id == Selected_Table_Item.Table_Item.Id_Table_Type).SingleOrDefault();
                    if (Table_Type_Item != null)
                        Selected_Table_Type_Item = Table_Type_Item;
                    else
                        Selected_Table_Type_Item = null;
                    Kr_Table_Name = Selected_Table_Item.Table_Item.Kr_Table_Name;
                    Vn_Table_Name = Selected_Table_Item.Table_Item.Vn_Table_Name;
                    Table_Price = Selected_Table_Item.Table_Item.Table_Price;
                    Mobile_Mac = Selected_Table_Item.Table_Item.Mobile_Mac;
                    Table_Mac = Selected_Table_Item.Table_Item.Table_Mac;
                    // Any stored value other than 0 is shown as active.
                    if (Selected_Table_Item.Table_Item.Active == 0)
                    {
                        Active = false;
                    }
                    else
                    {
                        Active = true;
                    }
                    // A null, empty or "#2F8F9D" color selects the default entry. The checks below
                    // form a separate chain, and a code that matches no palette entry leaves the
                    // previous background selection in place.
                    if(Selected_Table_Item.Table_Item.Background_Color == "#2F8F9D" || string.IsNullOrEmpty(Selected_Table_Item.Table_Item.Background_Color))
                    {
                        Selected_Table_Background_Item = Default_Background;
                    }
                    if (Selected_Table_Item.Table_Item.Background_Color == "#FF2BB293")
                    {
                        Selected_Table_Background_Item = VIP_Table;
                    }
                    else if (Selected_Table_Item.Table_Item.Background_Color == "#FF004D40")
                    {
                        Selected_Table_Background_Item = Waiting_Table;
                    }
                    else if (Selected_Table_Item.Table_Item.Background_Color == "#3372e8")
                    {
                        Selected_Table_Background_Item = VIP_Table2;
                    }
                    else if (Selected_Table_Item.Table_Item.Background_Color == "#7D7C7C")
                    {
                        Selected_Table_Background_Item = VIP_Table3;
                    }
                    else if (Selected_Table_Item.Table_Item.Background_Color == "#FFD93D")
                    {
                        Selected_Table_Background_Item = VIP_Table4;
                    }
                    else if (Selected_Table_Item.Table_Item.Background_Color == "#FF6F91")
                    {
                        Selected_Table_Background_Item = VIP_Table5;
                    }

                }
            }
        }


        private ObservableCollection<Cus_Table> _List_Table;
        public ObservableCollection<Cus_Table> List_Table
        {
            get { return _List_Table; }
            set { _List_Table = value; OnPropertyChanged("List_Table"); }
        }

        private ObservableCollection<TableType> _List_Table_Type;
        public ObservableCollection<TableType> List_Table_Type
        {
            get { return _List_Table_Type; }
            set { _List_Table_Type = value; OnPropertyChanged("List_Table_Type"); }
        }

        public ICommand WindowLoaded { get; set; }
        public ICommand Add_Table_Command { get; set; }
        public ICommand Edit_Table_Command { get; set; }
        public ICommand Delete_Table_Command { get; set; }
        public ICommand Delete_All_Table_Command { get; set; }
        public ICommand Generate_Table_Command { get; set; }

        private int? _Table_Price_Per_Minute;
        public int? Table_Price_Per_Minute
        {
            get { return _Table_Price_Per_Minute; }
            set { _Table_Price_Per_Minute = value; OnPropertyChanged("Table_Price_Per_Minute"); }
        }

        private int? _Table_Quantity;
        public int? Table_Quantity
        {
            get { return _Table_Quantity; }
            set { _Table_Quantity = value; OnPropertyChanged("Table_Quantity"); }
        }


        /// <summary>
        /// The seven palette entries. The row selection compares stored colors against literal
        /// copies of these codes, so a code changed here must also be changed there, or older
        /// tables will no longer be matched.
        /// </summary>
        public Table_Background Default_Background = new Table_Background()
        {
            Background_Code = "#2F8F9D",
            Background_Name = "Xanh Biển Nhạt"
        };
        public Table_Background VIP_Table = new Table_Background()
        {
            Background_Code = "#FF2BB293",
            Background_Name = "Xanh Ngọc"
        };


        public Table_Background VIP_Table2 = new Table_Background()
        {
            Background_Code = "#3372e8",
            Background_Name = "Xanh Dương"
        };

        public Table_Background VIP_Table3 = new Table_Background()
        {
            Background_Code = "#7D7C7C",
            Background_Name = "Xám"
        };


        public Table_Background VIP_Table4 = new Table_Background()
        {
            Background_Code = "#FFD93D",
            Background_Name = "Vàng Chanh"
        };


        public Table_Background VIP_Table5 = new Table_Background()
        {
            Background_Code = "#FF6F91",
            Background_Name = "Hồng Pastel"
        };

        public Table_Background Waiting_Table = new Table_Background()
        {
            Background_Code = "#FF004D40",
            Background_Name = "Xanh Lá Đậm"
        };


        public AddTableViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                // Active starts false, so a new table is inactive unless the user switches it on.
                this.Active = false;

                // The palette is built in a fixed order, with the default entry first.
                List_Background = new ObservableCollection<Table_Background>();
                List_Background.Add(Default_Background);
                List_Background.Add(VIP_Table);
                List_Background.Add(VIP_Table2);
                List_Background.Add(VIP_Table3);
                List_Background.Add(VIP_Table4);
                List_Background.Add(VIP_Table5);
                List_Background.Add(Waiting_Table);

                
                List_Table_Type = new ObservableCollection<TableType>(DataProvider.Ins.Data.TableTypes);
                var Tables = new ObservableCollection<Table>(DataProvider.Ins.Data.Tables);
                List_Table = new ObservableCollection<Cus_Table>();
                // Stt numbers the rows 1, 2, 3 in the order the tables are read. Each table's type
                // is looked up with its own query, and a table with no matching type keeps its
                // type names unset.
                int i = 0;
                foreach (var Item in Tables)
                {
                    i++;
                    var CusTable = new Cus_Table();
                    CusTable.Stt = i;
                    CusTable.Table_Item = Item;
                    var Table_Type_Item = DataProvider.Ins.Data.TableTypes.Where(c => c.Id == Item.Id_Table_Type).SingleOrDefault();
                    if (Table_Type_Item != null)
                    {
                        CusTable.Vn_Table_Type_Name = Table_Type_Item.Vn_Table_Name;
                        CusTable.Kr_Table_Type_Name = Table_Type_Item.Kr_Table_Name;
                    }
                    List_Table.Add(CusTable);
                }
            });
            // Enabled only when a row is passed. The row is handed to the dialog through its
            // DataContext, which this code expects to be a QROrderViewModels, before the window is
            // shown modally.
            Open_QR_Order = new RelayCommand<Cus_Table>((p) => {
                if (p == null)
                    return false;
                return true;
            }, (p) => {
                QROrderWindow QROrderWindow = new QROrderWindow();
                QROrderViewModels VM = QROrderWindow.DataContext as QROrderViewModels;
                VM.Current_Table = p;
                QROrderWindow.ShowActivated = true;
                QROrderWindow.ShowDialog();
            });
            Generate_Table_Command = new RelayCommand<object>((p) =>
            {
                // Requires a table type and a quantity of at least 1.
                if (this.Selected_Table_Type_Item == null || Table_Quantity == null || Table_Quantity <= 0)
                    return false;
                return true;
            }, async (p) =>
            {
                try
                {
                    AddTableViewModels.isAddTable = true;

                    // Numbering continues from the current row count, not from the highest name or
                    // Id. Starting with 5 tables and a quantity of 3 creates tables 6, 7 and 8,
                    // with codes "*06S#"/"*06P#" through "*08S#"/"*08P#". Numbers whose name or
                    // code already exists are skipped.
                    int Check_Current_Table = DataProvider.Ins.Data.Tables.Count();
                    // Number_Offset only grows and carries over between iterations, so one skipped
                    // number shifts every later one. With 5 tables, a quantity of 3 and "Bàn 7"
                    // already present: i = 6 gives table 6, i = 7 finds 7 used and moves to 8, and
                    // i = 8 then tries 9.
                    int Number_Offset = 0;

                    for (int i = Check_Current_Table + 1; i <= (Check_Current_Table + Table_Quantity); i++)
                    {
                        while (Table_Number_Used(i + Number_Offset))
                            Number_Offset++;
                        int n = i + Number_Offset;
                        // Names use n as is, while the codes pad it with D2: 6 gives "*06S#" and
                        // 123 gives "*123S#".
                        Table Table_Item = new Table()
                        {
                            Vn_Table_Name = "Bàn " + n.ToString(),
                            Kr_Table_Name = "테이블 " + n.ToString(),
                            Id_Table_Type = Selected_Table_Type_Item.Id,
                            Table_Price = Table_Price_Per_Minute,
                            Mobile_Mac = "*" + n.ToString("D2") + "S#",
                            Table_Mac = "*" + n.ToString("D2") + "P#",
                            Active = 0
                        };
                        // With no batch background chosen, the color stays unset, and the row
                        // selection later shows it as the default entry.
                        if (Selected_Table_Background_All_Item != null)
                        {
                            Table_Item.Background_Color = Selected_Table_Background_All_Item.Background_Code;
                        }
                        DataProvider.Ins.Data.Tables.Add(Table_Item);
                        // Each table is saved before the next number is checked, so
                        // Table_Number_Used sees tables made earlier in this batch. Tables saved
                        // before an exception stay stored, and the catch only shows the message.
                        DataProvider.Ins.Data.SaveChanges();
                        var Cus_Table_Item = new Cus_Table();
                        // Stt continues from the visible row count, independent of the table's
                        // number.
                        Cus_Table_Item.Stt = List_Table.Count() + 1;
                        Cus_Table_Item.Table_Item = Table_Item;
                        Cus_Table_Item.Vn_Table_Type_Name = Selected_Table_Type_Item.Vn_Table_Name;
                        Cus_Table_Item.Kr_Table_Type_Name = Selected_Table_Type_Item.Kr_Table_Name;
                        List_Table.Add(Cus_Table_Item);
                    }
                    ResetAllInput();
                    await HomePageMVVM2025.Instance.RefreshAllAsync();
                }
                catch (Exception Ex)
                {
                    MessageBox.Show(Ex.Message);
                }

            });

            // Requires at least one of the two names, a non-null, nonzero price, and a table type.
            Add_Table_Command = new RelayCommand<object>((p) => {
                if (String.IsNullOrEmpty(Vn_Table_Name) && String.IsNullOrEmpty(Kr_Table_Name))
                    return false;
                if (Table_Price == null || Table_Price == 0)
                    return false;
                if (Selected_Table_Type_Item == null)
                    return false;
                return true;
            }, async (p) => {
                AddTableViewModels.isAddTable = true;
                // With no background chosen, Background_Color is stored as null.
                string Background_Code = null;
                if (Selected_Table_Background_Item != null)
                {
                    Background_Code = Selected_Table_Background_Item.Background_Code;
                }
                Table Table_Item = new Table()
                {
                    Vn_Table_Name = Vn_Table_Name,
                    Kr_Table_Name = Kr_Table_Name,
                    Id_Table_Type = Selected_Table_Type_Item.Id,
                    Table_Price = Table_Price,
                    Mobile_Mac = Mobile_Mac,
                    Table_Mac = Table_Mac,
                    Background_Color = Background_Code
                };
                if (this.Active)
                {
                    Table_Item.Active = 1;
                }
                else
                {
                    Table_Item.Active = 0;
                }
                DataProvider.Ins.Data.Tables.Add(Table_Item);
                DataProvider.Ins.Data.SaveChanges();
                var Cus_Table_Item = new Cus_Table();
                Cus_Table_Item.Stt = List_Table.Count() + 1;
                Cus_Table_Item.Table_Item = Table_Item;
                Cus_Table_Item.Vn_Table_Type_Name = Selected_Table_Type_Item.Vn_Table_Name;
                Cus_Table_Item.Kr_Table_Type_Name = Selected_Table_Type_Item.Kr_Table_Name;
                List_Table.Add(Cus_Table_Item);
                ResetAllInput();
                await HomePageMVVM2025.Instance.RefreshAllAsync();
            });
            // Unlike the add command, a price of 0 is accepted here; only a missing price blocks
            // the edit.
            Edit_Table_Command = new RelayCommand<object>((p) => {
                if (String.IsNullOrEmpty(Vn_Table_Name) && String.IsNullOrEmpty(Kr_Table_Name))
                    return false;
                if (Table_Price.HasValue == false)
                    return false;
                if (Selected_Table_Item == null)
                    return false;
                if (Selected_Table_Type_Item == null)
                    return false;
                return true;
            }, (p) => {
                AddTableViewModels.isAddTable = true;
                string Background_Code = null;
                if (Selected_Table_Background_Item != null)
                {
                    Background_Code = Selected_Table_Background_Item.Background_Code;
                }
                //Gui thong bao thay doi gia
                Table Item = DataProvider.Ins.Data.Tables.Where(c => c.Id == Selected_Table_Item.Table_Item.Id).SingleOrDefault();
                // The old price is read before the entity is overwritten, so the notification can
                // report both the previous and the new price.
                long? oldPrice = (long?)Item.Table_Price;
                Item.Vn_Table_Name = Vn_Table_Name;
                Item.Kr_Table_Name = Kr_Table_Name;
                Item.Id_Table_Type = Selected_Table_Type_Item.Id;
                Item.Table_Price = Table_Price;
                Item.Table_Mac = Table_Mac;
                Item.Mobile_Mac = Mobile_Mac;
                if (this.Active)
                {
                    Item.Active = 1;
                }
                else
                {
                    Item.Active = 0;
                }
                // Background_Color is always overwritten, so editing with no background selected
                // stores null.
                Item.Background_Color = Background_Code;
                // The Cus_Table row is updated directly so the list shows the new type names
                // without reloading. This must happen before ResetAllInput sets
                // Selected_Table_Item to null.
                Selected_Table_Item.Kr_Table_Type_Name = Selected_Table_Type_Item.Kr_Table_Name;
                Selected_Table_Item.Vn_Table_Type_Name = Selected_Table_Type_Item.Vn_Table_Name;
                DataProvider.Ins.Data.SaveChanges();
                // Sent after every saved edit, passing the old and new prices even when they are
                // equal.
                NotificationEvents.PriceChanged("Giá giờ", Item.Vn_Table_Name, oldPrice, (long?)Item.Table_Price, NotificationEvents.CurrentStaff());
                ResetAllInput();

                // Only the edited table is refreshed, not every table.
                HomePageMVVM2025.Instance.RefreshTableDatabase(Item.Id);
            });

            // Always enabled. Every table is removed in a single SaveChanges.
            Delete_All_Table_Command = new RelayCommand<object>((p) =>
            {
                return true;
            }, async (p) =>
            {
                // Xóa từng bàn
                var allTables = DataProvider.Ins.Data.Tables.ToList();
                DataProvider.Ins.Data.Tables.RemoveRange(allTables);
                DataProvider.Ins.Data.SaveChanges();

                // Reset identity để STT bắt đầu lại từ 1
                DataProvider.Ins.Data.Database.ExecuteSqlCommand(
                    "ALTER TABLE [Tables] ALTER COLUMN [Id] IDENTITY (1,1)");

                // Once the database has no tables, Generate_Table_Command counts zero and starts
                // numbering again at 1.
                List_Table.Clear();
                ResetAllInput();
                await HomePageMVVM2025.Instance.RefreshAllAsync();
            });

            Delete_Table_Command = new RelayCommand<object>((p) =>
            {
                if (this.Selected_Table_Item == null)
                    return false;
                return true;
            }, async (p) =>
            {
                AddTableViewModels.isAddTable = true;
                Table Table_Item = DataProvider.Ins.Data.Tables.Where(c => c.Id == Selected_Table_Item.Table_Item.Id).SingleOrDefault();
                DataProvider.Ins.Data.Tables.Remove(Table_Item);
                DataProvider.Ins.Data.SaveChanges();
                // The row must be removed before ResetAllInput clears Selected_Table_Item. The
                // remaining rows keep their Stt values, so the numbering can have gaps until the
                // list is rebuilt.
                List_Table.Remove(Selected_Table_Item);
                ResetAllInput();
                await HomePageMVVM2025.Instance.RefreshAllAsync();
            });
        }

        /// <summary>
        /// Reports whether any stored table already uses number n under either name or either code;
        /// for n = 7 it checks "Bàn 7", "테이블 7", "*07S#" and "*07P#". These formats must match the
        /// ones Generate_Table_Command writes, or used numbers would no longer be skipped.
        /// </summary>
        private bool Table_Number_Used(int n)
        {
            string Vn_Name = "Bàn " + n.ToString();
            string Kr_Name = "테이블 " + n.ToString();
            string Mobile_Code = "*" + n.ToString("D2") + "S#";
            string Table_Code = "*" + n.ToString("D2") + "P#";
            return DataProvider.Ins.Data.Tables.Any(c => c.Vn_Table_Name == Vn_Name || c.Kr_Table_Name == Kr_Name || c.Mobile_Mac == Mobile_Code || c.Table_Mac == Table_Code);
        }

        /// <summary>
        /// Clears every input and selection, which disables the add, edit, generate and single
        /// delete commands until new values are chosen. Active is not reset and keeps its last
        /// value.
        /// </summary>
        public void ResetAllInput()
        {
            this.Vn_Table_Name = null;
            this.Kr_Table_Name = null;
            this.Table_Price = null;
            this.Table_Mac = null;
            this.Mobile_Mac = null;
            this.Selected_Table_Type_Item = null;
            this.Selected_Table_Background_Item = null;
            this.Selected_Table_Background_All_Item = null;
            this.Selected_Table_Item = null;
            this.Table_Quantity = null;
            this.Price_Plus = null;
            this.Table_Price_Per_Minute = null;
        }
    }
}
