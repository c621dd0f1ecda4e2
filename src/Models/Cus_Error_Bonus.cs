/*
 * Row pairing an Error_Users record with a text row number, a WPF Color and a byte type code.
 */
using System;
using Lorrovan.ViewModels;

namespace Lorrovan.Models
{
    class Cus_Error_Bonus
    {
        public string Stt { get; set; }

        public Error_Users Error_User { get; set; }

        public System.Windows.Media.Color Color { get; set; }

        public byte Type { get; set; }
    }
}
