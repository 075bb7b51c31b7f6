/*
 * Code-behind for the quantity selector control, which only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

namespace LadderTrader.Views.LadderTraderViews.LadderTools
{
    public partial class CtQtySelector : UserControl
    {
        public CtQtySelector() => InitializeComponent();
    }
}
