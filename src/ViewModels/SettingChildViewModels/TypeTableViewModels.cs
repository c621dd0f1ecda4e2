/*
 * Lists, adds, renames and deletes table types, each with a Vn name and a Kr name. WindowLoaded
 * fills List_Table_Type from the context. Selecting an item copies its two names into the editable
 * fields. Each command changes the context, calls SaveChanges and then clears the fields and the
 * selection. Add and Edit are enabled only when at least one name is filled in and no stored type
 * has exactly that pair of names.
 */
using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    public class TypeTableViewModels : BaseViewModels
    {
        private ObservableCollection<TableType> _List_Table_Type;
        public ObservableCollection<TableType> List_Table_Type
        {
            get => _List_Table_Type;
            set
            {
                _List_Table_Type = value;
                OnPropertyChanged("List_Table_Type");
            }
        }
        private string _Vn_Table_Type_Name;
        public string Vn_Table_Type_Name
        {
            get => _Vn_Table_Type_Name;
            set
            {
                _Vn_Table_Type_Name = value;
                OnPropertyChanged("Vn_Table_Type_Name");
            }
        }
        private string _Kr_Table_Type_Name;
        public string Kr_Table_Type_Name
        {
            get => _Kr_Table_Type_Name;
            set
            {
                _Kr_Table_Type_Name = value;
                OnPropertyChanged("Kr_Table_Type_Name");
            }
        }

        private TableType _Selected_Table_Type_Item;
        public TableType Selected_Table_Type_Item
        {
            get => _Selected_Table_Type_Item;
            set
            {
                _Selected_Table_Type_Item = value;

                OnPropertyChanged("Selected_Table_Type_Item");

                // On null the name fields are left as they are, which is why each command clears
                // them before it clears the selection.
                if (Selected_Table_Type_Item != null)
                {
                    Vn_Table_Type_Name = Selected_Table_Type_Item.Vn_Table_Name;
                    Kr_Table_Type_Name = Selected_Table_Type_Item.Kr_Table_Name;
                }
            }
        }

        public ICommand Add_Table_Type_Command { get; set; }
        public ICommand Edit_Table_Type_Command { get; set; }
        public ICommand Delete_Table_Type_Command { get; set; }


        public ICommand WindowLoaded { get; set; }

        public TypeTableViewModels()
        {

            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                List_Table_Type = new ObservableCollection<TableType>(DataProvider.Ins.Data.TableTypes);
            });


            Add_Table_Type_Command = new RelayCommand<object>((p) =>
            {
                // Example: with Vn "A" and Kr empty, Add is enabled unless a stored type already
                // has that same pair. Because this duplicate query runs on every CanExecute check,
                // it goes to the database each time the command state is re-evaluated.
                if (string.IsNullOrEmpty(Vn_Table_Type_Name) && string.IsNullOrEmpty(Kr_Table_Type_Name))
                    return false;

                var displayList = DataProvider.Ins.Data.TableTypes.Where(c => c.Vn_Table_Name == Vn_Table_Type_Name && c.Kr_Table_Name == Kr_Table_Type_Name);

                if (displayList.Count() > 0)
                    return false;

                return true;
            }, (p) =>
            {
                var TableType = new TableType
                {
                    Vn_Table_Name = Vn_Table_Type_Name,
                    Kr_Table_Name = Kr_Table_Type_Name,
                    Active = 0
                };
                DataProvider.Ins.Data.TableTypes.Add(TableType);
                DataProvider.Ins.Data.SaveChanges();
                // List_Table_Type must already be loaded by WindowLoaded. The new type is added to
                // the list only after SaveChanges succeeds.
                List_Table_Type.Add(TableType);
                Vn_Table_Type_Name = null;
                Kr_Table_Type_Name = null;
                Selected_Table_Type_Item = null;

            });

            Edit_Table_Type_Command = new RelayCommand<object>((p) =>
            {
                // Because of the duplicate check below, Edit stays disabled when the names are
                // unchanged. At least one of the two names must differ from every stored pair.
                if (string.IsNullOrEmpty(Vn_Table_Type_Name) && string.IsNullOrWhiteSpace(Kr_Table_Type_Name))
                    return false;
                if (Selected_Table_Type_Item == null)
                    return false;
                var displayList = DataProvider.Ins.Data.TableTypes.Where(c => c.Vn_Table_Name == Vn_Table_Type_Name && c.Kr_Table_Name == Kr_Table_Type_Name);

                if (displayList.Count() > 0)
                    return false;

                return true;
            }, (p) =>
            {
                // The entity is fetched from the context by the selected Id and renamed in place.
                // Unlike Add and Delete, this command does not touch List_Table_Type.
                var TableType = DataProvider.Ins.Data.TableTypes.Where(c => c.Id == Selected_Table_Type_Item.Id).SingleOrDefault();
                TableType.Vn_Table_Name = Vn_Table_Type_Name;
                TableType.Kr_Table_Name = Kr_Table_Type_Name;
                DataProvider.Ins.Data.SaveChanges();

                Vn_Table_Type_Name = null;
                Kr_Table_Type_Name = null;
                Selected_Table_Type_Item = null;
            });

            Delete_Table_Type_Command = new RelayCommand<object>((p) =>
            {
                if (Selected_Table_Type_Item == null)
                    return false;

                return true;
            }, (p) =>
            {
                // Delete asks for no confirmation. The type is removed from the context by Id and
                // saved, and then the selected object is removed from the bound list by reference.
                var TableType = DataProvider.Ins.Data.TableTypes.Where(c => c.Id == Selected_Table_Type_Item.Id).SingleOrDefault();
                DataProvider.Ins.Data.TableTypes.Remove(TableType);

                DataProvider.Ins.Data.SaveChanges();

                Vn_Table_Type_Name = null;
                Kr_Table_Type_Name = null;
                List_Table_Type.Remove(Selected_Table_Type_Item);
                Selected_Table_Type_Item = null;

            });


        }

    }
}
