/*
 * Sends commands, data and print jobs from this desktop client to a remote server and to print
 * services over several channels: a raw WebSocket, Socket.IO clients created per call, SignalR hub
 * connections (both per-call HubConnection objects and the shared AppMethod.hubSignalRClient), and
 * HTTP posts, mostly through the shared AppMethod.NodeJS_httpClient. Many methods build a URL from
 * Configurations.Server_Url plus a route and query string, send it, and show failures in a
 * ModernWpf message box. The Socket.IO print methods register an "open_printer" handler, connect,
 * and emit their payload only once the print service raises that event. A few methods first change
 * the local database through Entity Framework or Dapper, such as renaming a table, moving
 * ingredient stock or copying today's prices onto game orders, and then notify the server. Several
 * methods also replace shared state in Configurations, such as MyComputer and LocalPrinter.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Lorrovan.Models;
using System.Threading.Tasks;
using System.Windows;
using SocketIOClient;
using System.IO;
using System.Text.Json;
using System.Data.Entity;
using WebSocket4Net;
using System.Threading;
using System.Security.Policy;
using System.Xml.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using WebSocketSharp;
using System.Windows.Controls;
using WebSocketSharp.Net;
using System.Windows.Threading;
using Newtonsoft.Json;
using static Dapper.SqlMapper;
using Microsoft.AspNet.SignalR.Client.Transports;
using System.Data.Common;
using Dapper;
using Google.Apis.Auth.OAuth2;

namespace Lorrovan.ViewModels
{
    public class SocketManager : BaseViewModels
    {



        /// <summary>
        /// Opens a raw WebSocket to the server and sends rs as JSON once the socket reports it is
        /// open. The task does not complete until that send has been issued.
        /// </summary>
        public async Task TriggerSocketNode(Received_Data rs)
        {
            try
            {
                bool isConnected = false;
                WebSocket4Net.WebSocket socket = new WebSocket4Net.WebSocket(Configurations.Server_Url);
                // The Opened handler sets isConnected and sends in a single step, so by the time
                // the loop below exits, the payload has already been handed to the socket.
                socket.Opened += (s, e) =>
                {
                    isConnected = true;

                    socket.Send(JsonConvert.SerializeObject(rs));
                };
                // Open only starts the handshake and then returns. The handler must be attached
                // before this call, or the Opened event could fire without being seen.
                socket.Open();

                // Check for connection established i.e. to send data
                while (!isConnected)
                {
                    // Polls every 10 ms and blocks the calling thread meanwhile. The method
                    // returns only after the Opened handler has set the flag.
                    Thread.Sleep(10);
                }

            }
            catch (Exception e)
            {

                // Exceptions thrown while building or opening the socket are shown to the user and
                // do not reach the caller.
                ModernWpf.MessageBox.Show(e.Message, "Error Connect", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        /// <summary>
        /// Connects a Socket.IO client to the given print service and, once the service signals it
        /// is ready, emits the receipt fields under "sendData".
        /// </summary>
        public async Task printReceiptOrderSize(string connectionStr, string JsonOrders, string header, string billId, string grandPrice, string nameCharge, string tel, string staffName, string email, string comment, string QR, string footer)
        {

            var client = new SocketIOClient.SocketIO(connectionStr);
            // comp.Version is read here, before connecting, and is sent as the eleventh argument,
            // between QR and footer.
            Local_Comp_Info comp = Local_Comp_Info.Selected_Comp();


            // The handler is registered before ConnectAsync so that an "open_printer" event
            // arriving right after the handshake is not missed. The emit sits inside the handler
            // so that data goes out only after that event.
            client.On("open_printer", response =>
            {
                // The receiver reads the arguments by position: twelve values, with JsonOrders
                // first and footer last. Inserting or reordering one value shifts every later
                // field.
                client.EmitAsync("sendData", JsonOrders, header, billId, grandPrice, nameCharge, tel, staffName, email, comment, QR, comp.Version, footer);
            });
            // Completes once the connection is made. The emit happens later, when "open_printer"
            // arrives.
            await client.ConnectAsync();
        }

         

        

        /// <summary>
        /// Uses the same flow and the same twelve-value "sendData" layout as printReceiptOrderSize,
        /// with the emit waiting for the service's "open_printer" event.
        /// </summary>
        public async Task printReceipt(string connectionStr, string JsonOrders, string header, string billId, string grandPrice, string nameCharge, string tel, string staffName, string email, string comment, string QR, string footer)
        {

            var client = new SocketIOClient.SocketIO(connectionStr);
            Local_Comp_Info comp = Local_Comp_Info.Selected_Comp();


            client.On("open_printer", response =>
            {
                client.EmitAsync("sendData", JsonOrders, header, billId, grandPrice, nameCharge, tel, staffName, email, comment, QR, comp.Version, footer);



            });


            await client.ConnectAsync();

        }






        /// <summary>
        /// Prints a ticket: after the service raises "open_printer", it emits tableTitle,
        /// ticketCode, ticktTime, wifiPass and daydate as "printData", in that order.
        /// </summary>
        public async Task printTicket(string socketUrl, string tableTitle, string ticketCode, string ticktTime, string wifiPass, string daydate)
        {
            var client = new SocketIOClient.SocketIO(socketUrl);

            client.On("open_printer", response =>
            {
                client.EmitAsync("printData", tableTitle, ticketCode, ticktTime, wifiPass, daydate);
            });
            await client.ConnectAsync();

        }

        /// <summary>
        /// Prints a check list through the same ready-then-emit sequence. The six "printData"
        /// arguments are read by position.
        /// </summary>
        public async Task printCheckList(string socketUrl, string notice, string currentEmplName, string currentTime, string tableTitle, string itemOrder, string total)
        {

            var client = new SocketIOClient.SocketIO(socketUrl);

            client.On("open_printer", response =>
            {
                client.EmitAsync("printData", notice, currentEmplName, currentTime, tableTitle, itemOrder, total);
            });
            await client.ConnectAsync();
        }

        /// <summary>
        /// Prints a money report: header and comData go out as two "printData" arguments after
        /// "open_printer".
        /// </summary>
        public async Task printReportMoney(string socketUrl, string header, string comData)
        {
            var client = new SocketIOClient.SocketIO(socketUrl);

            client.On("open_printer", response =>
            {
                client.EmitAsync("printData", header, comData);
            });
            await client.ConnectAsync();
        }

        /// <summary>
        /// Sends the four table labels as positional "printData" arguments once the print service
        /// reports it is ready.
        /// </summary>
        public async Task printMergin(string socketUrl, string mtable, string mtable1, string toTable, string TOTable1)
        {
            var client = new SocketIOClient.SocketIO(socketUrl);

            client.On("open_printer", response =>
            {
                client.EmitAsync("printData", mtable, mtable1, toTable, TOTable1);
            });
            await client.ConnectAsync();
        }



        /// <summary>
        /// Posts the bookings as a JSON array to the booking route through the shared HTTP client.
        /// A non-success status shows the reason phrase, while network exceptions reach the caller.
        /// </summary>
        public async Task addNewClient(ObservableCollection<TicketBooking> BookingOder)
        {
            var response = await AppMethod.NodeJS_httpClient.PostAsJsonAsync<ObservableCollection<TicketBooking>>(Configurations.Server_Url + "api/TicketBooking/addNewBooking", BookingOder);

            if (!response.IsSuccessStatusCode)
            {
                ModernWpf.MessageBox.Show(response.ReasonPhrase, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        /// <summary>
        /// Sends rs through the shared SignalR hub client after joining the group keyed by this
        /// computer's id.
        /// </summary>
        public async Task sentData(Received_Data rs)
        {
            try
            {
                Local_Comp_Info comp_infos = Local_Comp_Info.Selected_Comp();

                // The join runs first on every call, so the hub places this connection in the
                // group before "sendData" is handled.
                await AppMethod.hubSignalRClient.InvokeAsync("joinGroup_ByBrand", comp_infos.Computer_Id);

                await AppMethod.hubSignalRClient.InvokeAsync("sendData", rs);
            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }





        }


        /// <summary>
        /// Unlike the twelve-parameter overload, this one takes ten values and uses its own SignalR
        /// connection to call the hub's "printReceipt" with nine of them.
        /// </summary>
        public async Task printReceipt(string connectionStr, string data, string data2, string total_money, string data3, string data4, string data5, string data6, string data7, string data8)
        {
            Local_Comp_Info comps = Local_Comp_Info.Selected_Comp();

            try
            {
                // Each call builds a new hub connection and proxy. The proxy has to be created
                // before Start, which the ASP.NET SignalR client requires.
                HubConnection connectionSocket = new HubConnection(connectionStr);

                IHubProxy socket_enable_receive = connectionSocket.CreateHubProxy("EnableReceiver");

                // Start completes transport negotiation; the Invoke below depends on it having
                // finished.
                await connectionSocket.Start();

                await socket_enable_receive.Invoke("printReceipt",
                    data, data2, total_money, data3, data4, data5, data6, data7, data8);
            }
            catch (Exception e)
            {
                ModernWpf.MessageBox.Show(e.Message, "Error connecting", MessageBoxButton.OK, MessageBoxImage.Error);
            }




        }
        /// <summary>
        /// Loads service account credentials from the configured file, scopes them to the messaging
        /// API and returns a bearer token string. After showing any error, it returns null instead.
        /// </summary>
        public string GetAccessToken()
        {
            try
            {
                var serviceAccountCredential = (GoogleCredential)null;
                // The stream only needs to stay open while FromStream reads the credential from
                // it.
                using (var stream = new FileStream(Configurations.GetConfigFile(), FileMode.Open,
                    FileAccess.Read))
                {
                    serviceAccountCredential = GoogleCredential
                           .FromStream(stream)
                           .CreateScoped("https://www.googleapis.com/auth/firebase.messaging");
                }

                var task = ((ITokenAccess)serviceAccountCredential).GetAccessTokenForRequestAsync();
                // Wait stops waiting after 55 seconds but does not cancel the task. Result on the
                // next line then blocks until the task finishes and rethrows any failure wrapped
                // in an AggregateException, which the catch below handles.
                task.Wait(TimeSpan.FromSeconds(55));
                var access_token = task.Result;

                return access_token;
            }
            catch (Exception e)
            {
                ModernWpf.MessageBox.Show(e.Message);
                // Callers must treat null as meaning that no token is available.
                return null;
            }



        }


        /// <summary>
        /// Sends a table slip to the print service as six "printData" values after "open_printer",
        /// with room_header first and item_order last.
        /// </summary>
        public async Task sendToTableReceipt(string socket_url, string room_header, string notice, string table_title, string current_empl_name, string current_time, string item_order)
        {
            var client = new SocketIOClient.SocketIO(socket_url);

            client.On("open_printer", response =>
            {
                client.EmitAsync("printData", room_header, notice, table_title, current_empl_name, current_time, item_order);
            });

            await client.ConnectAsync();
        }





        /// <summary>
        /// Sends a report to the print service as three positional "printData" values once the
        /// service signals it is ready.
        /// </summary>
        public async Task sendReportPrinter(string socket_url, string report_header, string report_data, string date_report)
        {
            var client = new SocketIOClient.SocketIO(socket_url);

            client.On("open_printer", response =>
            {
                client.EmitAsync("printData", report_header, report_data, date_report);
            });
            await client.ConnectAsync();
        }

        /// <summary>
        /// Posts rs as JSON to the print route, with an access key and a timestamp header taken
        /// from the current session.
        /// </summary>
        public async Task printToSLC(Cus_2_Socket_DATA_Type rs)
        {
            string admin_url = Configurations.Server_Url + "api/Print/printer_smlt";

            string access_token = SecSvField.access_token;

            var json_data = JsonConvert.SerializeObject(rs);

            // Holds only the millisecond part of the current time, zero-padded to three digits. At
            // 10:15:03.007 the header is "007"; at .450 it is "450".
            string timestamp = DateTime.Now.Millisecond.ToString().PadLeft(3, '0');


            // A separate client is created so that these two headers apply to this request only
            // and are not added to the shared client.
            var http_post = new HttpClient();
            http_post.DefaultRequestHeaders.Add("Access-Key", access_token);
            http_post.DefaultRequestHeaders.Add("Timestamp", timestamp);
            try
            {
                HttpResponseMessage response = await http_post.PostAsync(admin_url, new StringContent(json_data, System.Text.Encoding.UTF8, "application/json"));

                // Turns any non-2xx status into an HttpRequestException, which the catch below
                // shows. Other exception types, such as cancellation on a timeout, reach the
                // caller.
                response.EnsureSuccessStatusCode();

                string responseContent = await response.Content.ReadAsStringAsync();

            }
            catch (HttpRequestException ex)
            {

                ModernWpf.MessageBox.Show("Error: " + ex.Message);
            }







        }

        /// <summary>
        /// Posts rs as JSON to the socket-client route with a 60-second timeout and returns without
        /// waiting for a response.
        /// </summary>
        public void TriggerSocketClient(Received_Data rs)
        {
            var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(60);
            String resultAPI = Configurations.Server_Url + "api/Report_Money/postSocketClient";

            string stringJson = JsonConvert.SerializeObject(rs);
            var data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

            try
            {
                // The returned task is not awaited, so the method returns before the server
                // answers and the catch below sees only exceptions raised while the request is
                // being started.
                http.PostAsync(resultAPI, data);
            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Error Connect", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a SignalR connection to the server and calls one hub method chosen by Type. Any
        /// Type other than 0 to 3 starts the connection and invokes nothing.
        /// </summary>
        public async Task returnData(Received_Data rs, int Type)
        {
            try
            {
                HubConnection connection = new HubConnection(Configurations.Server_Url);
                // The room header is the uuid followed directly by the access token, with no
                // separator between them.
                connection.Headers.Add("Namespace_room", SecSvField.uuid + SecSvField.access_token);

                IHubProxy someHub = connection.CreateHubProxy("EnableReceiver");

                await connection.Start();

                // Type 0 reloads bookings and Type 2 recalculates a game price, both for
                // rs.Booking_Detail.Id_Table. Type 1 reloads all tables, and Type 3 sends settings
                // with the brand, the computer and the whole rs. For example, returnData(rs, 2)
                // calls "caculatePriceGame" with the booking's table id.
                if (Type == 0)
                {
                    // rs.Booking_Detail must be set for Types 0 and 2. A null detail throws here,
                    // and the catch shows the message.
                    await someHub.Invoke("reloadDataBooking", rs.Booking_Detail.Id_Table);
                }
                else if (Type == 1)
                {
                    await someHub.Invoke("reloadDataTable");
                }
                else if (Type == 2)
                {
                    await someHub.Invoke("caculatePriceGame", rs.Booking_Detail.Id_Table);
                }
                else if (Type == 3)
                {
                    await someHub.Invoke("returnDataSetting", rs.MyBrand, rs.MyComputer, rs);

                }


            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Error connecting", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        /// <summary>
        /// Runs the Type 3 branch of returnData on its own: it uses the same header and hub, then
        /// calls "returnDataSetting".
        /// </summary>
        public async Task returnSetting(Received_Data rs)
        {



            try
            {
                HubConnection connection = new HubConnection(Configurations.Server_Url);
                connection.Headers.Add("Namespace_room", SecSvField.uuid + SecSvField.access_token);

                IHubProxy someHub = connection.CreateHubProxy("EnableReceiver");

                await connection.Start();


                await someHub.Invoke("returnDataSetting", rs.MyBrand, rs.MyComputer, rs);




            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Error connecting", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }


        public async Task caculatePriceGame(Received_Data rs)
        {
            Local_Comp_Info comp = Local_Comp_Info.Selected_Comp();




             
        }



        /// <summary>
        /// Forwards the game minutes and price values to the shared hub's "updateGameApp". Errors
        /// are not caught here, so they reach the caller.
        /// </summary>
        public async Task updateGameToServer(string tableId,double Count_Minutes,string Price_Minues, double Price_Games,int Pkg_Price)
        {
           await AppMethod.hubSignalRClient.InvokeAsync("updateGameApp",tableId, Count_Minutes, Price_Minues, Price_Games, Pkg_Price);
        }


        /// <summary>
        /// Posts rs as JSON to the copy-print route with the access key header. A non-success
        /// status shows a warning with the reason phrase.
        /// </summary>
        public async Task printToCopy(Cus_2_Socket_DATA_Type rs)
        {

            string admin_url = Configurations.Server_Url + "admin/printToCopy";
            string access_token = SecSvField.access_token;
        
            // As in printToSLC, a private client carries the Access-Key header for this request
            // only.
            var http_post = new HttpClient();

            var json_data = JsonConvert.SerializeObject(rs);

            http_post.DefaultRequestHeaders.Add("Access-Key", access_token);

            try
            {
                HttpResponseMessage h = await http_post.PostAsync(admin_url, new StringContent(json_data, System.Text.Encoding.UTF8, "application/json"));

                string responseContent = await h.Content.ReadAsStringAsync();

                if (h.IsSuccessStatusCode)
                {

                }
                else
                {
                    ModernWpf.MessageBox.Show(h.ReasonPhrase, "Cảnh báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception e)
            {
                ModernWpf.MessageBox.Show(e.Message);
            }



        }


        /// <summary>
        /// Asks the server to pass a header and a note to the client identified by uuid. All three
        /// values travel in the query string, and the body is empty.
        /// </summary>
        public async Task communToClient(string uuid, string Header, string NoteData)
        {
            // Values are appended without escaping, so callers must pass text that is already
            // valid in a query string.
            String resultAPI =
                                Configurations.Server_Url + "api/Received_Data/communToClient?" +
                                "uuid=" + uuid +
                                "&header=" + Header +
                                "&notedata=" + NoteData;




            StringContent json = new StringContent("");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Sends an action code and its data to the request route, tagged with this installation's
        /// brand, category and computer ids. The body is empty.
        /// </summary>
        public async Task requestSocket(int ActionValue, string ReceivedData)
        {
            String resultAPI =
                    Configurations.Server_Url + "api/Received_Data/requestSocket?" +
                    "brand_id=" + Configurations.Brand_Id +
                    "&category_id=" + Configurations.Category_Id +
                    "&computer_id=" + Configurations.Computer_Id +
                    "&actionValue=" + ActionValue +
                    "&receivedData=" + ReceivedData;

            StringContent json = new StringContent("");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        public async Task reloadDataBooking(string TableId, string key)
        {
            // The table id and the key are path segments, in that order.
            string resultAPI = Configurations.Server_Url + "api/Received_Data/reloadDataTable/" + TableId + "/" + key;


            StringContent json = new StringContent("");

            var response = await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }



        /// <summary>
        /// Writes the game total and minute count from rs onto the matching local game order.
        /// </summary>
        public async Task updateGame(Builed_Received_Data rs)
        {


            try
            {
                // The using block disposes the context even when SaveChangesAsync throws.
                using (BilliardsDatabaseEntities _conns = Constant.NewDBEntities())
                {
                    // actionData carries the order id as text. A non-numeric value throws
                    // FormatException, which the catch shows.
                    int gameId = Convert.ToInt32(rs.actionData);

                    Game_Orders Game_Orders_Edit = _conns.Game_Orders.FirstOrDefault(d => d.Id == gameId);

                    // When no order has that id, nothing is written and no message appears.
                    if (Game_Orders_Edit != null)
                    {
                        Game_Orders_Edit.Price_Game = rs.Total;
                        Game_Orders_Edit.Count_Minutes = rs.Count_Minutes;

                        await _conns.SaveChangesAsync();
                    }
                }




            }
            catch (Exception e)
            {



                ModernWpf.MessageBox.Show(e.Message);

            }


        }


        /// <summary>
        /// Renames a local table found by its key. Only when the save changed a row does it ask the
        /// server to reload tables and products.
        /// </summary>
        public async Task updateTableName(string TableName, string TableId)
        {
            try
            {
                BilliardsDatabaseEntities _conn = new BilliardsDatabaseEntities();

                Table Table_Selected = _conn.Tables.FirstOrDefault(tb => tb.Id_Table_Key == TableId);

                // When no table has the key, Table_Selected is null and this assignment throws.
                // The catch shows the message, and nothing is saved.
                Table_Selected.Vn_Table_Name = TableName;

                // SaveChangesAsync returns the number of rows written, so saving a name the table
                // already has gives 0 and skips both reload requests.
                if (await _conn.SaveChangesAsync() > 0)
                {
                    string resultAPI = Configurations.Server_Url + "api/Table/updateTable_Reload_Request?mode=" + 1;

                    // The two reload requests start without being awaited, so the method can
                    // finish before the server receives them. The first goes to the table route
                    // with mode 1, the second to the product route with mode 10.
                    AppMethod.NodeJS_httpClient.PostAsync(resultAPI, null);

                    resultAPI = Configurations.Server_Url + "api/Product/loadProduct_Reload_Request?mode=10";

                    AppMethod.NodeJS_httpClient.PostAsync(resultAPI, null);
                }
            }
            catch (Exception ex)
            {
                ModernWpf.MessageBox.Show(ex.Message, "Lỗi");
            }
        }

        /// <summary>
        /// Tells the server a table-related item changed, passing the title, data type name and
        /// mode in the query string.
        /// </summary>
        public async Task updateTable(string Title, string DataTypeName, int Mode)
        {
            try
            {
                String resultAPI =
                        Configurations.Server_Url + "api/Received_Data/updateTable?" +
                        "title=" + Title +
                        "&Data_Type_Name=" + DataTypeName +
                        "&mode=" + Mode;


                StringContent json = new StringContent("");

                var response = await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);

            }
            catch (Exception ex)
            {
                ModernWpf.MessageBox.Show(ex.Message, "Lỗi");
            }
        }


        /// <summary>
        /// Notifies the server about one table item, passing the table id, the table type id and
        /// the code as query values.
        /// </summary>
        public async Task updateTableItem(string TableId, string TableTypeId, string Code)
        {
            try
            {
                String resultAPI =
                     Configurations.Server_Url + "api/Received_Data/updateTableItem?" +
                    "tableId=" + TableId +
                    "&tableTypeId=" + TableTypeId +
                    "&code=" + Code;

                StringContent json = new StringContent("");

                var response = await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);

            }
            catch (Exception ex)
            {
                ModernWpf.MessageBox.Show(ex.Message, "Lỗi");
            }
        }



        /// <summary>
        /// Copies today's hourly and per-minute prices from Price_Management onto game orders,
        /// linking prices to tables by table type, in a single raw SQL update.
        /// </summary>
        public async Task updatePriceTable_ALL_Type()
        {
            var Connect = new BilliardsDatabaseEntities();

            try
            {
                var TmpDay = System.DateTime.Now;

                var TK = TmpDay.DayOfWeek;

                // Collects the table of every order that has no end time or no paid date. This
                // list later limits the update to those tables.
                List<int> LstBooking_Table_Id = (from gm in Connect.Game_Orders
                                                 where gm.End_Time == null || gm.Paid_Date == null
                                                 select gm.Id_Table).ToList();

                int Id_Hour = 0;

                List<Price_Management> Lst_Price_Booking = (from p in Connect.Price_Management
                                                            where (p.Start_Day.Hours >= TmpDay.Hour && TmpDay.Hour <= p.End_Day.Hours) && (Id_Hour == 24 || Id_Hour == TmpDay.Hour)
                                                            select p).ToList();

                string UpdatePrice = "";
                string UpdateMinute = "";

                // The day of the week selects which pair of price columns to copy. On a Friday,
                // for example, Price_Hour_Fri and Price_Minute_Fri are used.
                switch (TK)
                {
                    case DayOfWeek.Monday:
                        UpdatePrice = "Price_Hour_Mon";
                        UpdateMinute = "Price_Minute_Mon";
                        break;
                    case DayOfWeek.Tuesday:
                        UpdatePrice = "Price_Hour_Tue";
                        UpdateMinute = "Price_Minute_Tue";
                        break;
                    case DayOfWeek.Wednesday:
                        UpdatePrice = "Price_Hour_Tue";
                        UpdateMinute = "Price_Minute_Tue";
                        break;
                    case DayOfWeek.Thursday:
                        UpdatePrice = "Price_Hour_Thu";
                        UpdateMinute = "Price_Minute_Thu";
                        break;
                    case DayOfWeek.Friday:
                        UpdatePrice = "Price_Hour_Fri";
                        UpdateMinute = "Price_Minute_Fri";
                        break;
                    case DayOfWeek.Saturday:
                        UpdatePrice = "Price_Hour_Sat";
                        UpdateMinute = "Price_Minute_Sat";
                        break;
                    case DayOfWeek.Sunday:
                        UpdatePrice = "Price_Hour_Sunday";
                        UpdateMinute = "Price_Minute_Sunday";
                        break;
                }


                // The connection is disposed when the block ends. Dapper opens a closed connection
                // for the call and closes it again afterwards.
                using (System.Data.IDbConnection sql = new System.Data.SqlClient.SqlConnection(Constant.get_Connection_String()))
                {
                    string where = " where BookingTable.[Id_Table] in @BookingIdTable";
                    // When there are no open orders, the filter is dropped entirely and the update
                    // is no longer limited to a list of tables.
                    if (LstBooking_Table_Id.Count == 0) where = "";

                    // The day's column names are spliced directly into the SQL text, so they must
                    // stay fixed literals set by the switch above.
                    string sqlQuery = @"Update BookingTable " +
                                        $"set Price_Hour = pricem.{UpdatePrice}, " +
                                        $"Price_Minute = pricem.{UpdateMinute}  FROM [BilliardsDatabase].[dbo].[Price_Management] pricem " +
                                        @" left join [BilliardsDatabase].[dbo].[Table] tb on pricem.Table_Type_Id = tb.Table_Type_Id " +
                                        @" left join [BilliardsDatabase].[dbo].[Game_Orders] BookingTable on tb.Id = BookingTable.Id_Table " +
                                        $@"where CAST( :Now as time(7)) >= Start_Day and CAST(:EndDay as time(7))<= pricem.End_Day " +
                                        $"and (? = 24 or ? = :Hour) {where}";

                    // Dapper expands the BookingIdTable list into one parameter per id for the IN
                    // clause. For example, ids 3, 5 and 9 become three parameters.
                    await sql.ExecuteAsync(sqlQuery, param: new { Now = TmpDay.ToString("HH:mm:ss tt"), EndDay = TmpDay.ToString("HH:mm:ss tt"), Hour = TmpDay.Hour, BookingIdTable = LstBooking_Table_Id });
                }

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Performs the same price copy as updatePriceTable_ALL_Type, except that price rows are
        /// linked to tables through their area instead of their table type.
        /// </summary>
        public async Task updatePriceTable_ALL_Aria()
        {
            var Connect = new BilliardsDatabaseEntities();

            try
            {
                var TmpDay = System.DateTime.Now;

                var TK = TmpDay.DayOfWeek;

                List<int> LstBooking_Table_Id = (from gm in Connect.Game_Orders
                                                 where gm.End_Time == null || gm.Paid_Date == null
                                                 select gm.Id_Table).ToList();

                int Id_Hour = 0;

                List<Price_Management> Lst_Price_Booking = (from p in Connect.Price_Management
                                                            where (p.Start_Day.Hours >= TmpDay.Hour && TmpDay.Hour <= p.End_Day.Hours) && (Id_Hour == 24 || Id_Hour == TmpDay.Hour)
                                                            select p).ToList();

                string UpdatePrice = "";
                string UpdateMinute = "";

                switch (TK)
                {
                    case DayOfWeek.Monday:
                        UpdatePrice = "Price_Hour_Mon";
                        UpdateMinute = "Price_Minute_Mon";
                        break;
                    case DayOfWeek.Tuesday:
                        UpdatePrice = "Price_Hour_Tue";
                        UpdateMinute = "Price_Minute_Tue";
                        break;
                    case DayOfWeek.Wednesday:
                        UpdatePrice = "Price_Hour_Tue";
                        UpdateMinute = "Price_Minute_Tue";
                        break;
                    case DayOfWeek.Thursday:
                        UpdatePrice = "Price_Hour_Thu";
                        UpdateMinute = "Price_Minute_Thu";
                        break;
                    case DayOfWeek.Friday:
                        UpdatePrice = "Price_Hour_Fri";
                        UpdateMinute = "Price_Minute_Fri";
                        break;
                    case DayOfWeek.Saturday:
                        UpdatePrice = "Price_Hour_Sat";
                        UpdateMinute = "Price_Minute_Sat";
                        break;
                    case DayOfWeek.Sunday:
                        UpdatePrice = "Price_Hour_Sunday";
                        UpdateMinute = "Price_Minute_Sunday";
                        break;
                }


                using (System.Data.IDbConnection sql = new System.Data.SqlClient.SqlConnection(Constant.get_Connection_String()))
                {
                    string where = " where BookingTable.[Id_Table] in @BookingIdTable";
                    if (LstBooking_Table_Id.Count == 0) where = "";

                    // As in the table-type version, the day's column names are spliced into the
                    // SQL text. Any exception is swallowed without a message.
                    string sqlQuery = @"Update BookingTable " +
                                        $"set Price_Hour = pricem.{UpdatePrice}, " +
                                        $"Price_Minute = pricem.{UpdateMinute}  FROM [BilliardsDatabase].[dbo].[Price_Management] pricem " +
                                        @" left join [BilliardsDatabase].[dbo].[Aria] ar on pricem.Aria_Id = ar.Aria_Id " +
                                        @" left join [BilliardsDatabase].[dbo].[Table] tb on ar.Id_Aria = BookingTable.Id " +
                                        @" left join [BilliardsDatabase].[dbo].[Game_Orders] BookingTable on tb.Id = BookingTable.Id_Table " +
                                        $@"where CAST( :Now as time(7)) >= Start_Day and CAST(:EndDay as time(7))<= pricem.End_Day " +
                                        $"and (? = 24 or ? = :Hour) {where}";

                    await sql.ExecuteAsync(sqlQuery, param: new { Now = TmpDay.ToString("HH:mm:ss tt"), EndDay = TmpDay.ToString("HH:mm:ss tt"), Hour = TmpDay.Hour, BookingIdTable = LstBooking_Table_Id });
                }

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Asks the server to recalculate prices for every table. Failures are swallowed without
        /// any message.
        /// </summary>
        public async Task updatePriceTable_ALL()
        {
            try
            {
                String resultAPI = $"{ Configurations.Server_Url + "api/Received_Data/updatePriceTableALL"}";

                StringContent json = new StringContent("");

                await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
            }
            catch (Exception ex)
            {

            }
        }



        /// <summary>
        /// Asks the server to clear one table's booking history, with the table id as the last path
        /// segment.
        /// </summary>
        public async Task removeHistoryBooking(string TableId)
        {
            string resultAPI = Configurations.Server_Url + "api/Received_Data/removeHistoryBooking/" + TableId;

            StringContent json = new StringContent("");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Works like removeHistoryBooking, but clears the table's order history.
        /// </summary>
        public async Task removeHistoryOrder(string TableId)
        {
            string resultAPI = Configurations.Server_Url + "api/Received_Data/removeHistoryOrder/" + TableId;

            StringContent json = new StringContent("");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Sends action 8 with the coefficient as Value, after refreshing Configurations.MyComputer
        /// from the configured ids.
        /// </summary>
        public async Task resetMoney(double coefficient)
        {
            string connectionStr = Configurations.Server_Url + "requestSocket?" + "actionValue="
                                + 8 + "&Value=" + coefficient;

            // MyComputer is shared state. It is replaced before the request, so any code reading
            // it sees this installation's brand, category and computer.
            Configurations.MyComputer = new Received_Data() { MyBrand = Configurations.Brand_Id, MyCategory = Configurations.Category_Id, MyComputer = Configurations.Computer_Id };

            await AppMethod.NodeJS_httpClient.PostAsync(connectionStr, null);
        }

        public async Task resetHistoryMoney(double coefficient, string CreatedDate)
        {
            // The coefficient is scaled by ten before sending: 1.5 becomes "15", and 2 becomes
            // "20".
            string actionValue = (coefficient * 10).ToString();
            // The date is wrapped in a single-quoted, JSON-like array. A CreatedDate of X gives
            // [{'pickerDateData':'X'}].
            string data = "[{'pickerDateData':'" + CreatedDate + "'}]";

            // Formatting with "{0}" returns the text unchanged.
            string encodedData = string.Format(@"{0}", data);

            // Action 98 carries the scaled coefficient as Value and the wrapped date as Data.
            string connectionStr = Configurations.Server_Url + "requestSocket?" + "actionValue="
                                + 98 + "&Value=" + actionValue + "&Data=" + encodedData;

            await AppMethod.NodeJS_httpClient.PostAsync(connectionStr, null);
        }

        /// <summary>
        /// Sends action 97 with the caller's socket data passed through unchanged as Data.
        /// </summary>
        public async Task resetAllHistoryMoney(double coefficient, string dataReceiveBySocket)
        {
            string actionValue = (coefficient * 10).ToString();

            string encodedData = string.Format(@"{0}", dataReceiveBySocket);

            string connectionStr = Configurations.Server_Url + "requestSocket?" + "actionValue="
                                + 97 + "&Data=" + encodedData;

            await AppMethod.NodeJS_httpClient.PostAsync(connectionStr, null);
        }

        public async Task reloadDataTable()
        {
            // Asks the server to reload data for all tables, with an empty body.
            string resultAPI = Configurations.Server_Url + "api/Received_Data/reloadDataTable";

            StringContent json = new StringContent("");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Connects a Socket.IO client with two fixed extra headers and shows each
        /// "response_server" message in a dialog.
        /// </summary>
        public async Task notifyMergin()
        {
            var client = new SocketIOClient.SocketIO("http://localhost:3031", new SocketIOOptions()
            {
                ExtraHeaders = new Dictionary<string, string>() { { "Gender", "Female" }, { "Age", "99" } }
            });
            client.On("response_server", response =>
            {

                // GetValue<string> reads the event's first argument as a string.
                ModernWpf.MessageBox.Show(response.GetValue<string>());
            });
            await client.ConnectAsync();
        }


        /// <summary>
        /// Builds a Socket.IO client whose Authorization header carries the current access token as
        /// a bearer value, and logs each "response_server" message to the console.
        /// </summary>
        public async Task registerClient()
        {
            var client = new SocketIOClient.SocketIO(Configurations.Server_Url, new SocketIOOptions()
            {
                ExtraHeaders = new Dictionary<string, string>() { { "Authorization", "Bearer " + AppMethod.Access_Token + "" } }
            });

            client.On("response_server", response =>
            {
                Console.WriteLine($"Response Sever: {response}");
            });

        }


        /// <summary>
        /// Prints a QR slip: once the service raises "open_printer", it emits "printQR" with the
        /// data, a fixed caption and the QR text.
        /// </summary>
        public async Task printQR(string data, string QR, string connectionStr)
        {
            Local_Comp_Info comps = Local_Comp_Info.Selected_Comp();
            // Replaces the shared MyComputer with the ids from the selected local computer record.
            Configurations.MyComputer = new Received_Data() { MyBrand = comps.Brand_Id, MyCategory = comps.Category_Id, MyComputer = comps.Computer_Id };

            var client = new SocketIOClient.SocketIO(connectionStr);


            client.On("open_printer", response =>
            {
                client.EmitAsync("printQR", data, "Quét mã để nhận phiếu", QR);

            });
            await client.ConnectAsync();

        }

        /// <summary>
        /// Connects to the server hub, listens for "printCashBalance" messages and then invokes the
        /// same hub method with the two data strings.
        /// </summary>
        public async Task printCashBalance(string data, string data2)
        {
            string connectionStr = Configurations.Server_Url;
            Local_Comp_Info comps = Local_Comp_Info.Selected_Comp();
            Configurations.MyComputer = new Received_Data() { MyBrand = comps.Brand_Id, MyCategory = comps.Category_Id, MyComputer = comps.Computer_Id };

            HubConnection connectionSocket = new HubConnection(connectionStr);
            // The room header is built from the brand, category and computer ids.
            connectionSocket.Headers.Add("Namespace_room", Configurations.Brand_Id + Configurations.Category_Id + Configurations.Computer_Id);

            IHubProxy socket = connectionSocket.CreateHubProxy("EnableReceiver");

            // The handler is attached before Start so that a reply pushed right after the call is
            // caught. It expects exactly two string arguments.
            socket.On<string, string>("printCashBalance", (response_1, response_2) =>
            {
                ModernWpf.MessageBox.Show("received: " + response_1 + " " + response_2);
            });

            await connectionSocket.Start();

            // Exceptions are not caught in this method, so a failed Start or Invoke reaches the
            // caller.
            await socket.Invoke("printCashBalance", data, data2);
        }
         

        /// <summary>
        /// Posts an input notification that is already serialised. Success shows a completion
        /// dialog; failure shows nothing.
        /// </summary>
        public async Task inputtingNotification(string Data)
        {
            String resultAPI = Configurations.Server_Url + "AD_Create_Input_Notification";

            string stringJson = Data;
            var data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

            var response = await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, data);

            if (response.IsSuccessStatusCode) ModernWpf.MessageBox.Show("Gửi phiếu nhập thành công. Nhấn F5 để cập nhật thông tin mới nhất", "Hoàn thành", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Posts the ingredient list as a JSON array to the save-all route without checking the
        /// response.
        /// </summary>
        async Task SaveAllProductIngredient(List<AD_Product_Ingredient_Input_Notification> lstProductIngredientForIn)
        {
            String resultAPI = Configurations.Server_Url + "SaveAll_Product_Ingredient";

            string stringJson = JsonConvert.SerializeObject(lstProductIngredientForIn);
            var data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, data);
        }

        /// <summary>
        /// Posts an acceptance for an input notification, with Data already serialised. Success
        /// shows a completion dialog.
        /// </summary>
        public async Task acceptInPutNotification(string Data)
        {
            String resultAPI = Configurations.Server_Url + "AD_Accept_Input_Notification";

            string stringJson = Data;
            var data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

            var response = await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, data);

            if (response.IsSuccessStatusCode) ModernWpf.MessageBox.Show("Cập nhật thành công. Nhấn F5 để cập nhật thông tin mới nhất", "Hoàn thành", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Asks the server to delete input notifications, sending each distinct notification id
        /// once.
        /// </summary>
        public async Task RemoveInputNotifications(List<AD_Product_Ingredient_Input_Notification> lstProductIngredientForIn)
        {
            String resultAPI = Configurations.Server_Url + "delete_ADInputNotifications";
            // Items whose Id is null or zero are skipped. For example, items (Id 5, Id_In_Noti 2),
            // (Id 0, Id_In_Noti 3) and (Id 7, Id_In_Noti 2) send [2].
            var list = lstProductIngredientForIn
            .Where(x => x.Id != null && x.Id != 0)
            .Select(x => x.Id_In_Noti)
            .Distinct()
            .ToList(); string stringJson = JsonConvert.SerializeObject(list);
            var data = new StringContent(JsonConvert.SerializeObject(list), Encoding.UTF8, "application/json");


            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, data);
        }

        /// <summary>
        /// Moves CopyNumber units from one ingredient's stock record to another's within the
        /// configured brand and category, then notifies the server.
        /// </summary>
        public async Task updateIngredientManagementTransfer(string resourceIngredientId, string targetIngredientId, int CopyNumber)
        {
            try
            {
                var entity = new BilliardsDatabaseEntities();

                // For each ingredient, the newest record (the one with the highest Id) is used, so
                // older rows are never changed.
                Ingredient_Management findResource = entity.Ingredient_Management.OrderByDescending(p => p.Id).FirstOrDefault(p => p.Id_Brand == Configurations.Brand_Id &&
                                        p.Id_Category == Configurations.Category_Id &&
                                        p.Id_Ingredient == resourceIngredientId);

                Ingredient_Management findTarget = entity.Ingredient_Management.OrderByDescending(p => p.Id).FirstOrDefault(p => p.Id_Brand == Configurations.Brand_Id &&
                                        p.Id_Category == Configurations.Category_Id &&
                                        p.Id_Ingredient == targetIngredientId);

                // A transfer larger than the source holds stops with a message before anything is
                // saved: a source of 10 allows 4, leaving 6, but refuses 12. If the source
                // ingredient has no record, this line throws and the catch shows the full
                // exception.
                if (findResource.CopyNumber - CopyNumber < 0)
                {
                    ModernWpf.MessageBox.Show("Lượng không đủ vui lòng kiểm tra lại", "Thất bại");
                    return;
                }
                else
                {
                    findResource.CopyNumber -= CopyNumber;
                }

                // The target gains the same amount. If it has no record yet, a new one is created
                // holding exactly CopyNumber.
                if (findTarget != null)
                {
                    findTarget.CopyNumber += CopyNumber;
                }
                else
                {
                    entity.Ingredient_Management.Add(new Ingredient_Management
                    {
                        Id_Ingredient = targetIngredientId,
                        CopyNumber = CopyNumber,
                        Id_Brand = Configurations.Brand_Id,
                        Id_Category = Configurations.Category_Id,
                        Created_Date = DateTime.Now
                    });
                }

                // The server is contacted only when at least one row was written.
                if (await entity.SaveChangesAsync() > 0)
                {
                    String resultAPI = Configurations.Server_Url + "Update_ingredient_Management";

                    string stringJson = "";
                    var data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

                    await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, data);

                    // The synchronize body is single-quoted, JSON-like text naming the
                    // Input_Notification table, the logged-in user and the brand.
                    stringJson = "{ Table_Name : 'Input_Notification', User_Id : '" + AppMethod.User_Id_Logged + "', Id_Brand :'" + Configurations.Brand_Id + "' }";

                    data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

                    await AppMethod.NodeJS_httpClient.PostAsync(Configurations.Server_Url + "updateSynchronize", data);
                }
            }
            catch (Exception ex)
            {
                ModernWpf.MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Posts an ingredient update that is already serialised, to the same route used after a
        /// stock transfer.
        /// </summary>
        public async Task updateIngredientManagement(string Data)
        {
            String resultAPI = Configurations.Server_Url + "Update_ingredient_Management";

            string stringJson = Data;
            var data = new StringContent(stringJson, System.Text.Encoding.UTF8, "application/json");

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, data);
        }

        /// <summary>
        /// Asks the server to reload the app, with an empty body.
        /// </summary>
        public async Task reload_app_app()
        {

            String resultAPI = Configurations.Server_Url +
                "control/reload_app_app";

            StringContent inputValue = new StringContent("");
            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, inputValue);
        }

        /// <summary>
        /// Asks the server to open the cash drawer, with an empty body.
        /// </summary>
        public async Task openCashDrawer()
        {
            String resultAPI = Configurations.Server_Url +
                "control/openCashDrawer";

            StringContent inputValue = new StringContent("");
            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, inputValue);
        }
        /// <summary>
        /// Tells the server that the client identified by uuid has been completed. Transport errors
        /// show a message.
        /// </summary>
        public async Task closeToClient(string uuid)
        {

            try
            {

                string resultAPI = Configurations.Server_Url + "api/completedAccepted?uuid=" + uuid;

                await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, null);

            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }


        public async Task requestJoinRoom(string uuid)
        {
        }


        /// <summary>
        /// Prepares the customer payload for the connected app and sends it to the hub as
        /// "acceptJoinApp".
        /// </summary>
        public async Task requestJoinRoom_2(Cus_2_Socket_DATA_Type cus)
        {
            try
            {

                // Reserialises cus, keeping only the listed fields.
                var serializedProduct = JSonSeri.WhereEnabledReceivedJsonProduct(new List<object> { cus }, $"@#Id,Id_Store_Type,@#Check_Stock,@#Product_Category_Name,@#Product_Name,@#Product_Barcode,@#Product_Image,@#Vn_Name,@#Kr_Name,@#Barcode,Stock_Number,Price,@#Id_Printer,@#Data_Type_Name,@#Stock_Controll,Quantity");

                // Newtonsoft's untyped DeserializeObject turns that text into a parsed JSON
                // object, which replaces Product.
                cus.Product = JsonConvert.DeserializeObject(serializedProduct);


                cus.Brand_Name = Configurations.Brand_Name;


                // Custom printer text replaces the defaults only when IsCustomReceipt is exactly
                // true. Otherwise the default header is used, the footer is blanked, and
                // Check_Footer and the spacing sizes keep whatever cus already held.
                if (Configurations.SelectPrinter.IsCustomReceipt == true)
                {
                    cus.Msg_Default_Header = Configurations.SelectPrinter.HeaderText;
                    cus.Msg_Default_Footer = Configurations.SelectPrinter.FooterText;
                    cus.Check_Footer = Configurations.SelectPrinter.Check_Footer;
                    cus.Header_Space_Size = Configurations.SelectPrinter.Header_Space_Size;
                    cus.Footer_Space_Size = Configurations.SelectPrinter.Footer_Space_Size;
                }
                else
                {
                    cus.Msg_Default_Header = Configurations.Understore_Msg_Default_Header;
                    cus.Msg_Default_Footer = "";
                }


                HubConnection connectToSocket = new HubConnection(Configurations.Server_Url);

                // Here the room header is the computer id alone, while other methods combine
                // several ids.
                connectToSocket.Headers.Add("Namespace_room", Configurations.Computer_Id);

                IHubProxy hubProxySocket = connectToSocket.CreateHubProxy("EnableReceiver");


                await connectToSocket.Start();

                await hubProxySocket.Invoke("acceptJoinApp", cus);





            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }



        /// <summary>
        /// Sends a notification with a subtype and data to the client identified by uuid, with all
        /// values in the query string.
        /// </summary>
        public async Task notifyToClient(string uuid, int subType, string resData)
        {



            try
            {

                String resultAPI = Configurations.Server_Url + "api/Received_Data/notifyToClient?uuid="
           + uuid +
              "&subtype=" + subType +
              "&resdata=" + resData;



                StringContent json = new StringContent("");

                await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);

            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }




        /// <summary>
        /// Builds the action 3 text for a theme change. Key joins the ids with '@' (1, 2, 3 gives
        /// "1@2@3"), and Detail is single-quoted text holding the path and the colour.
        /// </summary>
        public void updateTheme(int BrandId, int CatId, int ComId, string jsonDetailPath, string themeColor)
        {
            string connectionStr = Configurations.Server_Url + "requestSocket?" + "actionValue="
                                + 3 + "&Key=" + BrandId + "@" + CatId + "@" + ComId + "&Detail=" + "{'path':'" + jsonDetailPath + "', 'themeColor':'" + themeColor + "'}";


        }


        /// <summary>
        /// Tells the server that the client identified by uuid has been accepted.
        /// </summary>
        public async Task acceptToClient(string uuid)
        {

            try
            {

                String resultAPI = Configurations.Server_Url + "api/accept?uuid=" + uuid;



                StringContent json = new StringContent("");

                await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);

            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }
        /// <summary>
        /// Reloads the local printer settings, clears their restart flag and reports the change to
        /// the server through action 10.
        /// </summary>
        public async Task resetLocalPrinter()
        {
            Configurations.LocalPrinter = Local_Computer.getLocalComputer();
            Configurations.LocalPrinter.Check_Restart = false;

            // Blocks the calling thread for one second before the request is built.
            Thread.Sleep(1000);

            // set status switch for server

            string connectionStr = Configurations.Server_Url + "requestSocket?" + "actionValue="
                                + 10 + "&Value=" + Configurations.LocalPrinter.Check_Restart;

            Configurations.MyComputer = new Received_Data() { MyBrand = Configurations.Brand_Id, MyCategory = Configurations.Category_Id, MyComputer = Configurations.Computer_Id };

            // The Value query field carries the cleared flag as text, which for false is "False".
            await AppMethod.NodeJS_httpClient.PostAsync(connectionStr, null);
        }

        /// <summary>
        /// Asks machines in this installation's room to reset through the hub's "reset-machine",
        /// passing whether all of them should restart.
        /// </summary>
        public async Task restartIntoDomain(bool Restart_All)
        {
            try
            {
                HubConnection connectToSocket = new HubConnection(Configurations.Server_Url);
                // The Authorization header holds the raw access token, without a scheme prefix.
                connectToSocket.Headers.Add("Authorization", AppMethod.Access_Token);

                connectToSocket.Headers.Add("Namespace_room", Configurations.Brand_Id + Configurations.Category_Id + Configurations.Computer_Id);

                IHubProxy hubProxySocket = connectToSocket.CreateHubProxy("EnableReceiver");



                connectToSocket.Start();

                await hubProxySocket.Invoke("reset-machine", Restart_All);

            }
            catch (Exception e)
            {
                ModernWpf.MessageBox.Show("Error!: \n Cant be established connecting to other computers. \n Detail: " + e.Message);
            }
        }


        /// <summary>
        /// Asks the server to delete tables by id. Send_Server.Cus_Delete builds the body, which
        /// names the table and its primary key column.
        /// </summary>
        public async Task deleteTables(List<int> Tables)
        {
            String resultAPI = Configurations.Server_Url + "delete_table";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Table", Primary = "Id", Id = Tables });


            // A StringContent built from a string alone is sent as text/plain in UTF-8.
            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);


        }

        /// <summary>
        /// Asks the server to set one boolean column to Flag on the given tables, matched by Id.
        /// </summary>
        public async Task UpdateColumnTable(List<int> TableIds, string Column, bool Flag)
        {
            String resultAPI = Configurations.Server_Url + "Update_Column_Tables";

            string strjson = Send_Server.Cus_Update_Column(new Cus_Update_Column() { Ids = TableIds, Column = Column, Flag = Flag, Table_Name = "Table", Primary = "Id" });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Deletes table types by Table_Type_Id, using the same delete body format.
        /// </summary>
        public async Task deleteTablesType(List<int> TableTypeIds)
        {
            String resultAPI = Configurations.Server_Url + "delete_table_type";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Table_Type", Primary = "Table_Type_Id", Id = TableTypeIds });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Deletes menu categories by Id, using the same delete body format.
        /// </summary>
        public async Task deleteMenuCategory(List<int> MenuCategoryIds)
        {

            String resultAPI = Configurations.Server_Url + "delete_category_menu";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Menu_Category", Primary = "Id", Id = MenuCategoryIds });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Deletes product categories by Id, using the same delete body format.
        /// </summary>
        public async Task deleteProductCategory(List<int> ProductCategoryIds)
        {
            String resultAPI = Configurations.Server_Url + "delete_productcategory";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Product_Category", Primary = "Id", Id = ProductCategoryIds });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Deletes products by Id, using the same delete body format.
        /// </summary>
        public async Task deleteProductInfo(List<int> ProductIds)
        {
            String resultAPI = Configurations.Server_Url + "delete_productinfo";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Product_Info", Primary = "Id", Id = ProductIds });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }


        /// <summary>
        /// Deletes ingredients by Id, using the same delete body format.
        /// </summary>
        public async Task deleteIngredient(List<int> IngredientIds)
        {
            String resultAPI = Configurations.Server_Url + "delete_ingredient";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Ingredient", Primary = "Id", Id = IngredientIds });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Asks the server to remove the print node for the printer this computer currently uses.
        /// </summary>
        public async Task deleteNodeprinter()
        {
            String resultAPI = Configurations.Server_Url + "delete_Nodeprinter";

            string strjson = Send_Server.Cus_Delete_Node_Printer(new Cus_Delete_Node_Printer_Type() { Used_Printer = Local_Computer.GetCurrentNameOfUsedPrinter() });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Deletes time price entries from Price_Management by Id.
        /// </summary>
        public async Task deleteTimePriceManager(List<int> TimePriceManangerIds)
        {
            String resultAPI = Configurations.Server_Url + "delete_time_price";

            string strjson = Send_Server.Cus_Delete(new Cus_Delete_Type() { Table_Name = "Price_Management", Primary = "Id", Id = TimePriceManangerIds });


            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Deletes one printer group by its printer id.
        /// </summary>
        public async Task deleteGroup_Nodeprinter(int item)
        {
            String resultAPI = Configurations.Server_Url + "deleteGroup_Nodeprinter";

            string strjson = Send_Server.Cus_Delete_Group_Node_Printer(new Cus_Delete_Group_Node_Printer_Type() { Id_printer = item });
            StringContent json = new StringContent(strjson);

            await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
        }

        /// <summary>
        /// Asks the server to reload the menu and then the tables. reloadTable handles its own
        /// errors, so this catch sees only failures of the menu request.
        /// </summary>
        public async Task reloadMenu()
        {
            try
            {
                String resultAPI = Configurations.Server_Url + "api/Menu/reloadMenu";

                StringContent json = new StringContent("");

                await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);

                await reloadTable();
            }
            catch (Exception ex)
            {
                ModernWpf.MessageBox.Show(ex.Message, "Lỗi");
            }

        }

        public async Task reloadTable()
        {
            try
            {
                String resultAPI = Configurations.Server_Url + "api/Table/reloadTable";

                StringContent json = new StringContent("");

                await AppMethod.NodeJS_httpClient.PostAsync(resultAPI, json);
            }
            catch (Exception ex)
            {
                ModernWpf.MessageBox.Show(ex.Message, "Lỗi");
            }

        }


        /// <summary>
        /// Sends an HTTP DELETE with the discount id as a query value. A non-success status shows a
        /// warning.
        /// </summary>
        public async Task deleteDiscount(int Id)
        {
            try
            {
                String resultAPI = Configurations.Server_Url + "delete_discount";

                HttpResponseMessage response = await AppMethod.NodeJS_httpClient
                    .DeleteAsync(resultAPI + "?Id=" + Id);

                if (!response.IsSuccessStatusCode)
                {
                    ModernWpf.MessageBox.Show(response.ReasonPhrase, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message);
            }


        }

        /// <summary>
        /// Inserts an underscore before every capital letter except one at the very start.
        /// "DataTypeName" gives "Data_Type_Name", "ABC" gives "A_B_C", and an all-lower-case word
        /// comes back unchanged.
        /// </summary>
        public static string CamlCase_to_UnderScore(string Val)
        {
            // The lookbehind (?<=.) requires some character before the capital, which is why the
            // first letter gets no underscore. $0 puts the matched capital back after the
            // underscore.
            var underscoreName = System.Text.RegularExpressions.Regex
                                .Replace(Val, "(?<=.)([A-Z])", "_$0");

            return underscoreName;
        }

        /// <summary>
        /// Posts this installation's brand, category and computer ids as form fields to the stock
        /// route. A non-success status shows the reason phrase.
        /// </summary>
        public async Task trigger_ADStocks()
        {
            try
            {

                // Each id is turned into a string by concatenating it with "".
                var fdJson = new FormUrlEncodedContent(new[]
               {
                     new KeyValuePair<string, string>("Brand_Id", Configurations.Brand_Id + ""),
                     new KeyValuePair<string, string>("Category_Id", Configurations.Category_Id + ""),
                     new KeyValuePair<string, string>("Computer_Id", Configurations.Computer_Id + ""),
               });

                var uri = Configurations.Server_Url + $"api/Received_Data/ADDStocks?";

                var httpClient = new HttpClient();
                HttpResponseMessage httpResponseMessage = await httpClient.PostAsync(uri, fdJson);

                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    ModernWpf.MessageBox.Show(httpResponseMessage.ReasonPhrase, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                }


            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }



        /// <summary>
        /// Sends the check data, payments and two table titles to the shared hub for a two-table
        /// receipt, after joining this computer's group.
        /// </summary>
        public async Task printToTableData2Receipt(List<Received_Data> checkData, string payments, string tableTitle, string table2Title)
        {


            try
            {
                await AppMethod.hubSignalRClient.InvokeAsync("joinGroup_ByBrand", Configurations.Computer_Id);

                await AppMethod.hubSignalRClient.InvokeAsync("printToTableData2Receipt", checkData, payments, tableTitle, table2Title);

            }
            catch (Exception e)
            {

                ModernWpf.MessageBox.Show(e.Message);
            }


        }


        /// <summary>
        /// Joins this computer's group on the shared hub and invokes "ADDStocks" for the product.
        /// Errors are swallowed.
        /// </summary>
        public async Task ADDStocks(int id_product)
        {
            try
            {
                await AppMethod.hubSignalRClient.InvokeAsync("joinGroup_ByBrand", Configurations.Computer_Id);

                await AppMethod.hubSignalRClient.InvokeAsync("ADDStocks", id_product);
            }
            catch (Exception e)
            {

            }



        }

        /// <summary>
        /// Joins the group, then invokes "Order" with the flag and the current user id. Any failure
        /// is ignored.
        /// </summary>
        public async Task Order(bool json)
        {
            try
            {
                await AppMethod.hubSignalRClient.InvokeAsync("joinGroup_ByBrand", Configurations.Computer_Id);

                await AppMethod.hubSignalRClient.InvokeAsync("Order", json, Configurations.user_id);
            }
            catch
            {

            }



        }

        /// <summary>
        /// Joins this computer's group, then asks the hub to load the given product into the detail
        /// view.
        /// </summary>
        public async Task loadProductIntoDetail(int productId)
        {

            try
            {
                await AppMethod.hubSignalRClient.InvokeAsync("joinGroup_ByBrand", Configurations.Computer_Id);

                AppMethod.hubSignalRClient.InvokeAsync("loadProductIntoDetail", productId);
            }
            catch (Exception e)
            {

            }
        }
    }

}
