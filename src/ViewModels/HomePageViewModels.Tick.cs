using Lorrovan.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels
    {
        /// <summary>
        /// One minute of play on a table started or resumed from this page: the minute is billed
        /// at the price band of the table type in force now (bands of the day the game started),
        /// or at Price_Unit when the type has no band for that day, and the order is saved.
        /// </summary>
        private static void Table_Timer_Tick(Cus_Table_Home Table_Item, Table Check_Price_Table, Game_Orders Game_Order, int currentDay, int Price_Unit)
        {
            try
            {
                using (var _db = new BilliardsDatabaseEntities())
                {
                    string Day_Text = currentDay.ToString();
                    int Id_Table_Type = Check_Price_Table.Id_Table_Type ?? 0;
                    var Day_Prices = _db.Table_Detail_Prices.Where(c => c.Id_Table == Id_Table_Type && c.Apply_Days.Contains(Day_Text)).ToList();
                    var bundle = new TableDataBundle
                    {
                        DetailPricesByTableType = new Dictionary<int, List<Table_Detail_Prices>> { { Id_Table_Type, Day_Prices } }
                    };
                    int Minute_Price = Day_Prices.Count == 0 ? Price_Unit : CalculateTablePrice(Check_Price_Table, _db, bundle);

                    Game_Order.IsFree = _db.Game_Orders.Where(c => c.Id == Game_Order.Id).Select(c => c.IsFree).FirstOrDefault();
                    Game_Order.Count_Minutes = (Game_Order.Count_Minutes ?? 0) + 1;
                    Game_Order.Price_Game = Game_Order.IsFree == 1 ? 0 : (Game_Order.Price_Game ?? 0) + Minute_Price;
                    Game_Order.Price_Unit = Game_Order.IsFree == 1 ? 0 : Game_Order.Price_Unit;
                    Table_Item.Table_Game_Money = Game_Order.Price_Game.Value;
                    TimeSpan time = TimeSpan.FromMinutes(Game_Order.Count_Minutes.Value);
                    Table_Item.Table_Timer = $"{(int)time.TotalHours:00}:{time.Minutes:00}";

                    _db.Entry(Game_Order).State = EntityState.Modified;
                    _db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[Table_Timer_Tick] " + ex.Message);
            }
        }
        // What a click on a table button carries (table id from the Tag, staff id from the Content).
        private class CusClickStart
        {
            public int Id_Table { get; set; }
            public int Id_Staff { get; set; }
        }
        private class UILib
        {
            public int Id_Table { get; set; }
            public int Id_Staff { get; set; }
        }

        // The table a click works on: its tile, its open game, its row and base price.
        private class CusClickStart1
        {
            public CusClickStart obj { get; set; }
            public Cus_Table_Home Table_Item { get; set; }
            public Game_Orders Check_Table_Start { get; set; }
            public Table Check_Price_Table { get; set; }
            public int Price_Unit { get; set; }
            public int Counter { get; set; }
        }
        private class _table
        {
            public UILib Click_Info { get; set; }
            public Cus_Table_Home Table_Item { get; set; }
            public Game_Orders Check_Table_Start { get; set; }
            public Table Check_Price_Table { get; set; }
            public int Price_Unit { get; set; }
            public int Counter { get; set; }
        }

        // A started or resumed game: its minute timer bills the game through Table_Timer_Tick.
        private class CusClickStart1a
        {
            public CusClickStart1 obj1 { get; set; }
            public int currentDay { get; set; }
            public Game_Orders _Check_Game_Order { get; set; }
            public void Timer_Tick(object sender, EventArgs e)
            {
                Table_Timer_Tick(obj1.Table_Item, obj1.Check_Price_Table, _Check_Game_Order, currentDay, obj1.Price_Unit);
            }
        }
        private class _holder
        {
            public _table Table_Info { get; set; }
            public int currentDay { get; set; }
            public Game_Orders _Check_Game_Order { get; set; }
            public void Planned_Timer_Tick(object sender, EventArgs e)
            {
                Table_Timer_Tick(Table_Info.Table_Item, Table_Info.Check_Price_Table, _Check_Game_Order, currentDay, Table_Info.Price_Unit);
            }
        }
        // A resumed game ticks exactly as a planned one.
        private class _paused_holder : _holder
        {
            public void Paused_Timer_Tick(object sender, EventArgs e) => Planned_Timer_Tick(sender, e);
        }
    }
}
