/*
 * Checks three calculations of the bill path: service fee and tax in BillCalculator.Compute,
 * splitting an amount under caps in BillAllocator.Allocate, and e-invoice lines from
 * InvoiceItemBuilder.Build that must add up to the bill total.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrovan.ViewModels;
using Xunit;

namespace Lorrovan.Tests
{
    public class BillTests
    {
        [Fact]
        public void Bill_adds_service_fee_then_tax_on_game_and_products()
        {
            // Worked numbers: the game's 100,000 less 20,000 is 80,000, its 5 % fee 4,000, taxable
            // 84,000, tax 8,400; product fees are 10 % after line discount (30,000 to 3,000,
            // 15,000 to 1,500), and only the VAT line is taxed, 8 % of 33,000.
            var r = BillCalculator.Compute(new BillInput
            {
                GameMoney = 100000, GameDiscount = 20000, TaxGamePercent = 10, ServiceFeeGamePercent = 5,
                ServiceFeeProductPercent = 10,
                ProductLines = new List<BillLineInput>
                {
                    new BillLineInput { Key = 1, Gross = 30000, HasVat = true, VatRate = 8 },
                    new BillLineInput { Key = 2, Gross = 20000, Discount = 5000, HasVat = false, VatRate = 10 }
                }
            });
            Assert.Equal(4000, r.ServiceFeeGame);
            Assert.Equal(84000, r.GameTaxable);
            Assert.Equal(8400, r.TaxGame);
            Assert.Equal(new[] { 3000, 1500 }, r.ProductLines.Select(l => l.ServiceFee).ToArray());
            Assert.Equal(33000 * 8 / 100, r.TaxProduct);
            Assert.Equal(5000, r.ProductDiscount);
        }

        [Fact]
        public void Allocation_respects_caps_and_sums_to_total()
        {
            // The first share stops at its cap of 2,000, yet the three still sum to 10,000.
            var a = BillAllocator.Allocate(10000, new[] { 1, 1, 1 }, new[] { 2000, 10000, 10000 });
            Assert.Equal(10000, a.Sum());
            Assert.Equal(2000, a[0]);
        }

        [Fact]
        public void Invoice_lines_add_up_to_the_bill_total()
        {
            // 88,000 is 90,000 less the 10,000 discount plus 8,000 VAT; the first line's code
            // carries game id 7.
            var items = InvoiceItemBuilder.Build(
                new InvoiceGameInput { Ids = new List<int> { 7 }, TotalMinutes = 90, Gross = 90000, Discount = 10000, VatRate = 10, Vat = 8000 },
                new List<InvoiceProductInput>(), 88000);
            Assert.Equal(88000m, items.Sum(i => i.Amount));
            Assert.Equal("DV_GAME_7", items[0].Code);
        }
    }
}
