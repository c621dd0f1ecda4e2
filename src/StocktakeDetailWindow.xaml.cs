using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Lorrovan.ViewModels;

namespace Lorrovan
{
    public partial class StocktakeDetailWindow : Window
    {
        public StocktakeDetailWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Setup(string title, string subtitle, string[,] columns, IEnumerable rows)
        {
            Title = title;
            TitleText.Text = title;
            SubtitleText.Text = subtitle;

            GridView grid = new GridView();
            for (int i = 0; i < columns.GetLength(0); i++)
            {
                Binding b = new Binding(columns[i, 1]);
                if (columns[i, 3] != "") b.StringFormat = columns[i, 3];
                grid.Columns.Add(new GridViewColumn
                {
                    Header = columns[i, 0],
                    Width = double.Parse(columns[i, 2], CultureInfo.InvariantCulture),
                    DisplayMemberBinding = b
                });
            }
            RowsList.View = grid;
            RowsList.ItemsSource = rows;
        }

        private static string Info(string start, string end, int count, double quantity, string unit, int shown)
        {
            return "Kỳ kiểm kho: " + start + "  →  " + end +
                "   |   " + count + " dòng   |   Tổng: " + quantity.ToString("#,##0.####") + " " + unit +
                (count > shown ? "   |   (chỉ hiện " + shown + " dòng mới nhất)" : "");
        }

        public static void ShowBuy(StocktakeRowsDto<StocktakeBuyRowDto> data)
        {
            var w = new StocktakeDetailWindow();
            w.Setup(
                "Danh Sách Nhập Hàng: " + data.Item_Name,
                Info(data.Period_Start, data.Period_End, data.Total_Count, data.Total_Quantity, data.Unit, data.Rows.Count),
                new string[,]
                {
                    {"Ngày Nhập", "Created_Date", "150", ""},
                    {"Nhà Cung Cấp", "Supplier", "220", ""},
                    {"Số Lượng", "Quantity", "100", "#,##0.####"},
                    {"Đơn Vị", "Unit", "90", ""},
                    {"Quy Đổi (ĐV Nhỏ Nhất)", "Converted", "160", "#,##0.####"},
                    {"Đơn Giá", "Price_Unit", "110", "#,##0"},
                    {"Thành Tiền", "Price_Order", "120", "#,##0"},
                    {"Nhân Viên", "Staff_Name", "150", ""}
                }, data.Rows);
            w.ShowDialog();
        }

        public static void ShowSale(StocktakeRowsDto<StocktakeSaleRowDto> data)
        {
            var w = new StocktakeDetailWindow();
            w.Setup(
                "Danh Sách Bán Ra: " + data.Item_Name,
                Info(data.Period_Start, data.Period_End, data.Total_Count, data.Total_Quantity, data.Unit, data.Rows.Count),
                new string[,]
                {
                    {"Ngày Gọi", "Created_Date", "150", ""},
                    {"Bàn", "Table_Name", "130", ""},
                    {"Món", "Product_Name", "260", ""},
                    {"Số Lượng", "Quantity", "100", "#,##0.####"},
                    {"Tiêu Hao NVL", "Consumption", "120", "#,##0.####"},
                    {"Nhân Viên", "Staff_Name", "150", ""},
                    {"Thanh Toán", "Paid_Text", "130", ""}
                }, data.Rows);
            w.ShowDialog();
        }
    }
}
