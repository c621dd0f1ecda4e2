/*
 * Plain holder pairing a card purchase with its customer card and training card plus an Stt
 * number; its properties raise no change notification.
 */
using Lorrovan.Models;

namespace Lorrovan.ViewModels.CustomerChildViewModels
{
    class Cus_Customer_Buy_Cards : BaseViewModels
    {
        public Customer_Buy_Cards Customer_Buy_Cards { get; set; }
        public Customer_Cards Customer_Cards { get; set; }
        public Training_Cards Training_Cards { get; set; }
        public int Stt { get; set; }
    }
}
