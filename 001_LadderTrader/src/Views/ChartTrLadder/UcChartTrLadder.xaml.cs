using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LadderTrader.ViewModels.ChartTrLadder;

namespace LadderTrader.Views.ChartTrLadder
{
    /// <summary>
    /// The price ladder: tool bar, rows and order buttons over a ChartTrLadderVM. In a ladder
    /// window it uses the window's view-model; on a chart it makes its own.
    /// </summary>
    public partial class UcChartTrLadder : UserControl
    {
        /// <summary>
        /// Tick offsets at the top and bottom of the ladder, set from the parameters panel.
        /// </summary>
        public static double _scaleCorrectionTicksTop = 0;
        public static double _scaleCorrectionTicksBottom = 0;

        public UcChartTrLadder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The chart grid the ladder was inserted into; null in a ladder window.
        /// </summary>
        public Grid ParentChartGrid { get; set; }

        /// <summary>
        /// Set by the chart menu when the user detaches the ladder, so unloading ends it.
        /// </summary>
        public bool IsRemovingFromChart { get; set; }

        /// <summary>
        /// Puts the ladder back into its chart when the chart unloads it without a removal.
        /// </summary>
        public Action<object, UcChartTrLadder, bool> ReAddToChart { get; set; }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is ChartTrLadderVM))
                DataContext = new ChartTrLadderVM { UiDispatcher = Dispatcher };
            ((ChartTrLadderVM)DataContext).IsWindowVisible = IsVisible;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is ChartTrLadderVM vm)
                vm.IsWindowVisible = IsVisible;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ChartTrLadderVM oldVm)
                oldVm.Evt_RecenterRequired -= OnRecenterRequired;
            if (e.NewValue is ChartTrLadderVM newVm)
                newVm.Evt_RecenterRequired += OnRecenterRequired;
        }

        /// <summary>
        /// Brings the row of the current price into view.
        /// </summary>
        private void OnRecenterRequired(object sender, EventArgs e)
        {
            var vm = (ChartTrLadderVM)sender;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var row = vm.PriceElements.FirstOrDefault(r => r.PricePointLow <= vm.CurrentPrice && vm.CurrentPrice < r.PricePointHigh);
                if (row != null)
                    PriceRows.ScrollIntoView(row);
                vm.IsRecenterRequired = false;
            }));
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (IsRemovingFromChart)
                (DataContext as ChartTrLadderVM)?.Cleanup();
            else
                ReAddToChart?.Invoke(null, this, false);
        }
    }
}
