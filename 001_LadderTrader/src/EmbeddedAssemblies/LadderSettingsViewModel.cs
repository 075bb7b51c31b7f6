/*
 * Holds an editable copy of the chart ladder's settings for a settings view. The constructor takes
 * a snapshot of the current values from the ladder view-model, and the view binds to and edits the
 * plain properties. SaveSettings then writes them to the persisted application settings. Edits
 * stay local until SaveSettings runs, so discarding the object abandons them. The enum list
 * properties supply the choices for the P&L type and the ATM selection mode, and after persisting,
 * the ladder view-model is asked to refresh its P&L display.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Data;
using System.Linq;
using NinjaTrader.NinjaScript;

namespace EmbeddedAssemblies
{
    /// <summary>
    /// ChartLadder configuration class
    /// </summary>
    internal class LadderSettingsViewModel
    {
        /// <summary>
        /// Source of the initial values and the object notified after saving; it is set once in the
        /// constructor and never replaced.
        /// </summary>
        private LadderTrader.ViewModels.ChartTrLadder.ChartTrLadderVM ChartTrLadderVM;

        /// <summary>
        /// Backing fields for the properties below. The properties raise no change notification,
        /// and this class does not derive from ViewModelBase, so values set from code are not
        /// pushed to a bound view.
        /// </summary>
        bool domEnable;
        short domLevel;
        PerformanceUnit pnlSelectedType;
        int atmSelectionIndex;
        bool showGrossPnL;
        bool leftMouseForMITEnabled;
        bool showCumulativeDepth;
        bool showDepthOfMarket;
        bool middleButtonClickEnabled;


        public LadderSettingsViewModel(LadderTrader.ViewModels.ChartTrLadder.ChartTrLadderVM ChartTrLadderVM)
        {
            this.ChartTrLadderVM = ChartTrLadderVM;

            // The values are copied once here, so later changes on the ladder view-model do not
            // show up in this object.
            this.AtmSelectionIndex = ChartTrLadderVM.atmSelectionIndex;
            this.ShowGrossPnL = ChartTrLadderVM.CfgShowGrossPnL;
            this.PnlSelectedType = ChartTrLadderVM.pnlSelectedType;
            this.DomLevel = ChartTrLadderVM.CfgDomLevel;
            this.DomEnable = ChartTrLadderVM.CfgDomEnable;
            this.LeftMouseForMITEnabled = ChartTrLadderVM.CfgLeftMouseForMITEnabled;
            this.ShowCumulativeDepth = ChartTrLadderVM.CfgShowCumulativeDepth;
            this.MiddleButtonClickEnabled = ChartTrLadderVM.CfgMiddleButtonClickEnabled;
            this.ShowDepthOfMarket = ChartTrLadderVM.CfgShowDepthOfMarket;
        }

        /// <summary>
        /// Enable Depth of Market subscription
        /// </summary>
        public bool DomEnable
        {
            get { return domEnable; }
            set { domEnable = value; }
        }

        /// <summary>
        /// Depth of Market levels
        /// </summary>
        public short DomLevel
        {
            get { return domLevel; }
            set { domLevel = value; }
        }

        /// <summary>
        /// Available P&L types
        /// </summary>
        public IEnumerable<PerformanceUnit> PnlTypes
        {
            get
            {
                // Enum.GetValues returns the members ordered by their underlying values, and a new
                // sequence is built on each get.
                return Enum.GetValues(typeof(PerformanceUnit)).Cast<PerformanceUnit>();
            }
        }

        /// <summary>
        /// User selected P&L type
        /// </summary>
        public PerformanceUnit PnlSelectedType
        {
            get { return pnlSelectedType; }
            set { pnlSelectedType = value; }
        }

        /// <summary>
        /// Available ATM Strategies selection modes
        /// </summary>
        public IEnumerable<AtmStrategySelectionMode> ATMStrategySelectionItems
        {
            get
            {
                return Enum.GetValues(typeof(AtmStrategySelectionMode)).Cast<AtmStrategySelectionMode>();
            }
        }

        /// <summary>
        /// ATM Strategies selected mode
        /// </summary>
        public int AtmSelectionIndex
        {
            // Stored as a plain int rather than as an AtmStrategySelectionMode, with no range
            // check against ATMStrategySelectionItems.
            get { return atmSelectionIndex; }
            set { atmSelectionIndex = value; }
        }

        /// <summary>
        /// Show gross P&L
        /// </summary>
        public bool ShowGrossPnL
        {
            get { return showGrossPnL; }
            set { showGrossPnL = value; }
        }

        /// <summary>
        /// Use the left mouse button for MIT orders
        /// </summary>
        public bool LeftMouseForMITEnabled
        {
            get { return leftMouseForMITEnabled; }
            set { leftMouseForMITEnabled = value; }
        }

        /// <summary>
        /// Writes user config values to the stored settings
        /// </summary>
        public void SaveSettings()
        {
            // The values go only to AppSettings.Default, not back into the ladder view-model's Cfg
            // fields.
            AppSettings.Default.showGrossPnL = ShowGrossPnL;
            AppSettings.Default.atmSelectionIndex = AtmSelectionIndex;
            AppSettings.Default.domLevel = DomLevel;
            AppSettings.Default.domEnable = DomEnable;
            AppSettings.Default.leftMouseForMITEnabled = LeftMouseForMITEnabled;
            AppSettings.Default.showCumulativeDepth = ShowCumulativeDepth;
            AppSettings.Default.showDepthOfMarket = ShowDepthOfMarket;
            AppSettings.Default.middleButtonClickEnabled = MiddleButtonClickEnabled;
            // The enum is stored by its name, so reading it back requires parsing that name.
            AppSettings.Default.pnlSelectedType = PnlSelectedType.ToString();
            // Save persists the values assigned above, so each setting must be assigned before
            // this call to be included in the write.
            AppSettings.Default.Save();

            // Called after saving so the ladder can refresh its P&L display.
            ChartTrLadderVM.ChangePnlVisual();
        }

        /// <summary>
        /// Show cumulative Depth of Market
        /// </summary>
        public bool ShowCumulativeDepth
        {
            get { return showCumulativeDepth; }
            set { showCumulativeDepth = value; }
        }

        /// <summary>
        /// Show Depth of Market column
        /// </summary>
        public bool ShowDepthOfMarket
        {
            get { return showDepthOfMarket; }
            set { showDepthOfMarket = value; }
        }

        /// <summary>
        /// Enable middle mouse button click
        /// </summary>
        public bool MiddleButtonClickEnabled
        {
            get { return middleButtonClickEnabled; }
            set { middleButtonClickEnabled = value; }
        }
    }
}
