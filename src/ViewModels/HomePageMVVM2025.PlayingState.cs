/*
 * Puts a table tile back into the playing state from a Game_Orders record and tidies that table's
 * open game rows. It copies the record's start time, id and Type_Order_Success flags onto the
 * tile, then picks the table's most relevant game: an open game with Type_Order_Success true
 * first, then any open game, then the most recently ended one. Depending on that game it either
 * deletes it together with the passed record and leaves the tile checked in, or deletes other open
 * games sharing a start time and marks the tile Playing. The dialog is closed unless the chosen
 * game's Type_Order_Success is false.
 */
using System.Collections.Generic;
using System.Linq;
using Lorrovan.Models;

namespace Lorrovan.ViewModels
{
    internal partial class HomePageMVVM2025
    {
        public void LoadOrderPlaying(Game_Orders Check_Table_Start)
        {
            // The tile is matched through Current_Table.Id against the record's Id_Table; with no
            // match nothing changes.
            Cus_Table_Home Current_Table = List_Table_Item.Where(t => t.Current_Table.Id == Check_Table_Start.Id_Table).FirstOrDefault();
            if (Current_Table == null)
            {
                return;
            }
            // The timer is stopped and the tile's fields are overwritten before any database work,
            // so they stay set even on the early returns below.
            Current_Table.Timer.Stop();
            Staff_Name = "";
            Current_Table.Start_Time = Check_Table_Start.Start_Time;
            Current_Table.Order_Id = Check_Table_Start.Id;
            Current_Table.IsCheckin = false;
            // A null or false Type_Order_Success both give false here and 0 for
            // order_Success_Request.
            Current_Table.Order_Success = Check_Table_Start.Type_Order_Success == true ? true : false;
            Current_Table.isOpenDong = true;
            Current_Table.order_Success_Request = Check_Table_Start.Type_Order_Success == true ? 1 : 0;
            Current_Table.Show_Combo = false;
            Current_Table.Is_Working = false;

            using (var _context = new BilliardsDatabaseEntities())
            {
                // Open games with Type_Order_Success true come first, then other open games, then the latest End_Time.
                var latestGame = _context.Game_Orders
                    .Where(g => g.Id_Table == Check_Table_Start.Id_Table)
                    .OrderByDescending(g => g.End_Time == null && g.Type_Order_Success == true ? 1 : 0)
                    .ThenByDescending(g => g.End_Time == null ? 1 : 0)
                    .ThenByDescending(g => g.End_Time)
                    .FirstOrDefault();

                // With no game at all on the table, Status is not changed and only the dialog is
                // closed.
                if (latestGame != null)
                {

                    // Show_Combo becomes true when the chosen game has any product order with
                    // nonzero quantity.
                    var orderList = _context.Ouput_Orders.Where(c => c.Id_Game == latestGame.Id && c.Product_Quantity != 0);
                    if (orderList.Count() != 0)
                    {
                        Current_Table.Show_Combo = true;
                    }

                    // When the top game is a different open game with Type_Order_Success true,
                    // both it and the passed record are deleted, and the tile is left checked in
                    // as Playing with Show_Combo false before the dialog closes.
                    if (latestGame.Id != Check_Table_Start.Id && latestGame.End_Time == null && latestGame.Type_Order_Success == true)
                    {
                        var passedGame = _context.Game_Orders.FirstOrDefault(g => g.Id == Check_Table_Start.Id);
                        if (passedGame != null)
                        {
                            _context.Game_Orders.Remove(passedGame);
                        }
                        _context.Game_Orders.Remove(latestGame);
                        _context.SaveChanges();
                        Current_Table.Show_Combo = false;
                        Current_Table.IsCheckin = true;
                        Current_Table.Status = "Playing";
                        ((System.Windows.Input.RoutedCommand)MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand).Execute(null, null);
                        return;
                    }
                    // Other open games on this table starting at the same Start_Time as the chosen
                    // or passed game are deleted; the query runs when Any and foreach enumerate
                    // it, and one SaveChanges commits the removals.
                    var duplicateGame = _context.Game_Orders
                            .Where(g => g.Id != latestGame.Id && g.Id != Check_Table_Start.Id && g.Id_Table == Check_Table_Start.Id_Table && g.End_Time == null &&
                        (
                            g.Start_Time == latestGame.Start_Time || g.Start_Time == Check_Table_Start.Start_Time
                        ));

                    if (duplicateGame.Any())
                    {
                        foreach (var dup in duplicateGame)
                        {
                            _context.Game_Orders.Remove(dup);
                        }
                        _context.SaveChanges();
                    }
                    Current_Table.IsCheckin = false;
                    Current_Table.Status = "Playing";
                    // Only an explicit false keeps the dialog open and clears isOpenDong; a null
                    // Type_Order_Success falls through to closing it.
                    if (latestGame.Type_Order_Success == false)
                    {
                        Current_Table.isOpenDong = false;
                        return;
                    }
                }
            }
            ((System.Windows.Input.RoutedCommand)MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand).Execute(null, null);

        }
    }
}
