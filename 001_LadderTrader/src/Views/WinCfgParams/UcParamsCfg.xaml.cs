/*
 * Shows and edits tuning values held as static fields on the ladder chart view and its view model.
 * Refresh copies the two scale-correction offsets and the view model's price and count fields into
 * text boxes, each formatted with the string from TextResources.Text1(). Apply parses only the two
 * scale boxes back into their static fields, so the other values are display-only here. Because
 * the fields are static, an applied value is seen by any code that reads them.
 */
using System.Windows;
using App.Text;
using LadderTrader.Views.ChartTrLadder;
using LadderTrader.ViewModels.ChartTrLadder;

namespace LadderTrader.Views.WinCfgParams {
    public partial class UcParamsCfg : System.Windows.Controls.UserControl {
        public UcParamsCfg() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Takes a snapshot when clicked, so the boxes do not follow later changes until Refresh is
        /// pressed again.
        /// </summary>
        private void BtRefresh_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.ScaleTopTextBox.Text = UcChartTrLadder._scaleCorrectionTicksTop.ToString(TextResources.Text1());
            this.ScaleBottomTextBox.Text = UcChartTrLadder._scaleCorrectionTicksBottom.ToString(TextResources.Text1());
            
            this.UiPriceTopValue.Text = ChartTrLadderVM._UiPrTop.ToString(TextResources.Text1());
            this.UiPriceBottomValue.Text = ChartTrLadderVM._UiPrBottom.ToString(TextResources.Text1());
            this.StsPriceFirstTopValue.Text = ChartTrLadderVM._stsPriceFirstTop.ToString(TextResources.Text1());
            this.StsPriceLastTopValue.Text = ChartTrLadderVM._stsPriceLastTop.ToString(TextResources.Text1());
            this.StsPriceFirstBottomValue.Text = ChartTrLadderVM._stsPriceFirstBottom.ToString(TextResources.Text1());
            this.StsPriceLastBottomValue.Text = ChartTrLadderVM._stsPriceLastBottom.ToString(TextResources.Text1());
            this.StsCountTopValue.Text = ChartTrLadderVM._stsCountTop.ToString(TextResources.Text1());
            this.StsCountBottomValue.Text = ChartTrLadderVM._stsCountBottom.ToString(TextResources.Text1());
            this.StsCountCurrentValue.Text = ChartTrLadderVM._stsCountCurrent.ToString(TextResources.Text1());
        }

        private void BtApply_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // Text that does not parse keeps the old value: "abc" leaves the top offset as it
                // was, while "2.5" sets it to 2.5.
                if (double.TryParse(this.ScaleTopTextBox.Text, out double top))
                    UcChartTrLadder._scaleCorrectionTicksTop = top;
                if (double.TryParse(this.ScaleBottomTextBox.Text, out double bottom))
                    UcChartTrLadder._scaleCorrectionTicksBottom = bottom;
            } catch {}
        }
    }
}
