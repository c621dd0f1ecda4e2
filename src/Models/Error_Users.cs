/*
 * Holds an error entry with a name, price, note and type; through BaseViewModels each of those
 * four setters calls OnPropertyChanged with its own property name, so bound views refresh. Id and
 * Created_Date are plain auto-properties and notify nothing.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Error_Users : BaseViewModels
    {
        
        private string _Error_Name;
        private string _Error_Note;
        private int? _Error_Price;
        private byte? _Type;

        public int Id { get; set; }
        public string Error_Name
        {
            get { return _Error_Name; }
            set
            {
                _Error_Name = value;
                // The string has to match the property name exactly, because bindings listen for
                // that name.
                OnPropertyChanged("Error_Name");
            }
        }
        public int? Error_Price
        {
            get { return _Error_Price; }
            set
            {
                _Error_Price = value;
                OnPropertyChanged("Error_Price");
            }
        }
        public string Error_Note
        {
            get { return _Error_Note; }
            set
            {
                _Error_Note = value;
                OnPropertyChanged("Error_Note");
            }
        }
        public DateTime? Created_Date { get; set; }
        public byte? Type
        {
            get { return _Type; }
            set
            {
                _Type = value;
                OnPropertyChanged("Type");
            }
        }
    }
}
