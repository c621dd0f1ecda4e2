/*
 * Lets the user move the start time of a game order that has not ended yet. On window load it
 * finds the order whose Id matches Id_Game and shows its time of day. The change command keeps the
 * stored date, swaps in the edited time, saves and closes the window. Id_Game must be set before
 * either command runs.
 */
namespace Lorrovan.ViewModels
{
    using Lorrovan.Models;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    internal class ChangeStartTimeViewModels : BaseViewModels
    {
        private TimeSpan _Start_Time_Changed;

        public int Id_Game { get; set; }

        public ICommand WindowLoaded { get; set; }
        public TimeSpan Start_Time_Changed { get => _Start_Time_Changed; set { _Start_Time_Changed = value; OnPropertyChanged("Start_Time_Changed"); } }
        public ICommand Change_Start_Time_Command { get; set; }

        private Window ChangeStartTimeWindow { get; set; }

        public ChangeStartTimeViewModels()
        {
            // Runs only with a non-null parameter and keeps the window so the change command can
            // close it later.
            WindowLoaded = new RelayCommand<object>((p) => { if (p == null) return false; else return true; }, (p) =>
             {
                 ChangeStartTimeWindow = p as Window;
                 var data = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Id_Game).SingleOrDefault();
                 // An order that already has End_Time keeps the edit box at its default of zero.
                 if (data != null && data.End_Time == null)
                 {
                     Start_Time_Changed = data.Start_Time.Value.TimeOfDay;
                 }
             });
            Change_Start_Time_Command = new RelayCommand<object>((p) => { return true; }, (p) =>
             {
                 var data = DataProvider.Ins.Data.Game_Orders.Where(c => c.Id == Id_Game).SingleOrDefault();
                 if (data != null && data.End_Time == null)
                 {
                     // Example: a start at 14:30 on some day, edited to 15:00, becomes 15:00 on
                     // that same day.
                     data.Start_Time = data.Start_Time.Value.Date + Start_Time_Changed;
                     DataProvider.Ins.Data.SaveChanges();
                     // The null check covers the case where the window was never stored by the
                     // load command.
                     ChangeStartTimeWindow?.Close();
                 }
             });
        }
    }
}
