/*
 * Switches the menu screen among four add pages: units, products, product categories and
 * ingredients. Each command creates a new user control and assigns it to Current_View, whose
 * setter raises PropertyChanged so bindings show the new page. WindowLoaded and Open_Add_Unit do
 * the same thing, so the unit page is shown first.
 */
using Lorrovan.UserControlBilliards;
using System.Windows;
using System.Windows.Input;

namespace Lorrovan.ViewModels
{
    class MenuViewModels : BaseViewModels
    {
        #region Hiển thị View đang hiện
        // Hiển thị View đang hiện
        private System.Windows.FrameworkElement _Current_View;
        /// <summary>
        /// Holds only the page shown now; it is replaced, never reused, by the commands below.
        /// </summary>
        public System.Windows.FrameworkElement Current_View { get => _Current_View; set { _Current_View = value; OnPropertyChanged("Current_View"); } }
        #endregion
        #region Các command trong hàm khởi động 
        public ICommand WindowLoaded { get; set; }
        public ICommand Open_Add_Unit { get; set; }

        public ICommand Open_Add_Product { get; set; }

        public ICommand Open_Add_Category { get; set; }

        public ICommand Open_Add_Ingredient { get; set; }
        #endregion

        public MenuViewModels()
        {
            // Runs when the window loads and shows the same page as Open_Add_Unit.
            WindowLoaded = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                //Hiển thị trang thêm đơn vị tính
                AddUnitUC View_Child_Unit = new AddUnitUC();
                Current_View = View_Child_Unit;
            });
            // Every command can always execute and ignores its parameter.
            Open_Add_Product = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                //Hiển thị trang thêm sản phẩm
                AddProductUC View_Child_Ingredients = new AddProductUC();
                // A new instance each time means reopening a page starts it with empty fields.
                Current_View = View_Child_Ingredients;
            });
            Open_Add_Category = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                //Hiển thị trang thêm danh mục sản phẩm
                AddProductCategoryUC View_Child_Settings = new AddProductCategoryUC();
                Current_View = View_Child_Settings;
            });
            Open_Add_Unit = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                //Hiển thị trang thêm đơn vị tính
                AddUnitUC View_Child_Unit = new AddUnitUC();
                Current_View = View_Child_Unit;
            });
            Open_Add_Ingredient = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                //Hiển thị trang thêm nguyên liệu
                AddIngredientsUC View_Child_Settings = new AddIngredientsUC();
                Current_View = View_Child_Settings;
            });
        }
    }
}
