/*
 * Per-category count row holding the category object, its name, integer input and output sums and
 * an error quantity, all set by callers.
 */
namespace Lorrovan.Models
{
    public class Cus_Check_List_Orders
    {
        public Product_Categorys Product_Categorys { get; set; }
        public string Category_Name { get; set; }
        public int Sum_Input { get; set; }
        public int Sum_Ouput { get; set; }
        public int Error_Quantity { get; set; }
    }
}
