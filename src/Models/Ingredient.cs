/*
 * Describes a stock ingredient: a name, an ingredient unit and a charge unit (each as an id plus a
 * display name), a zone id and name, a charge quantity and the current stock as a nullable double.
 * It derives from BaseViewModels, and its editable properties notify bindings through
 * OnPropertyChanged. Id, Created_Date, Edited_Date, Order and IsRecipe are plain auto-properties.
 * Each id and its matching name are stored separately, so setting one never updates the other.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Ingredient : BaseViewModels
    {
        /// <summary>
        /// Non-nullable ints default to 0, so an unassigned unit or zone reads as id 0.
        /// </summary>
        private int _Id_Unit_Ingredient;
        private int _Id_Unit_Charge;
        private int _Zone_Ingredient;
        /// <summary>
        /// A double, so stock can hold fractions, unlike Quantity_Charge, which is a whole int?.
        /// </summary>
        private double? _Current_Quantity;
        private int? _Quantity_Charge;
        private string _Name_Ingredient;
        private string _Name_Unit_Ingredient;
        private string _Name_Unit_Charge;
        private string _Zone_Name;
        public int Id { get; set; }
        public string Name_Ingredient
        {
            get { return _Name_Ingredient; }
            set
            {
                _Name_Ingredient = value;
                OnPropertyChanged("Name_Ingredient");
            }
        }
        /// <summary>
        /// Setting this does not refresh Name_Unit_Ingredient; switching to unit id 3 leaves the
        /// old unit name showing until the name is assigned too.
        /// </summary>
        public int Id_Unit_Ingredient
        {
            get { return _Id_Unit_Ingredient; }
            set
            {
                _Id_Unit_Ingredient = value;
                OnPropertyChanged("Id_Unit_Ingredient");
            }
        }
        public string Name_Unit_Ingredient
        {
            get { return _Name_Unit_Ingredient; }
            set
            {
                _Name_Unit_Ingredient = value;
                OnPropertyChanged("Name_Unit_Ingredient");
            }
        }
        public int Id_Unit_Charge
        {
            get { return _Id_Unit_Charge; }
            set
            {
                _Id_Unit_Charge = value;
                OnPropertyChanged("Id_Unit_Charge");
            }
        }
        public string Name_Unit_Charge
        {
            get { return _Name_Unit_Charge; }
            set
            {
                _Name_Unit_Charge = value;
                OnPropertyChanged("Name_Unit_Charge");
            }
        }
        public int Zone_Ingredient
        {
            get { return _Zone_Ingredient; }
            set
            {
                _Zone_Ingredient = value;
                OnPropertyChanged("Zone_Ingredient");
            }
        }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime Created_Date { get; set; }
        public DateTime Edited_Date { get; set; }


        public string Zone_Name
        {
            get { return _Zone_Name; }
            set
            {
                _Zone_Name = value;
                OnPropertyChanged("Zone_Name");
        }
        }
        public int? Quantity_Charge
        {
            get { return _Quantity_Charge; }
            set
            {
                _Quantity_Charge = value;
                OnPropertyChanged("Quantity_Charge");
            }
        }
        public double? Current_Quantity
        {
            get { return _Current_Quantity; }
            set
            {
                _Current_Quantity = value;
                OnPropertyChanged("Current_Quantity");
            }
        }
        public int? Order { get; set; }
        public bool? IsRecipe { get; set; }
    }
}
