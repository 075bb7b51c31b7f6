/*
 * Code-behind for the time-in-force selector control, which only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

namespace LadderTrader.Views.LadderTraderViews.LadderTools
{
    public partial class CtTifSelector : UserControl
    {
        public CtTifSelector() => InitializeComponent();
    }
}
