using System;
using System.Windows;
using System.Windows.Documents;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Người giới thiệu, handed on to the checkout with the game.
        /// </summary>
        public Models.User User_Introduce { get; set; }

        /// <summary>
        /// Phiếu báo món khi thanh toán: tên quán, bàn, danh sách món ("+ tên\n"), giờ và nhân viên
        /// </summary>
        private FlowDocument CreateProductReceipt(string Shop_Name, string Table_Name, string Ouput_List, DateTime Current, string Staff_Name)
        {
            FlowDocument doc = new FlowDocument() { PageWidth = 270, ColumnWidth = 270, PagePadding = new Thickness(3), FontFamily = new System.Windows.Media.FontFamily("Courier New"), FontSize = 12 };
            Paragraph head = new Paragraph() { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold };
            head.Inlines.Add(Shop_Name);
            head.Inlines.Add(new LineBreak());
            head.Inlines.Add("Bàn : " + Table_Name);
            doc.Blocks.Add(head);
            Paragraph body = new Paragraph();
            body.Inlines.Add(Ouput_List);
            doc.Blocks.Add(body);
            Paragraph foot = new Paragraph() { FontSize = 10 };
            foot.Inlines.Add(Current.ToString("dd/MM/yyyy HH:mm"));
            foot.Inlines.Add(new LineBreak());
            foot.Inlines.Add("NV : " + Staff_Name);
            doc.Blocks.Add(foot);
            return doc;
        }
    }
}
