using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards
{
    /// <summary>
    /// Staff page (ControlBarViewModels.Open_Employer_UC, access 0): time-keeping and salary of the
    /// logged-in staff member through EmployerViewModels. WindowLoaded takes the PasswordBox in its
    /// can-execute, so it is asked before it runs.
    /// </summary>
    public partial class EmployerUC : UserControl
    {
        public EmployerUC()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                var vm = DataContext as ViewModels.EmployerViewModels;
                if (vm != null && vm.WindowLoaded.CanExecute(passwordBox)) vm.WindowLoaded.Execute(passwordBox);
            };
        }
    }
}
