/*
 * Hosts the ladder view model in a NinjaTrader tab and keeps the tab header and saved workspace in
 * step with it. The header text comes from the view model's chart instrument. Save writes the
 * selected account's display name and the instrument's full name into the workspace node, and
 * Restore reads those same element names back into the view model.
 */
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using LadderTrader.Views.ChartTrLadder;
using NinjaTrader.Gui.Tools;
using LadderTrader.ViewModels.ChartTrLadder;
using NinjaTrader.Data;
using NinjaTrader.Cbi;

namespace LadderTrader.Views.ChartTrLadder
{
    public partial class TPgChartTrLadder : NTTabPage, IInstrumentProvider, IIntervalProvider
    {
        /// <summary>
        /// Shared view model that supplies the header values, and the account and instrument that
        /// Save writes and Restore reads.
        /// </summary>
        private readonly ChartTrLadderVM _vm;

        #region Properties

        private Instrument instrument;
        public Instrument Instrument
        {
            get { return instrument; }
            set
            {
                // Setting an equal value returns before the field changes, so listeners see no
                // change event.
                if (Equals(instrument, value))
                    return;
                instrument = value;
                OnPropertyChanged(nameof(Instrument));
            }
        }

        private BarsPeriod barsPeriod;
        public BarsPeriod BarsPeriod
        {
            get { return barsPeriod; }
            set
            {
                if (Equals(barsPeriod, value))
                    return;
                barsPeriod = value;
                OnPropertyChanged(nameof(BarsPeriod));
            }
        }

        #endregion

        public TPgChartTrLadder(ChartTrLadderVM chartTrLadder)
        {
            _vm = chartTrLadder;
            InitializeComponent();
            TabName = "LadderTrader";
        }

        protected override string GetHeaderPart(string variable)
        {
            // Header placeholders resolve against the chart instrument: "Nt8TrainerInstrument"
            // gives the master name and "LadderTrader" gives the full name. Either shows "N/A"
            // with no instrument, and any other placeholder comes back unchanged.
            switch (variable)
            {
                case "Nt8TrainerInstrument":
                    return _vm.ChartInstrument != null ? _vm.ChartInstrument.MasterInstrument.Name : "N/A";

                case "LadderTrader":
                    return _vm.ChartInstrument != null ? _vm.ChartInstrument.FullName : "N/A";

                default:
                    return variable;
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
        }

        protected override void Restore(XElement node)
        {
            if (node == null)
                return;

            var accountNode = node.Element("SelectedAccount");

            // The account with the saved name is selected when it still exists; nothing is
            // restored when no account is selected.
            if (_vm.SelectedAccount != null && accountNode != null)
                _vm.SelectedAccount = Account.All.FirstOrDefault(a => a.DisplayName == accountNode.Value) ?? _vm.SelectedAccount;

            var instrumentNode = node.Element("Instrument");
            // A missing or empty element keeps the current instrument; RefreshHeader runs after
            // the assignment so GetHeaderPart reads the new one.
            if (instrumentNode != null && !string.IsNullOrEmpty(instrumentNode.Value))
            {
                _vm.ChartInstrument = Instrument.GetInstrument(instrumentNode.Value, false);
                RefreshHeader();
            }
        }

        protected override void Save(XElement node)
        {
            if (node == null)
                return;

            // An account with an empty display name writes no element, so a later Restore keeps
            // whatever account is selected.
            if (_vm.SelectedAccount != null && !string.IsNullOrEmpty(_vm.SelectedAccount.DisplayName))
                node.Add(new XElement("SelectedAccount") { Value = _vm.SelectedAccount.DisplayName });

            if (_vm.ChartInstrument != null)
                node.Add(new XElement("Instrument") { Value = _vm.ChartInstrument.FullName });
        }
    }
}
