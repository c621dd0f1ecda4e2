/*
 * Per-ingredient stock row with summed input, summed output and current quantity as doubles;
 * Current_Quantity is stored as given, not derived from the sums.
 */
namespace Lorrovan.Models
{
    public class Cus_Check_List_Ingredients
    {
        public Ingredient Ingredient { get; set; }
        public double Sum_Input { get; set; }
        public double Sum_Output { get; set; }
        public double Current_Quantity { get; set; }
    }
}
