using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    public class BillLineInput
    {
        public int Key { get; set; }
        public int ProductId { get; set; }
        public int Gross { get; set; }
        /// <summary>Giảm giá gõ cho dòng (được kẹp vào Gross khi tính).</summary>
        public int Discount { get; set; }
        public int UpPrice { get; set; }
        /// <summary>VAT rate của dòng: dùng cho cả tính thuế và <see cref="BillLineResult.VatRate"/>.</summary>
        public int VatRate { get; set; }
        public bool HasVat { get; set; }
    }

    public class BillLineResult
    {
        public int Key { get; set; }
        public int ProductId { get; set; }
        public int Gross { get; set; }
        public int Discount { get; set; }
        public int UpPrice { get; set; }
        public int ServiceFee { get; set; }
        public int Taxable { get; set; }
        public int VatRate { get; set; }
        public int Vat { get; set; }
        public int Amount => Taxable + Vat;
    }

    public class BillInput
    {
        public int GameMoney { get; set; }
        public int GameDiscount { get; set; }
        public int GameUpPrice { get; set; }
        public int TaxGamePercent { get; set; }
        public int ServiceFeeGamePercent { get; set; }
        /// <summary>% phí dịch vụ sản phẩm.</summary>
        public int ServiceFeeProductPercent { get; set; }
        public List<BillLineInput> ProductLines { get; set; } = new List<BillLineInput>();
        public Func<int, int> RoundUp { get; set; }
    }

    public class BillResult
    {
        public int ServiceFeeGame { get; set; }
        public int ServiceFeeProduct { get; set; }
        public int TotalServiceFee => ServiceFeeGame + ServiceFeeProduct;
        public int GameTaxable { get; set; }
        public int TaxGame { get; set; }
        public int TaxProduct { get; set; }
        public int TotalTax => TaxGame + TaxProduct;
        public int ProductDiscount { get; set; }
        public int ProductUpPrice { get; set; }
        public List<BillLineResult> ProductLines { get; set; } = new List<BillLineResult>();
    }

    /// <summary>
    /// Tính toán tài chính hóa đơn (giờ + sản phẩm): phí DV / thuế giờ + phân bổ từng dòng giảm giá,
    /// phí DV sản phẩm (phân bổ theo thành tiền sau giảm) và VAT mỗi SP theo rate riêng. Thuần toán học —
    /// không phụ thuộc database/controls để dùng chung mọi lộ thanh toán.
    /// </summary>
    public static class BillCalculator
    {
        public static BillResult Compute(BillInput input)
        {
            // With no rounding function given, values pass through unchanged.
            var round = input.RoundUp ?? (x => x);
            var r = new BillResult();

            int discount = Math.Max(0, Math.Min(input.GameDiscount, input.GameMoney));
            // The game fee is worked out on money after the discount. Example: 100,000 minus
            // 20,000 at 5% gives 4,000 before rounding.
            r.ServiceFeeGame = round((input.GameMoney - discount) * input.ServiceFeeGamePercent / 100);
            r.GameTaxable = input.GameMoney - discount + input.GameUpPrice + r.ServiceFeeGame;
            // The game tax is truncated and not rounded up, unlike the service fee.
            r.TaxGame = input.TaxGamePercent > 0 ? r.GameTaxable * input.TaxGamePercent / 100 : 0;

            // Lines with zero or negative gross are removed here, so r.ProductLines can hold fewer
            // entries than the input.
            var lines = input.ProductLines.Where(l => l.Gross > 0).ToList();
            int totalDiscount = lines.Sum(l => Math.Min(l.Discount, l.Gross));

            // Phí dịch vụ: tính trên tổng sau giảm rồi phân bổ theo tỷ lệ từng dòng (Largest Remainder, không dư).
            int netSum = lines.Sum(l => l.Gross - Math.Min(l.Discount, l.Gross));
            // The total fee is truncated once on the sum and then split, so per-line fees add up
            // exactly to it. Example: nets 30,000 and 15,000 at 10% give 4,500, split 3,000 and
            // 1,500.
            int feeTotal = netSum * input.ServiceFeeProductPercent / 100;
            var nets = lines.Select(l => l.Gross - Math.Min(l.Discount, l.Gross)).ToList();
            // Caps are unlimited, so the fee split is limited only by weights; lines with net 0
            // get a share only when every net is 0.
            var caps = lines.Select(l => int.MaxValue).ToList();
            var feeAlloc = BillAllocator.Allocate(feeTotal, nets, caps);

            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                int d = Math.Min(l.Discount, l.Gross);
                int lTax = l.Gross - d + l.UpPrice + feeAlloc[i];
                // VAT applies only when HasVat is set and the rate is above 0; the recorded
                // VatRate is 0 whenever HasVat is off.
                int vat = l.HasVat && l.VatRate > 0 ? lTax * l.VatRate / 100 : 0;
                r.ProductLines.Add(new BillLineResult
                {
                    Key = l.Key, ProductId = l.ProductId, Gross = l.Gross, Discount = d,
                    UpPrice = l.UpPrice, ServiceFee = feeAlloc[i], Taxable = lTax,
                    VatRate = l.HasVat ? l.VatRate : 0, Vat = vat
                });
                r.TaxProduct += vat;
            }

            // This is the sum of the allocation, not feeTotal, so it stays consistent with the
            // line values.
            r.ServiceFeeProduct = feeAlloc.Sum();
            r.ProductDiscount = totalDiscount;
            r.ProductUpPrice = lines.Sum(l => l.UpPrice);
            return r;
        }
    }

    /// <summary>Input cho dòng "Dịch vụ giờ chơi" trong hóa đơn (Feature=1).</summary>
    public class InvoiceGameInput
    {
        public List<int> Ids { get; set; } = new List<int>();
        /// <summary>Tổng phút chơi; quy đổi ra giờ, làm tròn 0.01.</summary>
        public decimal TotalMinutes { get; set; }
        public int Gross { get; set; }
        /// <summary>Giảm gõ tay; capped theo tổng dòng.</summary>
        public int Discount { get; set; }
        public int UpPrice { get; set; }
        public int ServiceFee { get; set; }
        public int Vat { get; set; }
        /// <summary>%VAT của dòng giờ.</summary>
        public int VatRate { get; set; }
    }

    /// <summary>Dòng sản phẩm đã nhập trong hóa đơn; có thể gộp nhiều dòng cùng ProductId.</summary>
    public class InvoiceProductInput
    {
        /// <summary>Id dòng.</summary>
        public int Id { get; set; }
        /// <summary>Id sản phẩm; &lt;=0 thì dòng không được gộp theo sản phẩm.</summary>
        public int ProductId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public int Quantity { get; set; }
        /// <summary>Kết quả tính qua <see cref="BillCalculator"/> (giảm, split, giá lên, VAT).</summary>
        public BillLineResult Line { get; set; }
    }

    /// <summary>
    /// Dựng danh sách dòng hóa đơn: một dòng giờ chơi (Feature=1) + mỗi SP (gộp theo ProductId) một dòng (Feature=1).
    /// Đảm bảo Σ item.Amount == expectedTotal (Total_Money ở mục Tổng cộng). Thuần dữ liệu, không phụ thuộc WPF/DataRow.
    /// </summary>
    public static class InvoiceItemBuilder
    {
        public static List<InvoiceItem> Build(InvoiceGameInput game, IList<InvoiceProductInput> products, int expectedTotal)
        {
            var list = new List<InvoiceItem>();

            if (game != null && game.Ids.Count > 0)
            {
                decimal hours = game.TotalMinutes > 0 ? Math.Round(game.TotalMinutes / 60m, 2) : 0m;
                // The discount is capped at the pre-discount amount, so Total never goes negative.
                int discount = Math.Max(0, Math.Min(game.Discount, game.Gross + game.UpPrice + game.ServiceFee));

                // Đơn giá = giá trước giảm (Gross+UpPrice+ServiceFee) / giờ
                decimal preDiscount = game.Gross + game.UpPrice + game.ServiceFee;
                decimal total = preDiscount - discount; // gross+up+fee - discount = taxable
                // The percentage keeps four decimals. Example: discount 20,000 on 150,000 gives
                // 13.3333.
                decimal pct = preDiscount > 0 ? Math.Round(discount * 100m / preDiscount, 4) : 0;

                list.Add(new InvoiceItem
                {
                    Code = "DV_GAME_" + string.Join("_", game.Ids),
                    Feature = 1,
                    ProdName = "Dịch vụ giờ chơi Billiards",
                    ProdUnit = "Giờ",
                    ProdQuantity = hours,
                    ProdPrice = hours > 0 ? Math.Round(preDiscount / hours, 2) : 0,
                    Discount = pct,
                    DiscountAmount = discount,
                    Total = total,
                    VATRate = game.VatRate,
                    VATAmount = game.Vat,
                    Amount = total + game.Vat,
                    Extra = BuildExtra(game.UpPrice, game.ServiceFee, discount, pct)
                });
            }

            if (products != null)
            {
                var groups = products
                    .Where(p => p.Line != null && p.Line.Gross > 0)
                    .GroupBy(p => p.ProductId > 0 ? p.ProductId : -p.Id)
                    .ToList();
                foreach (var g in groups)
                {
                    var first = g.First();
                    int qty = g.Sum(x => x.Quantity);
                    int gross = g.Sum(x => x.Line.Gross);
                    int up = g.Sum(x => x.Line.UpPrice);
                    int fee = g.Sum(x => x.Line.ServiceFee);
                    int discount = g.Sum(x => x.Line.Discount);
                    int vat = g.Sum(x => x.Line.Vat);

                    decimal total = gross + up + fee;
                    decimal taxable = total - discount; // = Σ(g-d+u+f) = line.Taxable
                    decimal pct = total > 0 ? Math.Round(discount * 100m / total, 4) : 0;

                    list.Add(new InvoiceItem
                    {
                        Code = "SP_ITEM_" + first.Id.ToString("D6"),
                        Feature = 1,
                        ProdName = string.IsNullOrEmpty(first.Name) ? "Sản phẩm" : first.Name,
                        ProdUnit = string.IsNullOrEmpty(first.Unit) ? "Cái" : first.Unit,
                        ProdQuantity = qty,
                        ProdPrice = qty > 0 ? Math.Round(total / qty, 2) : 0,
                        Discount = pct,
                        DiscountAmount = discount,
                        Total = taxable,
                        VATRate = first.Line.VatRate,
                        VATAmount = vat,
                        Amount = taxable + vat,
                        Extra = BuildExtra(up, fee, discount, pct)
                    });
                }
            }

            // Đối chiếu tổng: hóa đơn phải khớp Total_Money. Chênh lệch nhỏ do làm tròn được dồn vào một dòng.
            if (list.Count > 0)
            {
                // Gaps come from rounding quantity, price and percentage, and from per-line VAT
                // truncation upstream.
                decimal gap = expectedTotal - list.Sum(i => i.Amount);
                // Gaps above 1,000 in either direction stop the build instead of being absorbed.
                if (Math.Abs(gap) > 1000m)
                {
                    // Chênh > 1.000đ = lỗi nghiệp vụ (overcharge/sai số)
                    throw new InvalidOperationException(
                        $"Chênh lệch tính toán hóa đơn quá lớn: {Math.Abs(gap):N0}đ (Tổng hóa đơn {list.Sum(i => i.Amount):N0}đ, Total_Money {expectedTotal:N0}đ)");
                }
                if (gap != 0)
                {
                    // Ưu tiên dồn vào dòng giờ chơi, nếu không có thì dồn vào dòng có Total cao nhất
                    var target = list.FirstOrDefault(i => i.Code.StartsWith("DV_GAME_"))
                              ?? list.OrderByDescending(i => i.Total).First();
                    target.Total += gap;
                    target.Amount += gap;
                }
            }

            return list;
        }

        private static string BuildExtra(int up, int fee, int discount, decimal pct)
        {
            var parts = new List<string>();
            if (up > 0) parts.Add("Tăng giá: " + up.ToString("N0") + "đ");
            if (fee > 0) parts.Add("Phí DV: " + fee.ToString("N0") + "đ");
            if (discount > 0) parts.Add("Giảm: " + discount.ToString("N0") + "đ (" + pct.ToString("F2") + "%)");
            return string.Join(" | ", parts);
        }
    }
}
