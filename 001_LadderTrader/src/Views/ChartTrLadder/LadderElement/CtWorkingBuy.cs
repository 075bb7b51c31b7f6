using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using App.Text;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;

namespace LadderTrader.Views.ChartTrLadder.LadderElement
{
    public partial class CtWorkingBuy : UserControl
    {
        public CtWorkingBuy()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm == null) return;

            vm.CmdXBuyOrder.Execute(0);
        }

        private void Button_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            vm?.ParentLadder?.SetItemEditMode(vm, true);
        }
    }
}
