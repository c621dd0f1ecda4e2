/*
 * Maintains the supplier list through a form of four bound text fields. Selecting a row copies its
 * values into the fields. Add, edit and delete write to the shared data context, save, then mirror
 * the change in List_Supplier and clear the fields. WindowLoaded fills List_Supplier, and Add and
 * Delete change that collection, so it must run before either.
 */
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Despite the command names, every command here acts on suppliers.
    /// </summary>
    class AddSuplierViewModels : BaseViewModels
    {
        private ObservableCollection<Supplier> _List_Supplier;
        public ObservableCollection<Supplier> List_Supplier { get { return _List_Supplier; } set { _List_Supplier = value; OnPropertyChanged("List_Supplier"); } }

        private string _Supplier_Name;
        public string Supplier_Name { get { return _Supplier_Name; } set { _Supplier_Name = value; OnPropertyChanged("Supplier_Name"); } }

        private string _Supplier_Phone;
        public string Supplier_Phone { get { return _Supplier_Phone; } set { _Supplier_Phone = value; OnPropertyChanged("Supplier_Phone"); } }

        private string _Supplier_Address;
        public string Supplier_Address { get { return _Supplier_Address; } set { _Supplier_Address = value; OnPropertyChanged("Supplier_Address"); } }

        private string _Supplier_Note;
        public string Supplier_Note { get { return _Supplier_Note; } set { _Supplier_Note = value; OnPropertyChanged("Supplier_Note"); } }

        private Supplier _Selected_Item;

        public ICommand Add_Unit_Command { get; set; }
        public ICommand Edit_Unit_Command { get; set; }
        public ICommand Delete_Unit_Command { get; set; }
        public ICommand WindowLoaded { get; set; }

        /// <summary>
        /// Selecting a row fills the form; clearing the selection leaves the fields as they were.
        /// </summary>
        public Supplier Selected_Item
        {
            get { return _Selected_Item; }
            set
            {
                _Selected_Item = value;
                OnPropertyChanged("Selected_Item");
                if (Selected_Item != null)
                {
                    Supplier_Name = Selected_Item.Supplier_Name;
                    Supplier_Phone = Selected_Item.Supplier_Phone;
                    Supplier_Address = Selected_Item.Supplier_Address;
                    Supplier_Note = Selected_Item.Suppiler_Note;
                }
            }
        }
        public AddSuplierViewModels()
        {
            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                // Loads every supplier in the context; the add and delete commands later change
                // this collection.
                List_Supplier = new ObservableCollection<Supplier>(DataProvider.Ins.Data.Suppliers);
            });
            // Needs a name and a phone, and no stored supplier may already have that phone; the
            // database is queried on each CanExecute check.
            Add_Unit_Command = new RelayCommand<object>((p) =>
            {
                if (string.IsNullOrEmpty(Supplier_Name) || string.IsNullOrEmpty(Supplier_Phone))
                    return false;

                var displayList = DataProvider.Ins.Data.Suppliers.Where(c => c.Supplier_Phone == Supplier_Phone);

                if (displayList.Count() > 0)
                    return false;
                return true;
            }, (p) =>
            {
                // New suppliers start with Active set to 1 and a creation time from the shared
                // clock.
                Supplier suppiler = new Supplier()
                {
                    Supplier_Name = Supplier_Name,
                    Supplier_Phone = Supplier_Phone,
                    Supplier_Address = Supplier_Address,
                    Suppiler_Note = Supplier_Note,
                    Active = 1,
                    Created_Date = PreciseClockService.Instance.CurrentTime.DateTime
                };
                DataProvider.Ins.Data.Suppliers.Add(suppiler);
                DataProvider.Ins.Data.SaveChanges();
                // Added to the list only after SaveChanges succeeds, so the grid shows only saved
                // rows.
                this.List_Supplier.Add(suppiler);
                Supplier_Name = null;
                Supplier_Phone = null;
                Supplier_Address = null;
                Supplier_Note = null;

            });
            // Enabled only when a row is selected and both name and phone are filled.
            Edit_Unit_Command = new RelayCommand<object>((p) =>
            {

                if (string.IsNullOrEmpty(Supplier_Name) || string.IsNullOrEmpty(Supplier_Phone) || Selected_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                // Loads the stored supplier by the selected row's Id and overwrites its four
                // fields from the form.
                Supplier suppiler = DataProvider.Ins.Data.Suppliers.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                suppiler.Supplier_Name = Supplier_Name;
                suppiler.Supplier_Phone = Supplier_Phone;
                suppiler.Supplier_Address = Supplier_Address;
                suppiler.Suppiler_Note = Supplier_Note;
                DataProvider.Ins.Data.SaveChanges();
                Supplier_Name = null;
                Supplier_Phone = null;
                Supplier_Address = null;
                Supplier_Note = null;
            });
            Delete_Unit_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                // The row is removed from the context before saving; the list is updated only if
                // the save succeeds.
                Supplier suppiler = DataProvider.Ins.Data.Suppliers.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                DataProvider.Ins.Data.Suppliers.Remove(suppiler);
                try
                {
                    DataProvider.Ins.Data.SaveChanges();
                }
                catch (Exception)
                {
                    // Resetting the entry to Unchanged withdraws the pending delete, so a later
                    // SaveChanges from another command will not try it again.
                    DataProvider.Ins.Data.Entry(suppiler).State = System.Data.Entity.EntityState.Unchanged;
                    MessageBox.Show("Không thể xóa nhà cung cấp này vì còn dữ liệu khác liên quan đến nó.");
                    return;
                }
                Supplier_Name = null;
                Supplier_Phone = null;
                Supplier_Address = null;
                Supplier_Note = null;
                // Looks the list entry up by Id rather than by reference before removing it.
                this.List_Supplier.Remove(List_Supplier.Where(c => c.Id == Selected_Item.Id).SingleOrDefault());
            });
        }

    }
}
