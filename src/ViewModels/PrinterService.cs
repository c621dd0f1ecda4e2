using Lorrovan.Models;
using Newtonsoft.Json;

namespace Lorrovan.ViewModels {
    /// <summary>Máy in của một khu vực. Area_Id = 0 là máy in quầy bar (không gắn bàn nào).</summary>
    public class PrinterConfigDto {
        /// <summary>
        /// Id identifies the saved printer entry, while Area_Id picks the area; area 0 is the bar
        /// and belongs to no table.
        /// </summary>
        public int Id { get; set; }
        public string Printer_Name { get; set; }
        public int Area_Id { get; set; }
        public string Area_Name { get; set; }
        /// <summary>
        /// Copy_Number is the number of copies printed per job.
        /// </summary>
        public int Copy_Number { get; set; }
        /// <summary>Máy in này có đang được Windows nhận diện (cài đủ driver) hay không.</summary>
        public bool Installed { get; set; }
        public PrinterConfigDto() { }
    }

    /// <summary>Khu vực gắn máy in. Id 0 = quầy bar.</summary>
    public class PrinterAreaDto {
        public int Id { get; set; }
        public string Name { get; set; }
        public PrinterAreaDto() { }
    }

    /// <summary>Ngân hàng — để chọn mã BIN khi nhập tài khoản nhận tiền chuyển khoản + sinh QR thanh toán.</summary>
    public class BankDto {
        /// <summary>
        /// Bin is the bank identifier placed in transfer payment QR codes; Code and Short_Name are
        /// for display and lookup.
        /// </summary>
        public string Code { get; set; }
        public string Bin { get; set; }
        public string Name { get; set; }
        public string Short_Name { get; set; }
        public BankDto() { }
    }

    /// <summary>Tài khoản nhận tiền chuyển khoản (Bank_Account).</summary>
    public class BankAccountDto {
        public long Id { get; set; }
        public string Bank_Name { get; set; }
        public string Bank_Code { get; set; }
        public string Bank_Bin { get; set; }
        public string Account_Name { get; set; }
        public string Account_Num { get; set; }
        public BankAccountDto() { }
    }

    public class PrinterConfigRequest {
        /// <summary>
        /// Null Id means a new printer entry; a value refers to an existing one.
        /// </summary>
        public int? Id { get; set; }
        public string Printer_Name { get; set; }
        public int Area_Id { get; set; }
        public int Copy_Number { get; set; }
        public PrinterConfigRequest() { }
    }

    public class BankAccountRequest {
        /// <summary>
        /// Null Id means a new account; the bank is chosen by BIN, and its name and code come from
        /// the bank list.
        /// </summary>
        public long? Id { get; set; }
        public string Bank_Bin { get; set; }
        public string Account_Name { get; set; }
        public string Account_Num { get; set; }
        public BankAccountRequest() { }
    }
}
