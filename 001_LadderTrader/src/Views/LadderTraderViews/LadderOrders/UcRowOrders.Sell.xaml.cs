/*
 * Code-behind for the sell-side order row control, which only loads its markup.
 */
using LadderTrader.ViewModels.ChartTrLadder;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

namespace LadderTrader.Views.LadderTraderViews.LadderOrders
{
    public partial class UcRowOrdersSell : UserControl
    {
        public UcRowOrdersSell() => InitializeComponent();
    }
}
