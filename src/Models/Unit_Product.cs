namespace Lorrovan.Models
{
    /// <summary>
    /// Unit a product or ingredient is counted in.
    /// </summary>
    public class Unit_Product
    {
        public int Id { get; set; }
        public string Unit_Name { get; set; }
    }
}
