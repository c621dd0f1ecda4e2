/*
 * Pairs a Unit_Product record with a row number for list display.
 */
namespace Lorrovan.Models
{
    class Cus_Unit_Product
    {
        public int Stt { get; set; }

        public Unit_Product Unit_Product { get; set; }
    }
}
