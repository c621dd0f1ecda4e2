/*
 * Plain data holder pairing an integer type id with its display name.
 */
namespace Lorrovan.ViewModels
{
    public class Product_Or_Ingredient
    {
        public int Id_Type { get; set; }
        public string Name_Type { get; set; }
    }
}
