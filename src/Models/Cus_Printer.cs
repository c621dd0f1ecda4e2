/*
 * Printer setting with an id, a printer name, an area number with its display name, and a copy
 * count. Each setter calls OnPropertyChanged with its own property name on every assignment, even
 * when the value is unchanged.
 */
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Cus_Printer:BaseViewModels
    {
        private int _Id;
        /// <summary>
        /// Printer_Area and Printer_Area_Name are set independently; nothing here keeps the name
        /// matching the area number.
        /// </summary>
        private int _Printer_Area;
        /// <summary>
        /// Copy_Number accepts any int, including zero or a negative value, because no range check
        /// is done here.
        /// </summary>
        private int _Copy_Number;
        private string _Printer_Name;
        private string _Printer_Area_Name;


        public int Id
        {
            get => _Id;
            set
            {
                _Id = value;
                OnPropertyChanged("Id");
            }
        }
        public int Printer_Area
        {
            get => _Printer_Area;
            set
            {
                _Printer_Area = value;
                OnPropertyChanged("Printer_Area");
            }
        }
        public string Printer_Name
        {
            get => _Printer_Name;
            set
            {
                _Printer_Name = value;
                OnPropertyChanged("Printer_Name");
            }
        }
        public int Copy_Number
        {
            get => _Copy_Number;
            set
            {
                _Copy_Number = value;
                OnPropertyChanged("Copy_Number");
            }
        }
        public string Printer_Area_Name
        {
            get => _Printer_Area_Name;
            set
            {
                _Printer_Area_Name = value;
                OnPropertyChanged("Printer_Area_Name");
            }
        }
    }
}
