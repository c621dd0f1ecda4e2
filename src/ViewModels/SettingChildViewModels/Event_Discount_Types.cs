/*
 * Plain Id and name pair for one kind of event discount.
 */
using Lorrovan.Models;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Lorrovan.ViewModels.SettingChildViewModels
{
    public class Event_Discount_Types
    {
        public int Id { get; set; }
        public string Name_Type { get; set; }
    }
}
