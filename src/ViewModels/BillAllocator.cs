using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrovan.ViewModels
{
    /// <summary>
    /// Công cụ phân bổ số nguyên theo kiểu Largest Remainder có trần (capped) để tách
    /// giảm giá / phí dịch vụ / thuế thành từng dòng sản phẩm trên hóa đơn. Phần dư làm tròn
    /// dồn vào dòng có phần thập phân lớn nhất; dòng đã chạm trần thì dồn sang dòng còn chỗ.
    /// Tất cả tính trên số nguyên (VND, không có phần lẻ).
    /// </summary>
    public static class BillAllocator
    {
        /// <summary>Phí dịch vụ từng dòng sản phẩm: đúng từng dòng (làm tròn), không vượt gross; dòng 0 thì 0.</summary>
        public static int[] PercentPerLine(IList<int> gross, int percent, Func<int, int> round)
        {
            var res = new int[gross.Count];
            if (percent <= 0) return res;
            for (int i = 0; i < gross.Count; i++)
            {
                // Lines with zero or negative gross get no fee and stay 0 in the result, so
                // indexes still match the input.
                if (gross[i] <= 0) continue;
                // Multiply in long before dividing: 2,000,000,000 × 10 would overflow int.
                // Example: gross 45,000 at 10% gives 4,500 before rounding.
                int v = (int)((long)gross[i] * percent / 100);
                v = round(v);
                // Rounding up may push the fee above gross, so the result is capped at gross.
                res[i] = Math.Min(v, gross[i]);
            }
            return res;
        }

        /// <summary>
        /// Chia <paramref name="total"/> cho các dòng theo <paramref name="weights"/> (không vượt quá
        /// <paramref name="caps"/> từng dòng, không âm). weight 0 = dòng không được chia.
        /// Nếu tổng weight bằng 0 thì chia theo trần.
        /// </summary>
        public static int[] Allocate(int total, IList<int> weights, IList<int> caps)
        {
            int n = weights.Count;
            var res = new int[n];
            if (total <= 0 || n == 0) return res;

            // weight các dòng có trần hoặc weight bằng 0 thì bỏ qua (không phân bổ vào dòng đó).
            long[] w = new long[n];
            // A line takes part only when both its cap and its weight are positive; the rest keep
            // 0 unless the fallback below applies.
            for (int i = 0; i < n; i++) w[i] = (caps[i] > 0 && weights[i] > 0) ? weights[i] : 0;
            long wsum = w.Sum();

            // Không có dòng nào có thể chia → fallback chia theo trần.
            if (wsum == 0)
            {
                // Fallback: if no line has a positive weight, lines are weighted by their caps
                // instead.
                for (int i = 0; i < n; i++) w[i] = caps[i] > 0 ? caps[i] : 0;
                wsum = w.Sum();
            }
            if (wsum == 0) return res;

            int remaining = total;
            // Lặp tối đa n + 2 vòng: mỗi vòng chia lại phần còn dư cho các dòng còn chỗ.
            for (int iter = 0; iter < n + 2 && remaining > 0; iter++)
            {
                // Chỉ các dòng còn chỗ mới được phân bổ trong vòng này.
                var act = new List<int>();
                // Lines already at their cap drop out, so later rounds spread what is left only
                // over lines with room.
                for (int i = 0; i < n; i++) if (w[i] > 0 && res[i] < caps[i]) act.Add(i);
                if (act.Count == 0) break;

                // Tổng weight các dòng đang hoạt động.
                long bigW = act.Sum(i => w[i]);
                var rem = new Dictionary<int, long>();
                int distributed = 0;
                foreach (int i in act)
                {
                    // Worked example: remaining 100, weights 1,1,1 gives share 100 each and amt 33
                    // each (99 in all), remainder 1 each; the leftover 1 goes to index 0 because
                    // of the tie-break.
                    long share = remaining * (long)w[i];
                    long amt = share / bigW;
                    long capRoom = caps[i] - res[i];
                    // Capping here is what leaves an amount for the next round.
                    if (amt > capRoom) amt = capRoom;
                    res[i] += (int)amt;
                    distributed += (int)amt;
                    rem[i] = share % bigW;
                }

                int leftover = remaining - distributed;
                // Phần dư do làm tròn số nguyên → dồn cho dòng có phần thập phân lớn nhất (LRM).
                foreach (int i in act.OrderByDescending(x => rem[x]).ThenBy(x => x))
                {
                    if (leftover <= 0) break;
                    if (res[i] < caps[i])
                    {
                        res[i] += 1;
                        leftover -= 1;
                    }
                }

                remaining = leftover;
                // Stops once a round hands out nothing; whatever total is still unplaced is simply
                // not allocated, so the result can sum to less than total.
                if (distributed == 0 && leftover == total) break; // không còn ai nhận được → thoát
            }
            return res;
        }

        /// <summary>
        /// Tìm số tiền phí F nhỏ nhất sao cho F + (taxable + F) * taxRatePercent / 100 = taxt.
        /// Trả -1 nếu không tồn tại.
        /// </summary>
        public static int SolveServiceFee(int taxable, int taxRatePercent, int taxt)
        {
            if (taxt <= 0) return 0;
            // Integer division truncates, so tax(f) never decreases as f grows; the binary search
            // below depends on that.
            Func<long, long> tax = f => f + (taxable + f) * taxRatePercent / 100;
            long lo = 0, hi = taxt;
            while (lo < hi)
            {
                long mid = (lo + hi) / 2;
                if (tax(mid) < taxt) lo = mid + 1; else hi = mid;
            }
            // When truncation skips the value taxt, no f matches exactly and -1 is returned.
            return tax(lo) == taxt ? (int)lo : -1;
        }

        /// <summary>
        /// Chuẩn hóa giảm giá từng dòng sản phẩm: nếu <paramref name="provided"/>
        /// khớp số dòng, tổng đúng bằng <paramref name="total"/> và mỗi dòng nằm trong [0, gross] thì dùng nguyên giá trị đó;
        /// ngược lại chia theo tỷ lệ gross (Largest Remainder). Không âm, mỗi dòng không vượt gross.
        /// </summary>
        public static int[] ResolveLineDiscounts(IList<int> gross, IList<int> provided, int total)
        {
            // Kẹp tổng vào khoảng [0, tổng gross dương].
            int totalPos = gross.Where(g => g > 0).Sum();
            // A requested discount above the positive gross sum is cut down to that sum, and a
            // negative one becomes 0.
            total = Math.Max(0, Math.Min(total, totalPos));
            int n = gross.Count;
            if (provided != null && provided.Count == n && provided.Sum() == total)
            {
                bool capOk = true;
                for (int i = 0; i < n && capOk; i++) if (provided[i] < 0 || provided[i] > gross[i]) capOk = false;
                // Given values are used as they are only when the count matches, the sum equals
                // the clamped total and every line lies within 0..gross; otherwise everything is
                // reallocated.
                if (capOk) return provided.ToArray();
            }
            // Gross acts as both weight and cap, so no line gets a discount above its own gross.
            return Allocate(total, gross, gross);
        }
    }
}
