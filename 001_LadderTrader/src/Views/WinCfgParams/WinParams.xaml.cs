/*
 * Hosts the parameter window; its code-behind only loads the XAML layout.
 */
using System.Windows;

namespace LadderTrader.Views.WinCfgParams {
    public partial class WinParams : System.Windows.Window {
        public WinParams() => this.InitializeComponent();
    }
}
