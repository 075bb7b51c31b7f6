/*
 * Code-behind for the buy-side order row control, which only loads its markup and exposes three
 * dependency properties for bindings or styles: an edit-mode flag and two order counts.
 */
using LadderTrader.ViewModels.ChartTrLadder;
using System.Windows;
using System.Windows.Controls;
using System.Xaml;

namespace LadderTrader.Views.LadderTraderViews.LadderOrders
{
    public partial class UcRowOrdersBuy : UserControl
    {
        public UcRowOrdersBuy() => InitializeComponent();

        /// <summary>
        /// Registered under the name "IsEditMode" with owner UcRowOrdersBuy and a default of false,
        /// so the row starts outside edit mode until a binding sets it.
        /// </summary>
        public static readonly DependencyProperty IsEditModeProperty =
            DependencyProperty.Register(
                "IsEditMode",
                typeof(bool),
                typeof(UcRowOrdersBuy),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// The WPF binding engine calls SetValue directly, so logic added to this wrapper would be
        /// skipped for bound values.
        /// </summary>
        public bool IsEditMode
        {
            get => (bool)GetValue(IsEditModeProperty);
            set => SetValue(IsEditModeProperty, value);
        }

        /// <summary>
        /// Defaults to 0, so a row with no binding reports no orders.
        /// </summary>
        public static readonly DependencyProperty OrdersCountProperty =
            DependencyProperty.Register(
                "OrdersCount",
                typeof(int),
                typeof(UcRowOrdersBuy),
                new PropertyMetadata(0)
            );

        public int OrdersCount
        {
            get => (int)GetValue(OrdersCountProperty);
            set => SetValue(OrdersCountProperty, value);
        }

        /// <summary>
        /// Kept as a separate count from OrdersCount, also defaulting to 0.
        /// </summary>
        public static readonly DependencyProperty LimitOrdersCountProperty =
            DependencyProperty.Register(
                "LimitOrdersCount",
                typeof(int),
                typeof(UcRowOrdersBuy),
                new PropertyMetadata(0)
            );

        public int LimitOrdersCount
        {
            get => (int)GetValue(LimitOrdersCountProperty);
            set => SetValue(LimitOrdersCountProperty, value);
        }
    }
}
