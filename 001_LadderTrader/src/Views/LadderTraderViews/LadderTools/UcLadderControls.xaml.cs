/*
 * Hosts the ladder's order-entry selectors (account, instrument, quantity, time in force, ATM
 * strategy) and hands each choice to the ChartTrLadderVM held in DataContext through
 * selection-change handlers. On Loaded it subscribes to connection status and window mouse events,
 * pushes the selectors' starting values to the view model and, when saved config values exist,
 * restores them after a delay from a background task. Each restored value is marshalled back to
 * the UI thread through the Dispatcher, and the ATM strategy is polled for until its item appears
 * in the selector. Connection changes for the current instrument clear or restore the view model's
 * chart instrument, and Unloaded removes the subscriptions that Loaded made.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LadderTrader.ViewModels.ChartTrLadder;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.NinjaScript.AtmStrategy;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace LadderTrader.Views.LadderTraderViews.LadderTools
{
    /// <summary>
    /// Interaction logic for UcLadderControls.xaml
    /// </summary>
    public partial class UcLadderControls : UserControl
    {
        /// <summary>
        /// Last instrument picked in the instrument selector; OnConnectionStatusUpdate compares its
        /// data connections with the changed connection and puts it back on the view model once
        /// that connection is Connected again.
        /// </summary>
        private Instrument currentInstrument;
        private Connection marketDataConnection;
        private Connection dataConnection;

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public UcLadderControls()
        {
            InitializeComponent();
            Loaded += (sender, e) =>
            {
                // The connection event is static, so this subscription outlives the control unless
                // OnUnloaded removes it; subscribing in Loaded rather than the constructor pairs
                // it with that removal.
                Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;
                atmSelector.AtmStrategySelectionMode = AtmStrategySelectionMode.SelectActiveAtmStrategyOnOrder;

                Window.GetWindow(this).PreviewMouseDown += OnWindowPreviewMouseDown;
                ChartTrLadderVM chart = this.DataContext as ChartTrLadderVM;
                ChartTrLadderVmConfigValues configValues = chart.GetWkConfig();

                // The selectors' starting values reach the view model as their change handlers
                // would hand them on.
                chart.SelectedQuantity = quantityUpDown.Value;
                chart.SelectedTif = tifSelector.SelectedTif;
                chart.SelectedAccount = accountSelector.SelectedAccount;
                chart.SelectedAtm = atmSelector.SelectedAtmStrategy;

                //Delay setting the selected values until data context and controls are loaded
                if(configValues != null)
                {
                    // The restore runs on a thread-pool thread after 1.5 seconds, so
                    // OnConfigValuesLoaded must reach every selector through the Dispatcher rather
                    // than directly.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(1500);
                        OnConfigValuesLoaded(null, new LadderTraderCfgEventArgs { ConfigValues = configValues});
                    });
                }
            };
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Release the event handlers when the control is unloaded; Loaded attaches them again
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
            Window.GetWindow(this).PreviewMouseDown -= OnWindowPreviewMouseDown;
        }

        #endregion

        #region Events

        /// <summary>
        /// A click anywhere in the window outside the quantity box, while that box holds keyboard
        /// focus, moves focus to focusButton so the quantity edit ends the same way Enter ends it
        /// in OnQuantityPreviewKeyDown.
        /// </summary>
        void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (quantityUpDown.IsKeyboardFocusWithin && !quantityUpDown.IsMouseDirectlyOver)
                focusButton.Focus();
        }

        /// <summary>
        /// Each saved setting is restored in its own try block, so a failure on one (for example an
        /// unknown instrument) still lets the others apply.
        /// </summary>
        void OnConfigValuesLoaded(object sender, EventArgs e)
        {
            if (e is LadderTraderCfgEventArgs lwCfgValues)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(lwCfgValues.ConfigValues.StrAccount))
                    {
                        // The account is first looked up by DisplayName in Account.All; only if it
                        // exists is the selector searched, on the UI thread, for an item whose
                        // ToString matches the same text.
                        var lwAccount = Account.All.FirstOrDefault(a => a.DisplayName == lwCfgValues.ConfigValues.StrAccount);

                        if (lwAccount != null)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                //Reload Config Values
                                foreach (object dataItem in this.accountSelector.Items)
                                {
                                    if (dataItem is Account acc && acc.ToString() == lwCfgValues.ConfigValues.StrAccount)
                                    {
                                        this.accountSelector.SelectedAccount = acc;

                                    }
                                }
                            }));
                        }
                    }
                }
                catch (Exception)
                { }

                try
                {
                    if (!string.IsNullOrWhiteSpace(lwCfgValues.ConfigValues?.StrInstrument))
                    {
                        // The second argument is false, so the lookup is done without that option;
                        // a null result leaves the instrument selector untouched.
                        var lwInstrument = Instrument.GetInstrument(lwCfgValues.ConfigValues?.StrInstrument, false);
                        if (lwInstrument != null)
                            this.Dispatcher.BeginInvoke(new Action(() => instrumentSelector.Instrument = lwInstrument));
                    }
                }
                catch (Exception)
                { }

                try
                {
                    if (!string.IsNullOrWhiteSpace(lwCfgValues.ConfigValues.StrQty))
                    {
                        int lwQty = 0;
                        // Only a positive integer is applied: "5" sets the quantity to 5, while
                        // "0", "-2" or "abc" leave the current value.
                        if (int.TryParse(lwCfgValues.ConfigValues.StrQty, out lwQty) && lwQty > 0)
                            this.Dispatcher.BeginInvoke(new Action(() => quantityUpDown.Value = lwQty));
                    }
                }
                catch (Exception)
                { }

                try
                {
                    if (!string.IsNullOrWhiteSpace(lwCfgValues.ConfigValues?.StrTif))
                    {
                        var lwTif = TimeInForce.Gtc;
                        // Enum.TryParse matches the enum name with case, so "Day" yields
                        // TimeInForce.Day while an unknown name keeps the selector unchanged; the
                        // Gtc starting value is only a placeholder for the out parameter.
                        if (Enum.TryParse<TimeInForce>(lwCfgValues.ConfigValues?.StrTif, out lwTif))
                            this.Dispatcher.BeginInvoke(new Action(() => tifSelector.SelectedTif = lwTif));
                    }
                }
                catch (Exception)
                { }

                try
                {
                    if(!string.IsNullOrWhiteSpace(lwCfgValues.ConfigValues?.StrAtm))
                        SelectAtmStrategy(lwCfgValues.ConfigValues?.StrAtm);
                }
                catch (Exception)
                { }

            }
        }

        /// <summary>
        /// Polls up to 30 times, two seconds apart (about a minute), for an ATM item whose
        /// DisplayName equals atmName, since the selector's items may not be filled yet; it stops
        /// early once the item is found or the view model reports that the user changed the
        /// drop-down.
        /// </summary>
        void SelectAtmStrategy(string atmName)
        {
            _ = Task.Run(async() =>
            {
                bool done = false;
                for (int i = 0; i < 30; i++)
                {
                    await Task.Delay(2000);
                    // Invoke blocks until the UI-thread work finishes, so done is already set when
                    // it is checked after this call.
                    this.Dispatcher.Invoke(() =>
                    {
                        // A user's own choice wins over the saved one, so the search ends without
                        // selecting anything.
                        if ((this.DataContext as ChartTrLadderVM)?.AtmSelectorIsDropDownChangedByUser == true)
                        {
                            done = true;
                            return;
                        }

                        foreach (object dataItem in this.atmSelector.Items)
                        {
                            if (dataItem is AtmStrategy atmStrategy && atmStrategy.DisplayName == atmName)
                            {
                                // OnAtmSelectionChanged copies the strategy's EntryQuantity into
                                // the quantity box; saving and writing back the quantity keeps the
                                // configured amount instead.
                                int quantity = this.quantityUpDown.Value;
                                this.atmSelector.SelectedItem = atmStrategy;
                                this.quantityUpDown.Value = quantity;

                                done = true;
                                return;
                            }
                        }
                    });

                    if (done)
                        break;
                }
            });
              
        }

        /// <summary>
        /// Status events can arrive on any thread and for any connection, so the check runs on the
        /// UI thread and only reacts when the connection is the current instrument's realtime data
        /// or market data connection.
        /// </summary>
        void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Connection lwConnection = e.Connection;
                if (currentInstrument != null && (currentInstrument.GetDataConnection(Feature.RealtimeData, true) == lwConnection || currentInstrument.GetMarketDataConnection() == lwConnection))
                {
                    // Any status other than Connected clears the chart instrument; a later
                    // Connected puts currentInstrument back.
                    if (e.Status != ConnectionStatus.Connected)
                    {
                        if (this.DataContext is ChartTrLadderVM lwVM)
                        {
                            lwVM.ChartInstrument = null;
                        }
                    }

                    else
                    {
                        if (this.DataContext is ChartTrLadderVM lwVM)
                        {
                            lwVM.ChartInstrument = this.currentInstrument;
                        }
                    }
                }
            }));
        }

        #endregion

        #region Ninjatrader Toolbar events

        #region Properties dialog menu

        /// <summary>
        /// A selected strategy overrides the TIF and quantity selectors with its own TimeInForce
        /// and EntryQuantity; a null selection passes null to the view model and leaves both
        /// selectors as they were.
        /// </summary>
        private void OnAtmSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(this.DataContext is ChartTrLadderVM lwVM))
                return;

            var lwAtmStrategy = atmSelector.SelectedAtmStrategy;
            lwVM.SelectedAtm = lwAtmStrategy;
            if (lwAtmStrategy != null)
            {
                tifSelector.SelectedTif = lwAtmStrategy.TimeInForce;
                quantityUpDown.Value = lwAtmStrategy.EntryQuantity;
            }
        }

        private void OnAccountSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(this.DataContext is ChartTrLadderVM lwVM))
                return;

            Account lwAccount = accountSelector.SelectedAccount;
            lwVM.SelectedAccount = lwAccount;
        }

        /// <summary>
        /// Every handler below returns without effect until DataContext is a ChartTrLadderVM.
        /// </summary>
        private void OnQuantityValueChanged(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is ChartTrLadderVM lwVM))
                return;

            int lwQt = quantityUpDown.Value;
            lwVM.SelectedQuantity = lwQt;
        }
        #endregion

        private void OnTifSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is ChartTrLadderVM lwVM))
                return;

            // An empty AvailableTifs list clears the chart instrument; the selected TIF is still
            // passed on afterwards.
            if (tifSelector.AvailableTifs.Length == 0)
                lwVM.ChartInstrument = null;

            TimeInForce lwTif = tifSelector.SelectedTif;            
            lwVM.SelectedTif = lwTif;
        }

        Connection ConnMkData
        {
            get { return marketDataConnection; }
            set
            {
            }
        }

        /// <summary>
        /// The sender is taken as the new instrument; a sender of any other type stores null in
        /// both the view model and currentInstrument.
        /// </summary>
        private void OnInstrumentChanged(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!(this.DataContext is ChartTrLadderVM lwVM))
                return;

            Instrument lwInstrument = sender as Instrument;
            lwVM.ChartInstrument = lwInstrument;
            currentInstrument = lwInstrument;            
        }

        /// <summary>
        /// Same empty-TIF rule as OnTifSelectionChanged, applied when the selector's enabled state
        /// changes.
        /// </summary>
        private void OnTifSelectorIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(this.DataContext is ChartTrLadderVM lwVM))
                return;

            if (tifSelector.AvailableTifs.Length == 0)
                lwVM.ChartInstrument = null;
        }

        #endregion

        private void OnQuantityTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // While the box has keyboard focus, each text change moves focus one step forward and
            // then one step back in the tab order, without wrapping at either end.
            if (quantityUpDown.IsKeyboardFocusWithin)
            {
                quantityUpDown.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next) { Wrapped = false });
                quantityUpDown.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous) { Wrapped = false });
            }
        }

        private void OnQuantityPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter ends the quantity edit by moving focus to focusButton, matching the
            // click-elsewhere rule in OnWindowPreviewMouseDown.
            if (e.Key == Key.Return)
                focusButton.Focus();
        }
    }
}
