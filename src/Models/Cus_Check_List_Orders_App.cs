/*
 * Flat report row with no change notification. It holds names, category, area and export ids, a
 * warehouse value, and integer counts with double counterparts suffixed _D. Nothing here keeps the
 * integer and double fields in step, so callers set whichever they use.
 */
namespace Lorrovan.Models
{
    public class Cus_Check_List_Orders_App
    {
        public int Stt { get; set; }
        public string Product_Name { get; set; }
        public int Quantity { get; set; }
        public int Sum_Input { get; set; }
        public int Sum_Ouput { get; set; }
        public int Type_Prod { get; set; }
        public double Quantity_D { get; set; }
        public double Sum_Input_D { get; set; }
        public double Sum_Ouput_D { get; set; }
        public int Category_Id { get; set; }
        public string Category_Name { get; set; }
        public int Area { get; set; }
        public int Id { get; set; }
        public int Id_Export { get; set; }
        public string Ingredient_Name { get; set; }
        public double Warehouse { get; set; }
        public string import_from { get; set; }
    }
}
