using System;
using System.Windows;
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Interaction logic for NewOrderUC.xaml (paid bills / revenue list).
    /// </summary>
    public partial class NewOrderUC : UserControl
    {
        public int Page { get; set; }

        public NewOrderUC()
        {
            InitializeComponent();
            Page = 1;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ViewModels.NewOrderViewModels).WindowLoaded.Execute(this);
        }

        private void Data_Order_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var viewmodel_temp = (ViewModels.NewOrderViewModels)this.DataContext;
            var scrollViewer = e.OriginalSource as ScrollViewer;
            if (scrollViewer == null || scrollViewer.VerticalOffset == 0 || scrollViewer.ScrollableHeight == 0) return;
            if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
            {
                Page++;
                viewmodel_temp.Scroll_Order_Load_More.Execute(new Passing_Scroll { Page = Page, OrderUC_Control = this });
            }
        }

        /// <summary>
        /// Shows a small progress window holding the named elements the delete-by-filter job
        /// reads (this_Progress_Bar_Window, this_Status_textblock); the caller closes it.
        /// </summary>
        public Window Show_Progress_Time_Frame()
        {
            var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 20 };
            var statusText = new TextBlock();
            var panel = new StackPanel();
            panel.Children.Add(progressBar);
            panel.Children.Add(statusText);
            var window = new Window { Content = panel, Width = 400, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen, Title = "Đang xử lý" };
            NameScope.SetNameScope(window, new NameScope());
            window.RegisterName("this_Progress_Bar_Window", progressBar);
            window.RegisterName("this_Status_textblock", statusText);
            window.Show();
            return window;
        }
    }

    /// <summary>
    /// Carries the next page number and the requesting paid-bills list to the load-more command.
    /// </summary>
    public class Passing_Scroll
    {
        public int Page { get; set; }
        public NewOrderUC OrderUC_Control { get; set; }
    }
}
