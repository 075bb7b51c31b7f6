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
    public class CtNormalBuy : UserControl, IComponentConnector
    {
        internal Border BuyBorder;
        internal Grid BuyGrid;
        internal Button BuyButton;
        private bool _contentLoaded;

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
                quantity = Math.Max(0, Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1)));
            }
            else if (shift && !ctrl)
            {
                quantity = 0;
            }
            else if (!ctrl && !shift)
            {
                if (AppSettings.Default.leftMouseForMITEnabled) orderType = OrderType.MIT;
                quantity = Math.Max(0, Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1)));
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

        private void Button_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                bool zoom = !AppSettings.Default.middleButtonClickEnabled;
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    zoom = !zoom;

                var vm = DataContext as PriceItemVM;
                if (vm != null)
                {
                    int? quantity = null;
                    OrderType orderType = zoom ? OrderType.StopLimit : OrderType.StopMarket;
                    quantity = Math.Max(0, Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1)));
                    vm.CmdBuyOrder.Execute(new OrderInfo { quantity = quantity.Value, orderType = orderType });
                }
            }
        }

        // Generated component
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            Uri resourceLocater = new Uri(TextResources.Text54(), UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateDelegateFromMethod(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.BuyBorder = (Border)target;
                    this.BuyBorder.MouseEnter += new MouseEventHandler(UserControl_MouseEnter);
                    this.BuyBorder.MouseLeave += new MouseEventHandler(UserControl_MouseLeave);
                    break;
                case 2:
                    this.BuyGrid = (Grid)target;
                    break;
                case 3:
                    this.BuyButton = (Button)target;
                    this.BuyButton.MouseWheel += new MouseWheelEventHandler(Button_MouseWheel);
                    this.BuyButton.MouseDown += new MouseButtonEventHandler(Button_MouseDown_1);
                    this.BuyButton.Click += new RoutedEventHandler(Button_Click);
                    break;
                case 4:
                    ((Button)target).MouseRightButtonDown += new MouseButtonEventHandler(Button_MouseDown);
                    break;
                default:
                    _contentLoaded = true;
                    break;
            }
        }
    }
}
