/*
 * Rebuilds the bill of one table (Id_Table) from the database. It first clears the voucher and
 * discount state, then fills List_Game_Orders and the flat List_Game_And_Product_Orders grid from
 * three sources in a fixed order. The table's unpaid game orders come first, each followed by its
 * unpaid product lines. Next come games already paid that still have unpaid product lines on this
 * table, and last come unpaid product lines with no game. Game rows and standalone product rows
 * share one running Stt counter, and once the context is disposed every game in
 * ListView_Game_Orders is selected and Game_Orders_Selection_Changed is run.
 */
using Lorrovan.Helpers;
using Lorrovan.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps;
using WebSocketSharp;
using static System.Net.Mime.MediaTypeNames;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace Lorrovan.ViewModels
{
    public partial class DetailTableNewVersionViewModel : BaseViewModels
    {
        /// <summary>
        /// Id_Table must be set before the call. ListView_Game_Orders is read without a null check
        /// after the lists are filled, so a null list view ends in the catch below with the lists
        /// already rebuilt.
        /// </summary>
        public void Load_All_Record()
        {
            try
            {
                // One context serves every query in the method and is disposed before the list
                // view is touched, so the selection command runs only after all reads have
                // finished.
                using (BilliardsDatabaseEntities db = new BilliardsDatabaseEntities())
                {

                    // Current and _Old discount values, the voucher, the minute total and the
                    // accumulate note are all reset, so nothing computed by the previous load
                    // survives into this one.
                    VoucherCodeInput = null;
                    Selected_Voucher = null;
                    Discount = 0;
                    Discount_Product = 0;


                    Discount_Event_Game_Old = 0;
                    Discount_Event_Product_Old = 0;
                    Discount_Old = 0;
                    Discount_Product_Old = 0;
                    Selected_Voucher = null;

                    Total_All_Minutes = 0;
                    Input_Note_Accumulate = null;

                    // Unpaid games of this table are sorted with open games first: a null End_Time
                    // sorts as 0 and any other as 1, and ties are broken by End_Time, latest
                    // first. Games ending at 10:00 and 11:00 plus one still running come out as
                    // running, 11:00, 10:00.
                    ObservableCollection<Game_Orders> dt = new ObservableCollection<Game_Orders>(db.Game_Orders.Where(c => c.Paid_Date == null & c.Id_Table == Id_Table).OrderBy(c => c.End_Time == null ? 0 : 1).ThenByDescending(c => c.End_Time));

                    // One counter numbers game rows and standalone product rows across all three
                    // sections. Two unpaid games take 1 and 2, a paid game found later takes 3,
                    // and the first product line with no game takes 4. Product lines listed under
                    // a game get no Stt here.
                    int corresponding_table_stt_num = 0;
                    // The grid list gets a fresh collection, while List_Game_Orders is emptied in
                    // place. Each game row added to the grid gets a matching Cus_Game_Orders entry
                    // with the same Stt.
                    List_Game_And_Product_Orders = new ObservableCollection<Game_And_Product_Orders>();
                    List_Game_Orders.Clear();

                    foreach (var i in dt)
                    {
                        var Game_Order_Item = i;
                        var k = new Game_And_Product_Orders();
                        corresponding_table_stt_num = corresponding_table_stt_num + 1;

                        k = new Game_And_Product_Orders();
                        k.Id = Game_Order_Item.Id;
                        k.Stt = corresponding_table_stt_num;
                        k.Item_Name = "Tiền giờ";



                        // A game row's name is the fixed label, plus a second line of "KM : " and
                        // the event name. The suffix is added only when Id_Event points to an
                        // existing Event_Discounts row with a non-empty name.
                        string Event_Name = "";
                        if (Game_Order_Item.Id_Event != null)
                        {
                            Event_Discounts itemEvent = db.Event_Discounts.Where(c => c.Id == Game_Order_Item.Id_Event).FirstOrDefault();
                            if (itemEvent != null)
                            {
                                Event_Name = itemEvent.Event_Name;
                            }
                        }

                        if (!string.IsNullOrEmpty(Event_Name))
                        {
                            k.Item_Name = k.Item_Name + "\nKM : " + Event_Name;
                        }



                        k.Id_Table_Transform = Game_Order_Item.Id_Table_Transform;

                        // A null or unknown Id_Table_Transform makes SingleOrDefault return null,
                        // so the name stays empty. Two tables with the same id would throw, and
                        // the outer catch would report it.
                        Table tRANSFORM_TABLE = db.Tables.Where(c => c.Id == Game_Order_Item.Id_Table_Transform).SingleOrDefault();
                        string transform_table_name = "";
                        if (tRANSFORM_TABLE != null)
                        {
                            transform_table_name = tRANSFORM_TABLE.Vn_Table_Name;
                        }
                        k.Name_Table_Transform = transform_table_name;




                        k.Id_Staff = Game_Order_Item.Id_Staff;
                        // The string test only catches a value whose text is empty, such as a null
                        // nullable. The id is converted in memory and captured through an
                        // anonymous object, so the query compares against a plain int. No matching
                        // user, or any failure during the lookup, gives "Unknow".
                        if (!string.IsNullOrEmpty(Game_Order_Item.Id_Staff.ToString()))
                        {
                            var Customer_First = new
                            {
                                Id_Customer = Convert.ToInt32(Game_Order_Item.Id_Staff)
                            };
                            try
                            {
                                User users = db.Users.Where(x => x.Id == Customer_First.Id_Customer).SingleOrDefault();
                                if (users != null)
                                {
                                    k.Staff_Call_Name = users.Real_Name;
                                }
                                else
                                {
                                    k.Staff_Call_Name = "Unknow";
                                }
                            }
                            catch (Exception)
                            {
                                k.Staff_Call_Name = "Unknow";
                            }

                        }
                        else
                        {
                            k.Staff_Call_Name = "Unknow";
                        }

                        k.Id_Customer = Game_Order_Item.Id_Customer;
                        k.Created_Date = Game_Order_Item.Created_Date;
                        k.Start_Time = Game_Order_Item.Start_Time;
                        k.End_Time = Game_Order_Item.End_Time;

                        // For game rows the quantity column holds Count_Minutes, while Price_Unit
                        // and Price_Game fill the unit and line price.
                        k.Price_Per_Unit = Game_Order_Item.Price_Unit;
                        k.Total_Price = Game_Order_Item.Price_Game;
                        k.Quantity = Game_Order_Item.Count_Minutes;

                        k.Is_Product = false;

                        k.Game_Order_Item = Game_Order_Item;

                        // The sum is evaluated by the database, and a game with no product lines
                        // yields null. Convert.ToInt32 on a null value gives 0, so an empty game
                        // shows a total of 0.
                        int? tong = db.Ouput_Orders.Where(c => c.Id_Game == k.Id).Sum(c => c.Product_Price);
                        try
                        {
                            tong = Convert.ToInt32(tong);

                        }
                        catch (Exception)
                        {
                            tong = 0;
                        }

                        // The total counts every product line of the game, paid or zero-quantity
                        // included, unlike the rows listed below. A game with a paid 30000 line
                        // and an unpaid 20000 line shows 50000 here, but only the 20000 row
                        // appears under it.
                        k.Total_Price_All_Record = tong;

                        Cus_Game_Orders Cus_And_Game = new Cus_Game_Orders();
                        Cus_And_Game.Stt = corresponding_table_stt_num;
                        // Any text in Id_Customer must parse as an int and match a customer. A
                        // non-numeric value or a missing row throws here, outside any inner try,
                        // and ends the whole load in the outer catch. The name found goes onto the
                        // grid row k, while Cus_And_Game gets an explicit null only in the else
                        // branch.
                        if (!string.IsNullOrEmpty(Game_Order_Item.Id_Customer))
                        {
                            var Cus_Of_Game = new
                            {
                                Id_Customer = Convert.ToInt32(Game_Order_Item.Id_Customer)
                            };
                            k.Customer_Name = db.Customers.SingleOrDefault(x => x.Id == Cus_Of_Game.Id_Customer).Real_Name;
                        }
                        else
                        {
                            Cus_And_Game.Customer_Name = null;
                        }
                        Cus_And_Game.Game_Order = Game_Order_Item;

                        // Each game row is added before its product lines, so in the grid a game
                        // is directly followed by its own products.
                        List_Game_Orders.Add(Cus_And_Game);
                        List_Game_And_Product_Orders.Add(k);

                        // Only unpaid lines with a non-zero quantity of this game become rows.
                        // Each row carries Id_Game, which ties it to the game row above.
                        ObservableCollection<Ouput_Orders> dt_output = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == k.Id & c.Paid_Date == null & c.Product_Quantity != 0));
                        foreach (var item in dt_output)
                        {
                            var y = item;
                            Game_And_Product_Orders k2 = new Game_And_Product_Orders();

                            k2.Id = y.Id;
                            k2.Item_Name = y.Product_Name;  // name
                            k2.Id_Staff = y.Id_Staff;
                            // Id_Customer is stored as text on the row, so a null value becomes an
                            // empty string through ToString.
                            k2.Id_Customer = y.Id_Customer.ToString();
                            k2.Created_Date = y.Created_Date;
                            k2.Price_Per_Unit = y.Price_Unit;
                            k2.Total_Price = y.Product_Price;  // name
                            k2.Quantity = y.Product_Quantity;

                            k2.Id_Table_Transform = y.Id_Table_Transform;

                            Table tRANSFORM_TABLE_2 = db.Tables.Where(c => c.Id == y.Id_Table_Transform).SingleOrDefault();
                            string transform_table_name_2 = "";
                            if (tRANSFORM_TABLE_2 != null)
                            {
                                transform_table_name_2 = tRANSFORM_TABLE_2.Vn_Table_Name;
                            }
                            k2.Name_Table_Transform = transform_table_name_2;



                            k2.Is_Product = true;
                            k2.Id_Game = y.Id_Game;

                            k2.Output_Order_Item = y;

                            // Here ?. makes a missing customer give a null name instead of
                            // throwing. A value that Convert.ToInt32 cannot turn into an int would
                            // still throw to the outer catch.
                            if (!string.IsNullOrEmpty(y.Id_Customer.ToString()))
                            {
                                var ID_Cus = new
                                {
                                    Id_Customer = Convert.ToInt32(y.Id_Customer)
                                };
                                k2.Customer_Name = db.Customers.SingleOrDefault(x => x.Id == ID_Cus.Id_Customer)?.Real_Name;
                            }
                            else
                            {
                                k2.Customer_Name = null;
                            }

                            // The staff name for a product line is looked up by reading Status as
                            // a user id, not Id_Staff. A missing user makes .Real_Name throw, and
                            // the catch sets "Unknow".
                            if (!string.IsNullOrEmpty(y.Status.ToString()))
                            {
                                var ID_Cus = new
                                {
                                    Id_Customer = Convert.ToInt32(y.Status)
                                };
                                try
                                {
                                    k2.Staff_Call_Name = db.Users.SingleOrDefault(x => x.Id == ID_Cus.Id_Customer).Real_Name;
                                }
                                catch (Exception)
                                {
                                    k2.Staff_Call_Name = "Unknow";
                                }
                            }
                            else
                            {
                                k2.Staff_Call_Name = "Unknow";
                            }




                            if (y.Paid_Date != null)
                            {
                                k2.Is_Payment = true;
                            }

                            // Product lines go only into the grid, since List_Game_Orders holds
                            // game entries alone.
                            List_Game_And_Product_Orders.Add(k2);
                        }
                    }


                    // get closed game that decrease minutes. and store orders into same id_game
                    var Get_Orders_59_60_Minutes_In_Hour = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Table == Id_Table & c.Paid_Date == null & c.Id_Game != null & c.Product_Quantity != 0));
                    // The table's unpaid, non-zero product lines that belong to some game are
                    // ordered newest first. Ids are then collected in first-seen order, so games
                    // follow the time of their latest line.
                    var Output_59_60 = new ObservableCollection<Ouput_Orders>(Get_Orders_59_60_Minutes_In_Hour.OrderByDescending(c => c.Created_Date));


                    // When the table has no such lines, the paid-game section is skipped.
                    if (Output_59_60.Count != 0)
                    {


                        // Each game id is kept once, in first-seen order. Lines created at 10:05
                        // for game 7, 10:03 for game 4 and 10:01 for game 7 give the ids 7 then 4.
                        ObservableCollection<int> Another_Id_Game = new ObservableCollection<int>();
                        foreach (var item in Output_59_60)
                        {
                            if (!Another_Id_Game.Contains(Convert.ToInt32(item.Id_Game)))
                            {
                                Another_Id_Game.Add(Convert.ToInt32(item.Id_Game));
                            }
                        }

                        foreach (var item2 in Another_Id_Game)
                        {
                            // Check if game paid and modifiy minutes, but remind orders..
                            var Id_Game_Payment = new
                            {
                                Id_Game_Payment = item2
                            };

                            // Only games with a Paid_Date pass this check. An unpaid game of this
                            // table already got its row in the first loop, and this check keeps it
                            // from being added again. A duplicate id would make SingleOrDefault
                            // throw.
                            var Check_Game_Payment = db.Game_Orders.Where(c => c.Id == Id_Game_Payment.Id_Game_Payment & c.Paid_Date != null).SingleOrDefault();

                            if (Check_Game_Payment != null)
                            {
                                var Game_Order_Item = Check_Game_Payment;

                                var wrapper = new
                                {
                                    _Item = new Game_And_Product_Orders()
                                };
                                // The paid game continues the shared numbering, taking 3 when two
                                // unpaid games came first.
                                corresponding_table_stt_num = corresponding_table_stt_num + 1;

                                wrapper._Item.Id = Game_Order_Item.Id;
                                wrapper._Item.Stt = corresponding_table_stt_num;
                                // Unlike the first loop, no event suffix is added to this label.
                                wrapper._Item.Item_Name = "Tiền giờ";


                                wrapper._Item.Id_Table_Transform = Game_Order_Item.Id_Table_Transform;

                                Table tRANSFORM_TABLE = db.Tables.Where(c => c.Id == Game_Order_Item.Id_Table_Transform).SingleOrDefault();
                                string transform_table_name = "";
                                if (tRANSFORM_TABLE != null)
                                {
                                    transform_table_name = tRANSFORM_TABLE.Vn_Table_Name;
                                }
                                wrapper._Item.Name_Table_Transform = transform_table_name;

                                if (!string.IsNullOrEmpty(Game_Order_Item.Id_Staff.ToString()))
                                {
                                    var Customer_First = new
                                    {
                                        Id_Customer = Convert.ToInt32(Game_Order_Item.Id_Staff)
                                    };

                                    try
                                    {
                                        // Without ?., a missing user throws on .Real_Name, and the
                                        // catch turns that into "Unknow".
                                        wrapper._Item.Staff_Call_Name = db.Users.SingleOrDefault(x => x.Id == Customer_First.Id_Customer).Real_Name;
                                    }
                                    catch (Exception)
                                    {
                                        wrapper._Item.Staff_Call_Name = "Unknow";
                                    }
                                }
                                else
                                {
                                    wrapper._Item.Staff_Call_Name = "Unknow";
                                }

                                wrapper._Item.Id_Staff = Game_Order_Item.Id_Staff;
                                wrapper._Item.Id_Customer = Game_Order_Item.Id_Customer;
                                wrapper._Item.Created_Date = Game_Order_Item.Created_Date;
                                wrapper._Item.Start_Time = Game_Order_Item.Start_Time;
                                wrapper._Item.End_Time = Game_Order_Item.End_Time;

                                wrapper._Item.Price_Per_Unit = Game_Order_Item.Price_Unit;
                                wrapper._Item.Total_Price = Game_Order_Item.Price_Game;
                                wrapper._Item.Quantity = Game_Order_Item.Count_Minutes;

                                wrapper._Item.Is_Product = false;

                                // This is the only place where a game row is marked paid, since
                                // every game reaching here has a Paid_Date.
                                wrapper._Item.Is_Payment = true;

                                wrapper._Item.Game_Order_Item = Game_Order_Item;

                                // The same database sum as for unpaid games is used, with null
                                // becoming 0 through Convert.ToInt32.
                                int? tong_2 = db.Ouput_Orders.Where(c => c.Id_Game == wrapper._Item.Id).Sum(c => c.Product_Price);
                                try
                                {
                                    tong_2 = Convert.ToInt32(tong_2);

                                }
                                catch (Exception)
                                {
                                    tong_2 = 0;
                                }

                                wrapper._Item.Total_Price_All_Record = tong_2;

                                Cus_Game_Orders Cus_And_Game = new Cus_Game_Orders();
                                Cus_And_Game.Stt = corresponding_table_stt_num;
                                if (!string.IsNullOrEmpty(Game_Order_Item.Id_Customer))
                                {
                                    var Cus_Of_Game = new
                                    {
                                        Id_Customer = Convert.ToInt32(Game_Order_Item.Id_Customer)
                                    };
                                    // A non-numeric id or a missing customer throws here without
                                    // an inner try, which ends the load in the outer catch.
                                    wrapper._Item.Customer_Name = db.Customers.SingleOrDefault(x => x.Id == Cus_Of_Game.Id_Customer).Real_Name;
                                }
                                else
                                {
                                    Cus_And_Game.Customer_Name = null;
                                }
                                Cus_And_Game.Game_Order = Game_Order_Item;

                                List_Game_Orders.Add(Cus_And_Game);
                                List_Game_And_Product_Orders.Add(wrapper._Item);

                                // The same filter as the first loop applies, so only this paid
                                // game's unpaid lines with a non-zero quantity are listed under
                                // it.
                                ObservableCollection<Ouput_Orders> dt_output = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Game == wrapper._Item.Id & c.Paid_Date == null & c.Product_Quantity != 0));
                                foreach (var item in dt_output)
                                {
                                    var y = item;
                                    Game_And_Product_Orders k2 = new Game_And_Product_Orders();

                                    k2.Id = y.Id;
                                    k2.Item_Name = y.Product_Name;  // name
                                    k2.Id_Staff = y.Id_Staff;
                                    k2.Id_Customer = y.Id_Customer.ToString();
                                    k2.Created_Date = y.Created_Date;
                                    k2.Price_Per_Unit = y.Price_Unit;
                                    k2.Total_Price = y.Product_Price;  // name
                                    k2.Quantity = y.Product_Quantity;

                                    k2.Id_Table_Transform = y.Id_Table_Transform;

                                    Table tRANSFORM_TABLE_2 = db.Tables.Where(c => c.Id == y.Id_Table_Transform).SingleOrDefault();
                                    string transform_table_name_2 = "";
                                    if (tRANSFORM_TABLE_2 != null)
                                    {
                                        transform_table_name_2 = tRANSFORM_TABLE_2.Vn_Table_Name;
                                    }
                                    k2.Name_Table_Transform = transform_table_name_2;


                                    k2.Is_Product = true;
                                    k2.Id_Game = y.Id_Game;

                                    k2.Output_Order_Item = y;

                                    if (y.Paid_Date != null)
                                    {
                                        k2.Is_Payment = true;
                                    }

                                    if (!string.IsNullOrEmpty(y.Id_Customer.ToString()))
                                    {
                                        var ID_Cus = new
                                        {
                                            Id_Customer = Convert.ToInt32(y.Id_Customer)
                                        };
                                        // A missing customer gives a null name, as in the first
                                        // loop.
                                        k2.Customer_Name = db.Customers.SingleOrDefault(x => x.Id == ID_Cus.Id_Customer)?.Real_Name;
                                    }
                                    else
                                    {
                                        k2.Customer_Name = null;
                                    }

                                    if (!string.IsNullOrEmpty(y.Status.ToString()))
                                    {
                                        var ID_Cus = new
                                        {
                                            Id_Customer = Convert.ToInt32(y.Status)
                                        };
                                        try
                                        {
                                            // A missing user, read from Status as for the other
                                            // product lines, falls back to "Unknow" through the
                                            // catch.
                                            k2.Staff_Call_Name = db.Users.SingleOrDefault(x => x.Id == ID_Cus.Id_Customer).Real_Name;
                                        }
                                        catch (Exception)
                                        {
                                            k2.Staff_Call_Name = "Unknow";
                                        }
                                    }
                                    else
                                    {
                                        k2.Staff_Call_Name = "Unknow";
                                    }


                                    // These lines follow their paid game row directly and get no
                                    // Stt.
                                    List_Game_And_Product_Orders.Add(k2);
                                }
                            }

                        }

                    }

                    // list products that orders and not open game
                    var Get_Orders_Out_Have_Id_Game = new ObservableCollection<Ouput_Orders>(db.Ouput_Orders.Where(c => c.Id_Table == Id_Table & c.Paid_Date == null & c.Id_Game == null & c.Product_Quantity != 0));
                    // Lines with no game come last, newest first, and each takes the next Stt.
                    // After two unpaid games and one paid game, the first of them is numbered 4.
                    var Output_Have_Id_Game = new ObservableCollection<Ouput_Orders>(Get_Orders_Out_Have_Id_Game.OrderByDescending(c => c.Created_Date));

                    foreach (var item in Output_Have_Id_Game)
                    {
                        var y = item;

                        var wrapper = new
                        {
                            _Item_Product = new Game_And_Product_Orders()
                        };
                        corresponding_table_stt_num = corresponding_table_stt_num + 1;


                        wrapper._Item_Product.Id = y.Id;
                        // Unlike product lines under a game, these rows get their own Stt, because
                        // they stand alone in the grid.
                        wrapper._Item_Product.Stt = corresponding_table_stt_num;
                        wrapper._Item_Product.Item_Name = y.Product_Name;  // name
                        wrapper._Item_Product.Id_Staff = y.Id_Staff;
                        wrapper._Item_Product.Id_Customer = y.Id_Customer.ToString();
                        wrapper._Item_Product.Created_Date = y.Created_Date;
                        wrapper._Item_Product.Price_Per_Unit = y.Price_Unit;
                        wrapper._Item_Product.Total_Price = y.Product_Price;  // name
                        wrapper._Item_Product.Quantity = y.Product_Quantity;


                        wrapper._Item_Product.Id_Table_Transform = y.Id_Table_Transform;

                        Table tRANSFORM_TABLE_3 = db.Tables.Where(c => c.Id == y.Id_Table_Transform).SingleOrDefault();
                        string transform_table_name_3 = "";
                        if (tRANSFORM_TABLE_3 != null)
                        {
                            transform_table_name_3 = tRANSFORM_TABLE_3.Vn_Table_Name;
                        }
                        wrapper._Item_Product.Name_Table_Transform = transform_table_name_3;

                        wrapper._Item_Product.Is_Product = true;
                        // Id_Game is always null here, given the query filter above.
                        wrapper._Item_Product.Id_Game = y.Id_Game;

                        wrapper._Item_Product.Output_Order_Item = y;

                        if (!string.IsNullOrEmpty(y.Id_Customer.ToString()))
                        {
                            var ID_Cus = new
                            {
                                Id_Customer = Convert.ToInt32(y.Id_Customer)
                            };
                            // A missing customer gives a null name. A value that cannot be
                            // converted to an int still throws to the outer catch.
                            wrapper._Item_Product.Customer_Name = db.Customers.SingleOrDefault(x => x.Id == ID_Cus.Id_Customer)?.Real_Name;
                        }
                        else
                        {
                            wrapper._Item_Product.Customer_Name = null;
                        }

                        if (!string.IsNullOrEmpty(y.Status.ToString()))
                        {
                            var ID_Cus = new
                            {
                                Id_Customer = Convert.ToInt32(y.Status)
                            };
                            try
                            {
                                // Status is read as the user id, and a missing user throws on
                                // .Real_Name, which the catch turns into "Unknow".
                                wrapper._Item_Product.Staff_Call_Name = db.Users.SingleOrDefault(x => x.Id == ID_Cus.Id_Customer).Real_Name;
                            }
                            catch (Exception)
                            {
                                wrapper._Item_Product.Staff_Call_Name = "Unknow";
                            }
                        }
                        else
                        {
                            wrapper._Item_Product.Staff_Call_Name = "Unknow";
                        }



                        List_Game_And_Product_Orders.Add(wrapper._Item_Product);
                    }

                }

                // The list view is read only when it already has items. All of them are selected,
                // and the command runs with the list view as its parameter. A null command, or a
                // CanExecute of false, skips the call.
                if (ListView_Game_Orders.Items.Count > 0)
                {
                    ListView_Game_Orders.SelectAll();
                    if (Game_Orders_Selection_Changed?.CanExecute(ListView_Game_Orders) == true)
                    {
                        Game_Orders_Selection_Changed.Execute(ListView_Game_Orders);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during loading shows only the exception message. The lists keep
                // whatever rows were added before the failure, and the discount fields stay
                // cleared.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
