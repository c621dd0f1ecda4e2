/*
 * Code-behind for the page listing error and bonus reasons.
 */
using System.Windows.Controls;

namespace Lorrovan.UserControlBilliards.ManagerChilds
{
    /// <summary>
    /// Error/bonus reasons (ManagerViewModels.Open_Error_Bonus_Reason): TypeErrorBonusViewModels.
    /// </summary>
    public partial class TypeErrorBonusUC : UserControl
    {
        public TypeErrorBonusUC()
        {
            InitializeComponent();
            // DataContext is not set here; on each Loaded, WindowLoaded runs with null only when
            // it is a TypeErrorBonusViewModels.
            Loaded += (s, e) => (DataContext as ViewModels.ManagerChildViewModels.TypeErrorBonusViewModels)?.WindowLoaded.Execute(null);
        }
    }
}
