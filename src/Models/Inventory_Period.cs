/*
 * Maps one stock-period record to the Inventory_Period table through Entity Framework data
 * annotations, and also serves as a bindable object: every mapped setter passes its property name
 * to the inherited OnPropertyChanged. The four quantity setters also pass "Difference", a
 * computed, unmapped figure. This means a change notice for Difference is issued whenever one of
 * its inputs changes, even though Difference has no setter of its own. Each row points at a
 * product or an ingredient through two nullable keys, and at a staff member through a key that
 * cannot be null. A navigation property is tied to each key.
 */
using Lorrovan.ViewModels;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lorrovan.Models
{
    [Table("Inventory_Period")]
    public class Inventory_Period : BaseViewModels
    {
        /// <summary>
        /// Backing fields; each one is read and written only through the property of the same name
        /// below.
        /// </summary>
        private int _Id;
        private int? _Id_Product;
        private int? _Id_Ingredient;
        private int _Id_Staff;
        private double _Beginning_Quantity;
        private double _Ending_Quantity;
        private double _Input_Quantity;
        private double _Output_Quantity;
        private string _Product_Name;
        private string _Unit;
        private string _Period_Type;
        private string _Staff_Name;
        private string _Note;
        private DateTime _Period_Start_Date;
        private DateTime _Period_End_Date;
        private DateTime _Created_Date;

        /// <summary>
        /// The database generates the key on insert, so a new instance can leave Id at 0 until it
        /// is saved.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id
        {
            get => _Id;
            set { _Id = value; OnPropertyChanged("Id"); }
        }

        /// <summary>
        /// Required rejects null during validation, and StringLength(20) limits both the validated
        /// length and the column length to 20 characters.
        /// </summary>
        [Required]
        [StringLength(20)]
        public string Period_Type
        {
            get => _Period_Type;
            set { _Period_Type = value; OnPropertyChanged("Period_Type"); }
        }

        /// <summary>
        /// Stored as SQL datetime, which only holds dates from 1753 onward. An unassigned DateTime
        /// (MinValue, year 1) must therefore be replaced before saving; the same applies to
        /// Period_End_Date and Created_Date.
        /// </summary>
        [Required]
        [Column(TypeName = "datetime")]
        public DateTime Period_Start_Date
        {
            get => _Period_Start_Date;
            set { _Period_Start_Date = value; OnPropertyChanged("Period_Start_Date"); }
        }

        [Required]
        [Column(TypeName = "datetime")]
        public DateTime Period_End_Date
        {
            get => _Period_End_Date;
            set { _Period_End_Date = value; OnPropertyChanged("Period_End_Date"); }
        }

        /// <summary>
        /// Both Id_Product and Id_Ingredient are nullable, so a row may reference either one;
        /// nothing in this class requires that exactly one of them is set.
        /// </summary>
        public int? Id_Product
        {
            get => _Id_Product;
            set { _Id_Product = value; OnPropertyChanged("Id_Product"); }
        }

        public int? Id_Ingredient
        {
            get => _Id_Ingredient;
            set { _Id_Ingredient = value; OnPropertyChanged("Id_Ingredient"); }
        }

        /// <summary>
        /// Held as text on the row next to the keys, and required even when neither Id_Product nor
        /// Id_Ingredient is set.
        /// </summary>
        [Required]
        [StringLength(200)]
        public string Product_Name
        {
            get => _Product_Name;
            set { _Product_Name = value; OnPropertyChanged("Product_Name"); }
        }

        [StringLength(50)]
        public string Unit
        {
            get => _Unit;
            set { _Unit = value; OnPropertyChanged("Unit"); }
        }

        public double Beginning_Quantity
        {
            get => _Beginning_Quantity;
            // Also reports "Difference", because Difference is computed from this value and cannot
            // raise its own notice. The same pairing is repeated in the other three quantity
            // setters.
            set { _Beginning_Quantity = value; OnPropertyChanged("Beginning_Quantity"); OnPropertyChanged("Difference"); }
        }

        public double Input_Quantity
        {
            get => _Input_Quantity;
            set { _Input_Quantity = value; OnPropertyChanged("Input_Quantity"); OnPropertyChanged("Difference"); }
        }

        public double Output_Quantity
        {
            get => _Output_Quantity;
            set { _Output_Quantity = value; OnPropertyChanged("Output_Quantity"); OnPropertyChanged("Difference"); }
        }

        public double Ending_Quantity
        {
            get => _Ending_Quantity;
            set { _Ending_Quantity = value; OnPropertyChanged("Ending_Quantity"); OnPropertyChanged("Difference"); }
        }

        [Required]
        public int Id_Staff
        {
            get => _Id_Staff;
            set { _Id_Staff = value; OnPropertyChanged("Id_Staff"); }
        }

        [StringLength(100)]
        public string Staff_Name
        {
            get => _Staff_Name;
            set { _Staff_Name = value; OnPropertyChanged("Staff_Name"); }
        }

        [StringLength(500)]
        public string Note
        {
            get => _Note;
            set { _Note = value; OnPropertyChanged("Note"); }
        }

        [Required]
        [Column(TypeName = "datetime")]
        public DateTime Created_Date
        {
            get => _Created_Date;
            set { _Created_Date = value; OnPropertyChanged("Created_Date"); }
        }

        /// <summary>
        /// Not stored. Worked example: Beginning 100, Input 50, Output 30 and Ending 115 give 100 +
        /// 50 - 30 - 115 = 5. The result is positive when Ending_Quantity is below what the other
        /// three imply, and negative when it is above.
        /// </summary>
        [NotMapped]
        public double Difference => Beginning_Quantity + Input_Quantity - Output_Quantity - Ending_Quantity;

        // Navigation
        [ForeignKey("Id_Product")]
        public virtual Product_Categorys Product { get; set; }

        /// <summary>
        /// Product and Ingredient follow nullable keys, so these relations are optional.
        /// </summary>
        [ForeignKey("Id_Ingredient")]
        public virtual Ingredient Ingredient { get; set; }

        /// <summary>
        /// Staff follows Id_Staff, an int that cannot be null, so Entity Framework treats this
        /// relation as required rather than optional.
        /// </summary>
        [ForeignKey("Id_Staff")]
        public virtual User Staff { get; set; }
    }
}
