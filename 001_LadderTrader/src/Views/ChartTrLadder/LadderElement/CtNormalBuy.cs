using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using App.Text;
using EmbeddedAssemblies;
using LadderTrader.Misc;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;

namespace LadderTrader.Views.ChartTrLadder.LadderElement
{
    public partial class CtNormalBuy : UserControl
    {
        public CtNormalBuy()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm == null) return;

            int? quantity = null;
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            OrderType orderType = OrderType.Limit;

            if (ctrl && !shift)
            {
                if (!AppSettings.Default.leftMouseForMITEnabled) orderType = OrderType.MIT;
                quantity = Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1));
            }
            else if (shift && !ctrl)
            {
                quantity = 0;
            }
            else if (!ctrl && !shift)
            {
                if (AppSettings.Default.leftMouseForMITEnabled) orderType = OrderType.MIT;
                quantity = Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1));
            }
            else return;

            vm.CmdBuyOrder.Execute(new OrderInfo { quantity = quantity.Value, orderType = orderType });
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm != null) vm.IsMouseEnter = true;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm != null) vm.IsMouseEnter = false;
        }

        private void Button_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        private void Button_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void BuyButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                bool useStopLimit = !AppSettings.Default.middleButtonClickEnabled;
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    useStopLimit = !useStopLimit;

                var vm = DataContext as PriceItemVM;
                if (vm != null)
                {
                    int? quantity = null;
                    OrderType orderType = useStopLimit ? OrderType.StopLimit : OrderType.StopMarket;
                    quantity = Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1));
                    vm.CmdBuyOrder.Execute(new OrderInfo { quantity = quantity.Value, orderType = orderType });
                }
            }
        }
    }
}
