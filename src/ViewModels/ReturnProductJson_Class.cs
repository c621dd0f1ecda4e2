/*
 * Two plain data carriers. ReturnProductRequest holds a date range as strings plus three optional
 * id filters, where null means the id is not given. ReturnProductDto describes one
 * returned-product row: its quantities, reason, table name and staff name.
 */
namespace Lorrovan.ViewModels
{
    public class ReturnProductRequest
    {
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int? Id_Staff { get; set; }
        public int? Id_Category { get; set; }
        public int? Id_Area { get; set; }
    }

    public class ReturnProductDto
    {
        public int Id { get; set; }
        public int Stt { get; set; }
        public string Created_Date { get; set; }
        public string Table_Name { get; set; }
        public string Name_Product { get; set; }
        public int Current_Quantity { get; set; }
        public int Quantity_Product { get; set; }
        public string Reason_Product { get; set; }
        public string Name_Staff { get; set; }
    }
}
