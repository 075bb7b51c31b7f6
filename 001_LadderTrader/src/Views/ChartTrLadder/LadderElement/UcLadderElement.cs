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
    public partial class UcLadderElement : UserControl
    {
        public static int _Sts_MeasureCount = 0;
        public static int _Sts_ArrangeCount = 0;
        public static double _Sts_MeasureTotalMs = 0;
        public static double _Sts_ArrangeTotalMs = 0;

        private bool _dragIsActive;
        private bool _dragCanceled;
        private object _dragData;
        private Point _startPoint;

        public UcLadderElement()
        {
            InitializeComponent();
        }

        public static void Sts_ResetStats()
        {
            _Sts_MeasureCount = 0;
            _Sts_ArrangeCount = 0;
            _Sts_MeasureTotalMs = 0;
            _Sts_ArrangeTotalMs = 0;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var start = DateTime.Now;
            var size = base.MeasureOverride(constraint);
            double ms = (DateTime.Now - start).TotalMilliseconds;
            _Sts_MeasureCount++;
            _Sts_MeasureTotalMs += ms;
            return size;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var start = DateTime.Now;
            var size = base.ArrangeOverride(arrangeBounds);
            double ms = (DateTime.Now - start).TotalMilliseconds;
            _Sts_ArrangeCount++;
            _Sts_ArrangeTotalMs += ms;
            return size;
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm != null)
                vm.IsMouseEnter = true;
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm != null)
                vm.IsMouseEnter = false;
        }

        private void UserControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            if (vm != null)
            {
                _dragIsActive = true;
                _dragCanceled = true;
                _dragData = vm;
                _startPoint = e.GetPosition(null);
            }
        }

        private void UserControl_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragIsActive) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point curPoint = e.GetPosition(null);
            if (Math.Abs(curPoint.X - _startPoint.X) > SystemParameters.MinimumHorizontalDragDistance
             || Math.Abs(curPoint.Y - _startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var data = new DataObject(typeof(object), _dragData);
                DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);
                _dragIsActive = false;
            }
        }

        private void UserControl_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragIsActive = false;
        }

        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(object)))
            {
                object item = e.Data.GetData(typeof(object));
                var targetItem = DataContext as PriceItemVM;
                var draggedItem = item as PriceItemVM;
                if (draggedItem == null) return;

                int? draggedItemBuy = null;
                int? draggedItemSell = null;
                draggedItemBuy = Math.Max(0, draggedItem.WorkingOrdersBuy + targetItem.WorkingOrdersBuy);
                draggedItemSell = Math.Max(0, draggedItem.WorkingOrdersSell + targetItem.WorkingOrdersSell);

                if (draggedItemBuy > 0)
                {
                    draggedItem.CmdXBuyOrder.Execute(0);
                    targetItem.CmdBuyOrder.Execute(draggedItemBuy);
                }
                else if (draggedItemSell > 0)
                {
                    draggedItem.CmdXSellOrder.Execute(0);
                    targetItem.CmdSellOrder.Execute(draggedItemSell);
                }
            }
        }

        private void OnDragDrop(object sender, MouseButtonEventArgs e)
        {
        }

        private void WorkingSellButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as PriceItemVM;
            vm?.ParentLadder?.SetItemEditMode(vm, false);
        }

        private void BuyColumn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (!AppSettings.Default.middleButtonClickEnabled) return;

                var vm = DataContext as PriceItemVM;
                if (vm == null) return;

                int? quantity = null;
                OrderType orderType = OrderType.StopMarket;
                quantity = Math.Max(0, vm.WorkingOrdersBuy + (vm.ParentLadder?.SelectedQuantity ?? 1));
                vm.CmdBuyOrder.Execute(new OrderInfo { quantity = quantity.Value, orderType = orderType });
            }
        }

        private void SellColumn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (!AppSettings.Default.middleButtonClickEnabled) return;

                var vm = DataContext as PriceItemVM;
                if (vm == null) return;

                int? quantity = null;
                OrderType orderType = OrderType.StopMarket;
                quantity = Math.Max(0, vm.WorkingOrdersSell + (vm.ParentLadder?.SelectedQuantity ?? 1));
                vm.CmdSellOrder.Execute(new OrderInfo { quantity = quantity.Value, orderType = orderType });
            }
        }
    }
}
