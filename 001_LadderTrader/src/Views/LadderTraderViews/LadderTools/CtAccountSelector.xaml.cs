/*
 * Account-selector control whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;

namespace LadderTrader.Views.LadderTraderViews.LadderTools {
    public partial class CtAccountSelector : UserControl {
        public CtAccountSelector() => this.InitializeComponent();
    }
}
