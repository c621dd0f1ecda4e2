/*
 * Declares a private container nested in the home page view model that holds the table list
 * together with orders, events and detail prices, each grouped in a dictionary for lookup by
 * table, game or table type.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Binding = System.Windows.Data.Binding;
using System.Windows.Threading;
using System.CodeDom.Compiler;
using Lorrovan.Models;
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Runtime.Remoting.Contexts;
using Context = Lorrovan.Models.BilliardsDatabaseEntities;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace Lorrovan.ViewModels
{
    public partial class HomePageViewModels : BaseViewModels
    {
        private class TableDataBundle
        {
            public ObservableCollection<Table> List_Table_Database { get; set; }
            /// <summary>
            /// The key is int?, but a Dictionary rejects a null key, so orders without a table
            /// cannot be grouped here.
            /// </summary>
            public Dictionary<int?, List<Game_Orders>> GameOrdersByTable { get; set; }
            public Dictionary<int?, List<Ouput_Orders>> OutputOrdersByTable { get; set; }
            public Dictionary<int?, Event_Register> EventsByGameId { get; set; }
            /// <summary>
            /// The key is a non-nullable table type, and each key maps to a list of price rows.
            /// </summary>
            public Dictionary<int, List<Table_Detail_Prices>> DetailPricesByTableType { get; set; }
        }


    }
}
