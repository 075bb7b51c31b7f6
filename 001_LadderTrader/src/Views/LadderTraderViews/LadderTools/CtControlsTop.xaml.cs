/*
 * Code-behind for the top tool bar that forwards the reverse and close button clicks to commands
 * on the ChartTrLadderVM it is bound to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xaml;
using LadderTrader.ViewModels.ChartTrLadder;

namespace LadderTrader.Views.LadderTraderViews.LadderTools
{
    public partial class CtControlsTop : UserControl
    {
        public CtControlsTop() => InitializeComponent();

        private void ReverseOrderButton_Click(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a ChartTrLadderVM, for example null before binding, the click
            // does nothing.
            if (!(DataContext is ChartTrLadderVM vm))
                return;

            vm.CmdRevOrder.Execute(null);
        }
        
        private void CloseOrderButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is ChartTrLadderVM vm))
                return;
            
            // Runs the close command with a null parameter.
            vm.CmdCloseOrder.Execute(null);
        }
    }
}
