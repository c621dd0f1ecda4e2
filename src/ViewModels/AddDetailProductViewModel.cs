/*
 * An empty view model whose constructor sets no state.
 */
namespace Lorrovan.ViewModels
{
    class AddDetailProductViewModel : BaseViewModels
    {
        public AddDetailProductViewModel()
        { 
        
        }
    }
}
