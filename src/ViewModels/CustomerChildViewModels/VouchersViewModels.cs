/*
 * Rebuilds the voucher list of one campaign whenever Id_Campaign is set. Vouchers are numbered in
 * Id order. Each one gets a fixed type and class label, the user who owns it, and usage totals
 * that the database computes from matching Accumulates rows.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Lorrovan.Models;

namespace Lorrovan.ViewModels.CustomerChildViewModels
{
    /// <summary>
    /// View model of the Vouchers window: CampaignViewModels.Open_Vouchers_In_Campaign sets
    /// Id_Campaign, which loads that campaign's vouchers with their use count and used discounts
    /// (Accumulates whose Campaign_Id holds the voucher id, as the checkout writes them).
    /// </summary>
    class VouchersViewModels : BaseViewModels
    {
        private int _Id_Campaign;
        public int Id_Campaign
        {
            get => _Id_Campaign;
            set
            {
                _Id_Campaign = value;
                OnPropertyChanged("Id_Campaign");
                // The reload runs on every set, even when the same id is set again, and each
                // reload replaces List_Vouchers with a new collection.
                Load_Vouchers();
            }
        }

        private ObservableCollection<Cus_Vouchers> _List_Vouchers;
        public ObservableCollection<Cus_Vouchers> List_Vouchers
        {
            get => _List_Vouchers;
            set
            {
                _List_Vouchers = value;
                OnPropertyChanged("List_Vouchers");
            }
        }

        public void Load_Vouchers()
        {
            // The type and class labels are fixed here. A voucher whose Voucher_Type or
            // Voucher_Class is not 1 or 2 gets a null item.
            List<Vouchers_Type> types = new List<Vouchers_Type>
            {
                new Vouchers_Type { Id_Tpe = 1, Name_Type = "Giảm giá giờ chơi / đồ" },
                new Vouchers_Type { Id_Tpe = 2, Name_Type = "Miễn phí phút chơi" }
            };
            List<Vouchers_Class> classes = new List<Vouchers_Class>
            {
                new Vouchers_Class { Id_Class = 1, Name_Class = "Dùng một lần" },
                new Vouchers_Class { Id_Class = 2, Name_Class = "Dùng đến khi hết" }
            };
            using (var xContext = new BilliardsDatabaseEntities())
            {
                List_Vouchers = new ObservableCollection<Cus_Vouchers>();
                int Stt = 0;
                foreach (var Item in xContext.Vouchers.Where(c => c.Campaign_Id == Id_Campaign).OrderBy(c => c.Id).ToList())
                {
                    Stt++;
                    // Uses is a query, not a list, so Count and each Sum below run as separate
                    // database queries for this voucher.
                    var Uses = xContext.Accumulates.Where(c => c.Campaign_Id == Item.Id);
                    // A Sum over a nullable column returns null when no rows match, hence the ??
                    // 0. Hours used is granted minus remaining, so 10 granted with 4 remaining
                    // gives 6, and a missing value counts as 0.
                    List_Vouchers.Add(new Cus_Vouchers
                    {
                        Stt = Stt,
                        Voucher_Item = Item,
                        Voucher_Type_Item = types.FirstOrDefault(c => c.Id_Tpe == Item.Voucher_Type),
                        Voucher_Class_Item = classes.FirstOrDefault(c => c.Id_Class == Item.Voucher_Class),
                        User_Item = xContext.Users.FirstOrDefault(c => c.Id == Item.User_Id),
                        Use_Quantity = Uses.Count(),
                        Total_Discount_Game = Uses.Sum(c => c.Discount) ?? 0,
                        Total_Discount_Product = Uses.Sum(c => c.Discount_Product) ?? 0,
                        Total_Discount_Hours = (Item.Discount_Hours ?? 0) - (Item.Remain_Discount_Hours ?? 0)
                    });
                }
            }
        }
    }
}
