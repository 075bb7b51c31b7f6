/*
 * Empty view-model with no state; it inherits only property-change notification from
 * ViewModelBase.
 */
namespace LadderTrader.ViewModels.WinTrader
{
    public class WinTraderVM : ViewModelBase
    {

        public WinTraderVM()
        {

        }
    }
}
