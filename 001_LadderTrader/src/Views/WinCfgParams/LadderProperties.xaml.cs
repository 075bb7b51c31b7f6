using System.Windows;
using EmbeddedAssemblies;
using LadderTrader.ViewModels.ChartTrLadder;

namespace LadderTrader.Views.WinCfgParams
{
    /// <summary>
    /// The ladder properties dialog: edits a copy of the ladder's settings and saves them on OK.
    /// </summary>
    public partial class LadderProperties : Window
    {
        private readonly LadderSettingsViewModel settings;

        public LadderProperties(ChartTrLadderVM vm)
        {
            InitializeComponent();
            DataContext = settings = new LadderSettingsViewModel(vm);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            settings.SaveSettings();
            DialogResult = true;
        }
    }
}
