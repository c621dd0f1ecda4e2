/*
 * Holds the result envelope returned to clients, permission detection from a permission name, and
 * a unit conversion helper. Also holds plain data and request classes for suppliers, stock-input
 * orders and product suggestions, which carry no logic. StockMath reads no database and keeps no
 * state. PermissionFromName relies on Normalize so that case, surrounding spaces and Vietnamese
 * diacritics do not affect the match.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lorrovan.ViewModels
{
    /// <summary>Kết quả xử lý trả về cho client.</summary>
    public class StockResult
    {
        public bool Status { get; set; }
        public string Err_Content { get; set; }
        public bool Need_Confirm { get; set; }
        public string Confirm_Message { get; set; }
        public object Data { get; set; }
    }

    /// <summary>Quyền kho của tài khoản web, đọc từ tên quyền (Giám Đốc / Kế Toán).</summary>
    public enum StockPermission
    {
        None,
        Director,
        Accountant
    }

    /// <summary>
    /// Pure math for quantity conversion and permission detection. No database reads.
    /// </summary>
    public static class StockMath
    {
        /// <summary>Normalize Vietnamese text for "Giám Đốc"/"Kế Toán" detection (E8).</summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Lower-casing first turns 'Đ' into 'đ', which is then replaced by hand because it has
            // no canonical decomposition. FormD splits the other accented letters into a base
            // letter plus combining marks, which the loop drops, so "  Giám Đốc " becomes "giam
            // doc".
            string formD = s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in formD)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            // Recomposes what remains to FormC so the result compares as ordinary composed text.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        public static StockPermission PermissionFromName(string permissionName)
        {
            string n = Normalize(permissionName);
            // Only an exact match counts after normalizing. "KẾ TOÁN" gives Accountant, while "Kế
            // toán trưởng" or any other text gives None.
            if (n == "giam doc") return StockPermission.Director;
            if (n == "ke toan") return StockPermission.Accountant;
            return StockPermission.None;
        }

        /// <summary>
        /// (1) unitId == idUnitIngredient: tra ve quantity * quantityCharge
        /// (2) unitId == idUnitCharge: tra ve quantity
        /// Neu ca hai deu sai: tra ve false, smallest = quantity.
        /// </summary>
        public static bool TryToSmallestUnit(
            int idUnitIngredient, int idUnitCharge, int quantityCharge,
            int unitId, int quantity, out double smallest)
        {
            // Casting to double before multiplying keeps a large product from overflowing int. For
            // example, quantity 2 with quantityCharge 24 gives 48. If both ids equal unitId, this
            // first branch wins.
            if (idUnitIngredient == unitId) { smallest = (double)quantity * quantityCharge; return true; }
            if (idUnitCharge == unitId) { smallest = quantity; return true; }
            // With no match, the caller still receives the unconverted quantity and must check the
            // false return.
            smallest = quantity;
            return false;
        }
    }

    // ============ DTO ============

    public class SupplierDto
    {
        public int Id { get; set; }
        public string Supplier_Name { get; set; }
        public string Supplier_Phone { get; set; }
        public string Supplier_Address { get; set; }
        public string Suppiler_Note { get; set; }
    }

    public class InputOrderDto
    {
        public int Id { get; set; }
        public string Created_Date { get; set; }
        public int? Id_Supplier { get; set; }
        public string Suppier_Name { get; set; }
        public int? Id_Product { get; set; }
        public int? Id_Ingredients { get; set; }
        public string Product_Name { get; set; }
        public int Paid_Or_No { get; set; }
        public string Unit_Product { get; set; }
        public int Product_Quantity { get; set; }
        public int Price_Unit { get; set; }
        public int Price_Order { get; set; }
        public string Staff_Name { get; set; }
    }

    public class ProductSuggestionDto
    {
        public int? Id_Product { get; set; }
        public int? Id_Ingredient { get; set; }
        public string Name_Product { get; set; }
    }

    // ============ request ============

    public class SupplierRequest
    {
        public int? Id { get; set; }
        public string Supplier_Name { get; set; }
        public string Supplier_Phone { get; set; }
        public string Supplier_Address { get; set; }
        public string Suppiler_Note { get; set; }
    }

    public class InputListRequest
    {
        public string Start_Date { get; set; }
        public string End_Date { get; set; }
        public int? Id_Supplier { get; set; }
        public int? Inventory { get; set; }
    }

    public class InputSuggestRequest
    {
        public string Keyword { get; set; }
    }

    public class InputOrderRequest
    {
        public int? Id { get; set; }
        public int? Id_Supplier { get; set; }
        public string Suppier_Name { get; set; }
        public string Product_Name { get; set; }
        public int? Id_Ingredient { get; set; }
        public string Unit_Product { get; set; }
        public int Product_Quantity { get; set; }
        public int Price_Unit { get; set; }
        public int Price_Order { get; set; }
        public int Inventory { get; set; }
        public bool Confirm_Unit_Mismatch { get; set; }
    }
}
