/*
 * Bindable row for one item's inventory over a period. Each setter stores its value and raises a
 * change notice through the inherited OnPropertyChanged. The quantity setters also announce
 * Difference, a computed value with no backing field, so bound views re-read it whenever any
 * quantity changes.
 */
using Lorrovan.Models;
using System;


namespace Lorrovan.ViewModels
{
    public class InventoryPeriodItem : BaseViewModels
    {
        private int _Id;
        public int Id
        {
            get => _Id;
            set
            {
                _Id = value; OnPropertyChanged("Id");
            }
        }

        private int _Beginning_Quantity;
        public int Beginning_Quantity
        {
            get => _Beginning_Quantity;
            set
            {
                _Beginning_Quantity = value;
                OnPropertyChanged("Beginning_Quantity");
                // Difference has no setter, so a view refreshes it only because each quantity
                // setter raises its name too. Any new quantity that feeds the formula must do the
                // same.
                OnPropertyChanged("Difference");
            }
        }

        private int _Input_Quantity;
        public int Input_Quantity
        {
            get => _Input_Quantity;
            set
            {
                _Input_Quantity = value;
                OnPropertyChanged("Input_Quantity");
                OnPropertyChanged("Difference");
            }
        }

        private int _Output_Quantity;
        public int Output_Quantity
        {
            get => _Output_Quantity;
            set
            {
                _Output_Quantity = value;
                OnPropertyChanged("Output_Quantity");
                OnPropertyChanged("Difference");
            }
        }

        private int _Ending_Quantity;
        public int Ending_Quantity
        {
            get => _Ending_Quantity;
            set
            {
                _Ending_Quantity = value;
                OnPropertyChanged("Ending_Quantity");
                OnPropertyChanged("Difference");
            }
        }

        private int _Current_Quantity;
        public int Current_Quantity
        {
            get => _Current_Quantity;
            set
            {
                _Current_Quantity = value;
                OnPropertyChanged("Current_Quantity");
                OnPropertyChanged("Difference");
            }
        }

        /// <summary>
        /// The text properties notify only themselves, since Difference does not read them.
        /// </summary>
        private string _Name;
        public string Name
        {
            get => _Name;
            set
            {
                _Name = value; OnPropertyChanged("Name");
            }
        }

        private string _Unit;
        public string Unit
        {
            get => _Unit; 
            set
            {
                _Unit = value; OnPropertyChanged("Unit");
            }
        }

        private string _Type;
        public string Type
        {
            get => _Type;
            set
            {
                _Type = value; OnPropertyChanged("Type");
            }
        }

        private string _Note;
        public string Note
        {
            get => _Note;
            set { _Note = value; OnPropertyChanged("Note"); }
        }


        /// <summary>
        /// Difference is the gap between expected and counted stock: beginning plus input, minus
        /// output, minus ending. For example, 10 + 5 - 3 - 12 = 0 when the count matches, and an
        /// ending count of 11 gives 1. Current_Quantity takes no part in the sum.
        /// </summary>
        public int Difference
        {
            get => Beginning_Quantity + Input_Quantity - Output_Quantity - Ending_Quantity;
        }
    }
}
