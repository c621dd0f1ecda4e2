/*
 * Bindable table record with two names, a type, a price, a zone, the Table_Mac and Mobile_Mac
 * strings, a colour and an active flag. Each of these setters stores its value and passes its name
 * to the inherited OnPropertyChanged. Id and Created_Date are plain auto-properties that issue no
 * notice.
 */
using Lorrovan.ViewModels;
using System;

namespace Lorrovan.Models
{
    public class Table: BaseViewModels
    {
        private string _Vn_Table_Name;
        /// <summary>
        /// Table_Mac and Mobile_Mac are free text with no format or uniqueness check in this class.
        /// </summary>
        private string _Table_Mac;
        private string _Mobile_Mac;
        /// <summary>
        /// Background_Color is a plain string whose format is not validated here, so code that
        /// turns it into a colour must handle bad values.
        /// </summary>
        private string _Background_Color;
        private string _Kr_Table_Name;
        /// <summary>
        /// Id_Table_Type and Id_Zone are plain nullable ints; no navigation property or check ties
        /// them to other rows here.
        /// </summary>
        private int? _Id_Table_Type;
        /// <summary>
        /// Table_Price is an int?, so it holds whole amounts only; null means unset and makes any
        /// lifted arithmetic with it null.
        /// </summary>
        private int? _Table_Price;
        private int? _Id_Zone;
        /// <summary>
        /// Active is a byte?, so besides 0 to 255 it can also be null.
        /// </summary>
        private byte? _Active;
        public int Id { get; set; }
        public string Vn_Table_Name
        {
            get
            {
                return _Vn_Table_Name;
            }
            set
            {
                _Vn_Table_Name = value;
                OnPropertyChanged("Vn_Table_Name");
            }
        }
        public int? Id_Table_Type
        {
            get
            {
                return _Id_Table_Type;
            }
            set
            {
                _Id_Table_Type = value;
                OnPropertyChanged("Id_Table_Type");
            }
        }
        public int? Table_Price
        {
            get
            {
                return _Table_Price;
            }
            set
            {
                _Table_Price = value;
                OnPropertyChanged("Table_Price");
            }
        }
        public string Table_Mac
        {
            get
            {
                return _Table_Mac;
            }
            set
            {
                _Table_Mac = value;
                OnPropertyChanged("Table_Mac");
            }
        }
        public string Mobile_Mac
        {
            get
            {
                return _Mobile_Mac;
            }
            set
            {
                _Mobile_Mac = value;
                OnPropertyChanged("Mobile_Mac");
            }
        }
        public byte? Active
        {
            get
            {
                return _Active;
            }
            set
            {
                _Active = value;
                OnPropertyChanged("Active");
            }
        }
        public int? Id_Zone
        {
            get
            {
                return _Id_Zone;
            }
            set
            {
                _Id_Zone = value;
                OnPropertyChanged("Id_Zone");
            }
        }
        public DateTime? Created_Date { get; set; }
        public string Background_Color
        {
            get
            {
                return _Background_Color;
            }
            set
            {
                _Background_Color = value;
                OnPropertyChanged("Background_Color");
            }
        }
        public string Kr_Table_Name
        {
            get
            {
                return _Kr_Table_Name;
            }
            set
            {
                _Kr_Table_Name = value;
                OnPropertyChanged("Kr_Table_Name");
            }
        }
    }
}
