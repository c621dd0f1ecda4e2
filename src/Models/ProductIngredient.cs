/*
 * Bindable link between a product and an ingredient amount, with unit data. Only Use_Quantity,
 * Unit_Name, Use_Ingredients and Current_Quantity report changes through the inherited
 * OnPropertyChanged. The other properties are plain auto-properties whose changes go unreported.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class ProductIngredient: BaseViewModels
    {
        private double _Use_Quantity;
        private double? _Current_Quantity;
        private string _Unit_Name;
        private string _Use_Ingredients;

        public int Id { get; set; }
        public int Id_Product { get; set; }
        public int Id_Zone { get; set; }
        public string Name_Zone { get; set; }
        public double Use_Quantity
        {
            get { return _Use_Quantity; }
            set { _Use_Quantity = value; OnPropertyChanged("Use_Quantity"); }
        }
        public int Unit_Id { get; set; }
        public string Unit_Name
        {
            get
            {
                return _Unit_Name;
            }
            set
            {
                _Unit_Name = value;
                OnPropertyChanged("Unit_Name");
            }
        }
        /// <summary>
        /// Three unit groups sit side by side: Unit_Id/Unit_Name, the UnitCharge properties and the
        /// Unit_ToCharge properties. This class does no conversion between them, and
        /// UnitCharge_Quantity is a double while Unit_ToCharge_Quantity is an int?.
        /// </summary>
        public int UnitCharge_Id { get; set; }
        public string UnitCharge_Name { get; set; }
        public double UnitCharge_Quantity { get; set; }
        public DateTime Created_Date { get; set; }
        public DateTime Edited_Date { get; set; }
        public string Use_Ingredients
        {
            get
            {
                return _Use_Ingredients;
            }
            set
            {
                _Use_Ingredients = value;
                OnPropertyChanged("Use_Ingredients");
            }
        }
        public int? Unit_ToCharge_Id { get; set; }
        public string Unit_ToCharge_Name { get; set; }
        public int? Unit_ToCharge_Quantity { get; set; }
        public double? Current_Quantity
        {
            get
            {
                return _Current_Quantity;
            }
            set
            {
                _Current_Quantity = value;
                OnPropertyChanged("Current_Quantity");
            }
        }
        /// <summary>
        /// Nullable, unlike Id_Product, so a row can exist without an ingredient key.
        /// </summary>
        public int? Id_Ingredient { get; set; }
    }
}
