/*
 * Pairs a background brush with a list of Cus_Table_Home items shown as one group.
 */
using Lorrovan.Models;
using System.Collections.Generic;
using System.Windows.Media;

namespace Lorrovan.ViewModels
{
    public class TableGroup
    {
        public Brush Background { get; set; }
        public List<Cus_Table_Home> Items { get; set; }
    }
}
