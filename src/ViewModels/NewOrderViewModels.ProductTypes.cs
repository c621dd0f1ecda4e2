/*
 * Declares two plain data holders with integer fields, each keyed by a product id, alongside an
 * empty part of the new-order view model.
 */
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    internal partial class NewOrderViewModels : BaseViewModels
    {
    }

    internal class Detail_Product
    {
        public int Id_Product { get; set; }

        public int Total_Quantity { get; set; }

        public int Total_Money { get; set; }

        public int Discount_Money { get; set; }
    }

    /// <summary>
    /// Carries only a product id and its discount, without the quantity and money totals.
    /// </summary>
    internal class Discount_Product
    {
        public int Id_Product { get; set; }
        public int Discount_Money { get; set; }
    }
}
