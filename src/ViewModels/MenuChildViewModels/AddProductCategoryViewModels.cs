/*
 * A WPF view model that manages menu categories, each with a Vietnamese and a Korean name. Two
 * text fields, a category list and a selected item are bound to add, edit and delete commands.
 * WindowLoaded clears the fields and fills the list from the shared DataProvider context, highest
 * Id first. Selecting an item copies its trimmed names into the fields, which the edit command
 * then saves. Each successful change saves through the shared context and calls
 * AddProductToGameViewModels.Instance.ReloadCategoryAfterCommand so that view sees the new
 * categories.
 */
using Lorrovan.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels.MenuChildViewModels
{
    class AddProductCategoryViewModels : BaseViewModels
    {
        private String _Vn_Category_Name;
        public String Vn_Category_Name { get => _Vn_Category_Name; set { _Vn_Category_Name = value; OnPropertyChanged("Vn_Category_Name"); } }

        private String _Kr_Category_Name;
        public String Kr_Category_Name { get => _Kr_Category_Name; set { _Kr_Category_Name = value; OnPropertyChanged("Kr_Category_Name"); } }

        private ObservableCollection<Menu_Categorys> _List_Category;
        public ObservableCollection<Menu_Categorys> List_Category { get => _List_Category; set { _List_Category = value; OnPropertyChanged("List_Category"); } }

        public ICommand Add_Category_Command { get; set; }
        public ICommand Edit_Category_Command { get; set; }
        public ICommand Delete_Category_Command { get; set; }
        public ICommand WindowLoaded { get; set; }

        private Menu_Categorys _Selected_Item;
        public Menu_Categorys Selected_Item
        {
            get => _Selected_Item;
            set
            {
                _Selected_Item = value;
                OnPropertyChanged("Selected_Item");

                // The null check is needed because WindowLoaded, edit and delete all set
                // Selected_Item to null; clearing the selection leaves the text fields unchanged.
                if (Selected_Item != null)
                {
                    Vn_Category_Name = Selected_Item.Vn_Category_Name.Trim();
                    Kr_Category_Name = Selected_Item.Kr_Category_Name.Trim();
                }
            }
        }
        public AddProductCategoryViewModels()
        {
            WindowLoaded = new RelayCommand<Object>(p => { return true; },
                                p =>
                                {
                                    Vn_Category_Name = "";
                                    Kr_Category_Name = "";
                                    Selected_Item = null;
                                    List_Category = new ObservableCollection<Menu_Categorys>(DataProvider.Ins.Data.Menu_Categorys.OrderByDescending(c => c.Id));
                                });

            Add_Category_Command = new RelayCommand<Object>(p =>
            {
                try
                {
                    // The command is disabled only when both names are empty, so a category can be
                    // added with just one name filled in.
                    if (String.IsNullOrEmpty(Vn_Category_Name) && String.IsNullOrEmpty(Kr_Category_Name)) { return false; }
                    // The command is blocked when any stored category matches either name. For
                    // example, if a category with Vn "A" and Kr "B" exists, typing Vn "A" and Kr
                    // "C" disables Add. This query hits the context each time WPF re-evaluates
                    // CanExecute.
                    var displayList = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Vn_Category_Name == Vn_Category_Name || c.Kr_Category_Name == Kr_Category_Name);
                    if (displayList.Count() > 0) { return false; }
                    return true;
                }
                catch (System.Data.Entity.Validation.DbEntityValidationException e)
                {
                    // Each validation error wraps the previous exception, so the outermost message
                    // is the last error found and the original exception sits at the bottom of the
                    // chain.
                    Exception raise = e;
                    foreach (var validationErrors in e.EntityValidationErrors)
                    {
                        foreach (var validationError in validationErrors.ValidationErrors)
                        {
                            string message = string.Format("{0}:{1}", validationErrors.Entry.Entity.ToString(), validationError.ErrorMessage);
                            raise = new InvalidOperationException(message, raise);
                        }
                    }
                    throw raise;
                }
            },
            p =>
            {
                // New categories start with Actived 1, Parent_Id 0 and an empty Image string.
                Menu_Categorys mn = new Menu_Categorys() { Vn_Category_Name = Vn_Category_Name, Kr_Category_Name = Kr_Category_Name, Actived = 1, Parent_Id = 0, Image ="" };
                DataProvider.Ins.Data.Menu_Categorys.Add(mn);
                try
                {
                    DataProvider.Ins.Data.SaveChanges();


                    Vn_Category_Name = "";
                    Kr_Category_Name = "";

                    // The item is appended at the end, although the loaded list is sorted by
                    // descending Id. A new category therefore shows at the bottom until
                    // WindowLoaded runs again.
                    List_Category.Add(mn);
                    AddProductToGameViewModels.Instance.ReloadCategoryAfterCommand();
                }
                catch (System.Data.Entity.Validation.DbEntityValidationException e)
                {
                    Exception raise = e;
                    foreach (var validationErrors in e.EntityValidationErrors)
                    {
                        foreach (var validationError in validationErrors.ValidationErrors)
                        {
                            string message = string.Format("{0}:{1}", validationErrors.Entry.Entity.ToString(), validationError.ErrorMessage);
                            raise = new InvalidOperationException(message, raise);
                        }
                    }
                    // Removing the unsaved entity drops its pending insert from the shared
                    // context. Otherwise a later SaveChanges from any command would try to insert
                    // it again.
                    DataProvider.Ins.Data.Menu_Categorys.Remove(mn);
                    MessageBox.Show(raise.Message);
                }
            });

            Edit_Category_Command = new RelayCommand<Object>(p =>
            {
                if (Selected_Item == null)
                    return false;
                if (String.IsNullOrEmpty(Vn_Category_Name) && String.IsNullOrEmpty(Kr_Category_Name)) { return false; }
                // Edit is blocked only when a category already has both names exactly as typed.
                // Changing just one name is therefore allowed, while leaving the selected item
                // unchanged disables the command.
                var displayList = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Vn_Category_Name == Vn_Category_Name && c.Kr_Category_Name == Kr_Category_Name);
                if (displayList.Count() > 0) { return false; }
                return true;
            },
            p =>
            {
                try
                {
                    // The entity is looked up again by Id in the shared context, and its new names
                    // are written to it before saving. Any exception, including one from this
                    // lookup, ends up in the message box.
                    var mn = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();
                    mn.Vn_Category_Name = Vn_Category_Name;
                    mn.Kr_Category_Name = Kr_Category_Name;
                    DataProvider.Ins.Data.SaveChanges();


                    Vn_Category_Name = "";
                    Kr_Category_Name = "";
                    Selected_Item = null;
                    AddProductToGameViewModels.Instance.ReloadCategoryAfterCommand();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            });


            Delete_Category_Command = new RelayCommand<Object>(p =>
            {
                // Enablement depends only on the text fields; the selected item supplies the Id
                // inside the execute step.
                if (String.IsNullOrEmpty(Vn_Category_Name) && String.IsNullOrEmpty(Kr_Category_Name)) { return false; }
                return true;
            },
            p =>
            {
                Menu_Categorys mn = null;
                try
                {
                    mn = DataProvider.Ins.Data.Menu_Categorys.Where(c => c.Id == Selected_Item.Id).SingleOrDefault();

                    DataProvider.Ins.Data.Menu_Categorys.Remove(mn);
                    DataProvider.Ins.Data.SaveChanges();
                    Vn_Category_Name = "";
                    Kr_Category_Name = "";
                    Selected_Item = null;
                    // The item is removed from the displayed list only after the delete has been
                    // saved.
                    List_Category.Remove(mn);
                    AddProductToGameViewModels.Instance.ReloadCategoryAfterCommand();
                }
                catch (Exception e)
                {
                    // A failed save leaves the entity marked Deleted in the shared context.
                    // Resetting it to Unchanged keeps the next SaveChanges, from this or another
                    // command, from retrying the delete.
                    if (mn != null && DataProvider.Ins.Data.Entry(mn).State == System.Data.Entity.EntityState.Deleted)
                        DataProvider.Ins.Data.Entry(mn).State = System.Data.Entity.EntityState.Unchanged;
                    MessageBox.Show(e.Message);
                }
            });
        }
    }
}
