/*
 * Maintains the list of product units. Selecting a unit copies its name into the bound Unit_Name
 * field. Add, edit and delete are allowed only under conditions checked against the shared data
 * context. Each one saves first and then updates List_Unit, which WindowLoaded must fill first.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class AddUnitViewModels : BaseViewModels
    {
        private ObservableCollection<Unit_Product> _List_Unit;
        public ObservableCollection<Unit_Product> List_Unit { get { return _List_Unit; } set { _List_Unit = value; OnPropertyChanged("List_Unit"); } }

        private string _Id;
        public string Id { get { return _Id; } set { _Id = value; OnPropertyChanged("Id"); } }

        private string _Unit_Name;
        public string Unit_Name { get { return _Unit_Name; } set { _Unit_Name = value; OnPropertyChanged("Unit_Name"); } }

        /// <summary>
        /// Selecting a unit fills Unit_Name; setting it to null leaves the field unchanged.
        /// </summary>
        private Unit_Product _Selected_Item;
        public Unit_Product Selected_Item
        {
            get { return _Selected_Item; }
            set
            {
                _Selected_Item = value; OnPropertyChanged("Selected_Item");
                if (Selected_Item != null)
                {
                    Unit_Name = Selected_Item.Unit_Name;
                }
            }
        }

        public ICommand Add_Unit_Command { get; set; }
        public ICommand Edit_Unit_Command { get; set; }
        public ICommand Delete_Unit_Command { get; set; }
        public ICommand WindowLoaded { get; set; }

        public AddUnitViewModels()
        {

            WindowLoaded = new RelayCommand<object>((p) =>
            {
                return true;
            }, (p) =>
            {
                List_Unit = new ObservableCollection<Unit_Product>(DataProvider.Ins.Data.Unit_Product);
            });

            // A unit name must be non-empty and not already stored; the database is queried on
            // each check.
            Add_Unit_Command = new RelayCommand<object>((p) =>
            {

                if (string.IsNullOrEmpty(Unit_Name))
                    return false;

                var displayList = DataProvider.Ins.Data.Unit_Product.Where(c => c.Unit_Name == Unit_Name);

                if (displayList.Count() > 0)
                    return false;

                return true;
            }, (p) =>
            {
                Unit_Product unit = new Unit_Product()
                {
                    Unit_Name = Unit_Name
                };
                DataProvider.Ins.Data.Unit_Product.Add(unit);
                DataProvider.Ins.Data.SaveChanges();
                this.Unit_Name = null;
                // Added to the list after saving, so the list shows the row with its saved state.
                this.List_Unit.Add(unit);
            });

            // The new name must also be unused, so an unchanged name keeps Edit disabled:
            // selecting "Box" and editing nothing fails because "Box" exists.
            Edit_Unit_Command = new RelayCommand<object>((p) =>
            {

                if (string.IsNullOrEmpty(Unit_Name) || Selected_Item == null)
                    return false;

                var displayList = DataProvider.Ins.Data.Unit_Product.Where(c => c.Unit_Name == Unit_Name);

                if (displayList.Count() > 0)
                    return false;
                return true;
            }, (p) =>
            {
                Unit_Product unit = DataProvider.Ins.Data.Unit_Product.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                unit.Unit_Name = Unit_Name;
                DataProvider.Ins.Data.SaveChanges();

                // Also renames the selected list entry, then clears both the field and the
                // selection.
                Selected_Item.Unit_Name = Unit_Name;
                Unit_Name = null;
                Selected_Item = null;
            });
            Delete_Unit_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Item == null)
                    return false;
                return true;
            }, (p) =>
            {
                // Deletes by the selected Id and saves; the selected entry is then removed from
                // the list by reference.
                Unit_Product unit = DataProvider.Ins.Data.Unit_Product.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                DataProvider.Ins.Data.Unit_Product.Remove(unit);
                DataProvider.Ins.Data.SaveChanges();
                this.Unit_Name = null;
                this.List_Unit.Remove(Selected_Item);
            });
        }
    }
}
