/*
 * Backs a chart-attached price ladder, holding license flags, order-move mode, UI pause and
 * recenter flags, the visible price bounds and the tick size. It binds relay commands to order
 * actions and takes last-price updates from a market data subscription onto the UI dispatcher,
 * where a row covering the price is ensured and then updated. FindPriceRow maps a price to a
 * ladder row by tick arithmetic. Moving orders takes two clicks: the first click on a row with
 * working orders picks the source, the second picks the target and moves them, after which all
 * move state is reset.
 */
using App.Text;
using LadderTrader.Misc;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;
using NinjaTrader.Code;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LadderTrader.ViewModels.ChartTrLadder
{
    public partial class ChartTrLadderVM : ViewModelBase
    {
        /// <summary>
        /// Each license flag setter returns early on an unchanged value, so bindings are notified
        /// only on a real change.
        /// </summary>
        public bool IsEasLicenseFull
        {
            get => isLicenseFull;
            set
            {
                if (isLicenseFull == value)
                    return;
                isLicenseFull = value;
                OnPropertyChanged(TextResources.Text354());
            }
        }

        public bool IsEasLicenseTrial
        {
            get => isLicenseTrial;
            set
            {
                if (isLicenseTrial == value)
                    return;
                isLicenseTrial = value;
                OnPropertyChanged(TextResources.Text355());
            }
        }

        public bool IsEasLicenseValid
        {
            get => isLicenseValid;
            set
            {
                if (isLicenseValid == value)
                    return;
                isLicenseValid = value;
                OnPropertyChanged(TextResources.Text356());
            }
        }

        private void InitializeNoData()
        {
            FillNoDataElements();
        }

        /// <summary>
        /// Builds the placeholder rows shown when there is no data. A fresh collection replaces any
        /// earlier one rather than being appended to.
        /// </summary>
        private void FillNoDataElements()
        {
            PriceElementsNoData = new ObservableCollection<PriceItemVM>();
            // A fixed count of 200 rows, each priced at zero, so the ladder has rows to lay out
            // before any price arrives.
            for (int i = 0; i < 200; i++)
            {
                var pi = new PriceItemVM() { PricePointMid = 0, PricePointHigh = 0, PricePointLow = 0 };
                PriceElementsNoData.Add(pi);
            }
        }

        /// <summary>
        /// The four parameterless commands get a null predicate. Of the parameterised ones, reverse
        /// is gated by isReversePending and every other predicate shown returns true.
        /// </summary>
        private void CreateCommands()
        {
            CmdRecenter = new RelayCommand(RecenterChart, null);
            CmdCancelAllBuy = new RelayCommand(CancelAllBuyOrders, null);
            CmdCancelAllSell = new RelayCommand(CancelAllSellOrders, null);
            CmdFlatten = new RelayCommand(OP_Flatten, null);
            CmdBuyOrderMarket = new RelayCommand<object>(CmdBuyOrderMarket_Execute, CanBuyMarket);
            CmdSellOrderMarket = new RelayCommand<object>(CmdSellOrderMarket_Execute, CanSellMarket);
            CmdRevOrder = new RelayCommand<object>(ReverseOrder, CanReverseOrder);
            CmdCloseOrder = new RelayCommand<object>(CloseOrder, CanCloseOrder);
            CmdAutoCenterSet = new RelayCommand<object>(AutoCenterSetAsync, CanAutoCenterSet);
            CmdWorkingOrdersSellMoveOrMerge = new RelayCommand<object>(MergeSellOrders, CanMergeSellOrders);
            CmdWorkingOrdersBuyMoveOrMerge = new RelayCommand<object>(MergeBuyOrders, CanMergeBuyOrders);
        }

        /// <summary>
        /// These four properties hold the rows picked by the two-click move, one source and one
        /// target per side. They are cleared again once a move finishes or is cancelled.
        /// </summary>
        public PriceItemVM MergeOrdersSellSrc
        {
            get => mergeSellSource;
            set
            {
                if (Equals(mergeSellSource, value))
                    return;
                mergeSellSource = value;
                OnPropertyChanged(TextResources.Text357());
            }
        }
        
        public PriceItemVM MergeOrdersSellDest
        {
            get => mergeSellDestination;
            set
            {
                if (Equals(mergeSellDestination, value))
                    return;
                mergeSellDestination = value;
                OnPropertyChanged(TextResources.Text358());
            }
        }
        
        public PriceItemVM MergeOrdersBuySrc
        {
            get => mergeBuySource;
            set
            {
                if (Equals(mergeBuySource, value))
                    return;
                mergeBuySource = value;
                OnPropertyChanged(TextResources.Text359());
            }
        }
        
        public PriceItemVM MergeOrdersBuyDest
        {
            get => mergeBuyDestination;
            set
            {
                if (Equals(mergeBuyDestination, value))
                    return;
                mergeBuyDestination = value;
                OnPropertyChanged(TextResources.Text360());
            }
        }
        /// <summary>
        /// The getter is derived from the buy and sell flags. Both side setters raise this
        /// property's notification themselves when they change.
        /// </summary>
        public bool IsModeMoveOrders 
        {
            get => IsModeMoveOrdersBuy || IsModeMoveOrdersSell;
            set
            {
                if (IsModeMoveOrders == value)
                    return;
                OnPropertyChanged(TextResources.Text361());
            }
        }
        
        /// <summary>
        /// Changing the sell flag notifies both the combined move-mode property and this one, so
        /// bindings to either stay current.
        /// </summary>
        public bool IsModeMoveOrdersSell 
        {
            get => isMoveSellMode;
            set
            {
                if (isMoveSellMode == value)
                    return;
                isMoveSellMode = value;
                OnPropertyChanged(TextResources.Text361());
                OnPropertyChanged(TextResources.Text362());
            }
        }
        
        public bool IsModeMoveOrdersBuy 
        {
            get => isMoveBuyMode; 
            set
            {
                if (isMoveBuyMode == value)
                    return;
                isMoveBuyMode = value;
                OnPropertyChanged(TextResources.Text361());
                OnPropertyChanged(TextResources.Text363());
            }
        }
        
        /// <summary>
        /// Arming a buy move first clears any pending sell move, so only one side is armed at a
        /// time. For example, clicking row A with 2 working buy orders sets it as the source and
        /// turns on buy mode. Clicking row B then calls A.MoveBuyOrdersToPrice(B.PricePointMid),
        /// and the state resets. A first click on a row with no buy orders is ignored.
        /// </summary>
        private void MergeBuyOrders(object param)
        {
            MergeOrdersSellSrc = null;
            MergeOrdersSellDest = null;
            IsModeMoveOrdersSell = false;

            // Any parameter that is not a row cancels a pending buy move.
            if (!(param is PriceItemVM pi))
            {
                MergeOrdersBuySrc = null;
                MergeOrdersBuyDest = null;
                IsModeMoveOrdersBuy = false;
                return;
            }

            if (MergeOrdersBuySrc == null)
            {
                if (pi.WorkingOrdersBuy > 0)
                {
                    MergeOrdersBuySrc = pi;
                    IsModeMoveOrdersBuy = true;
                }
            }
            else
            {
                try
                {
                    MergeOrdersBuyDest = pi;
                    // The move runs only if both rows are still in PriceElements, since
                    // RemovePriceElements can clear the collection between the two clicks.
                    if (PriceElements.Contains(MergeOrdersBuyDest) && PriceElements.Contains(MergeOrdersBuySrc))
                    {
                        MergeOrdersBuySrc.MoveBuyOrdersToPrice(MergeOrdersBuyDest.PricePointMid);
                    }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
                finally
                {
                    // The finally block resets even when the move throws, so the next click always
                    // starts a new selection.
                    MergeOrdersBuySrc = null;
                    MergeOrdersBuyDest = null;
                    IsModeMoveOrdersBuy = false;
                }
            }
            // This counter is incremented on every click that passes a row, including clicks that
            // arm nothing.
            pi.MergeOrdersCallCount++;
        }
        
        /// <summary>
        /// Mirrors MergeBuyOrders for sell orders and clears any pending buy move first. Unlike
        /// LogMessage, this always writes a line to the output tab.
        /// </summary>
        private void MergeSellOrders(object param)
        {
            Output.Process(TextResources.Text364(), PrintTo.OutputTab1);

            MergeOrdersBuySrc = null;
            MergeOrdersBuyDest = null;
            IsModeMoveOrdersBuy = false;

            if (!(param is PriceItemVM pi))
            {
                MergeOrdersSellSrc = null;
                MergeOrdersSellDest = null;
                IsModeMoveOrdersSell = false;
                return;
            }
            if (MergeOrdersSellSrc == null)
            {
                if (pi.WorkingOrdersSell > 0)
                {
                    MergeOrdersSellSrc = pi;
                    IsModeMoveOrdersSell = true;
                }
            }
            else
            {
                try
                {
                    MergeOrdersSellDest = pi;
                    if (PriceElements.Contains(MergeOrdersSellDest) && PriceElements.Contains(MergeOrdersSellSrc))
                    {
                        MergeOrdersSellSrc.MoveSellOrdersToPrice(MergeOrdersSellDest.PricePointMid);
                    }
                }
                catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
                finally
                {
                    MergeOrdersSellSrc = null;
                    MergeOrdersSellDest = null;
                    IsModeMoveOrdersSell = false;
                }
            }

            pi.MergeOrdersCallCount++;
        }
        /// <summary>
        /// Writes to the output tab only while isLoggingEnabled is set.
        /// </summary>
        private void LogMessage(string message)
        {
            if (isLoggingEnabled)
            {
                Output.Process(message, PrintTo.OutputTab1);
            }
        }

        private bool CanMergeSellOrders(object obj)
        {
            return true;
        }
        private bool CanMergeBuyOrders(object obj)
        {
            return true;
        }
        
        private bool CanAutoCenterSet(object obj)
        {
            return true;
        }
        
        /// <summary>
        /// The cancel-all commands ignore their parameter and pass only the order side.
        /// </summary>
        private void CancelAllSellOrders(object param)
        {
            OP_CancelAllOrders(OrderAction.Sell);
        }
        private void CancelAllBuyOrders(object param)
        {
            OP_CancelAllOrders(OrderAction.Buy);
        }

        private bool CanCloseOrder(object obj)
        {
            return true;
        }

        public void OP_SetLatestFillPrice(double price)
        {
            LatestFillPrice = price;
        }

        /// <summary>
        /// Does nothing unless isReasonFlat is true. Under fillLock, only the first clear records
        /// fillClearedTime. LoadOrdersAsync is started only while clearFillTask is null, so later
        /// calls keep the existing task.
        /// </summary>
        public void OP_ClearLatestFillPrice(bool isReasonFlat = false)
        {
            if (!isReasonFlat)
                return;

            lock (fillLock)
            {
                if (!isFillCleared)
                {
                    isFillCleared = true;
                    fillClearedTime = DateTime.Now;
                }
                clearFillTask = clearFillTask ?? Task.Run(() => LoadOrdersAsync());
            }
        }

        /// <summary>
        /// Reverse is enabled only while isReversePending is set. ReverseOrder clears that flag
        /// when it runs.
        /// </summary>
        private bool CanReverseOrder(object obj)
        {
            return isReversePending;
        }

        /// <summary>
        /// Explicit accessors store subscribers in private delegate fields, which ReverseOrder and
        /// similar code invoke directly.
        /// </summary>
        public event EventHandler Evt_TrialPeriodOpRestricted
        {
            add => trialRestrictedHandler += value;
            remove => trialRestrictedHandler -= value;
        }

        public event EventHandler Evt_TrialPeriodLimitRestricted
        {
            add => trialLimitHandler += value;
            remove => trialLimitHandler -= value;
        }

        /// <summary>
        /// The pending flag is consumed before the license checks, so a reverse blocked by an
        /// invalid license or a trial still has to be armed again. An invalid license returns
        /// silently, while a trial raises Evt_TrialPeriodOpRestricted. Otherwise
        /// ReversePositionAsync runs on the thread pool, and its task is not awaited.
        /// </summary>
        private void ReverseOrder(object param)
        {
            if (!isReversePending)
                return;
            isReversePending = false;

            if (!Misc.Utils.IsLicenceValid())
                return;

            if (Misc.Utils._IsLicenseTrial)
            {
                trialRestrictedHandler?.Invoke(this, EventArgs.Empty);
                return;
            }

            Task.Run(() => ReversePositionAsync());
        }

        /// <summary>
        /// Detaches itself before any work, so each subscription handles only one execution update.
        /// </summary>
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            SelectedAccount.ExecutionUpdate -= OnExecutionUpdate;

            // Selects orders on the chart instrument that have no stop loss or profit target, a
            // strategy and a non-empty entry signal. The strategies are copied into a list before
            // iterating.
            SelectedAccount.Orders
               .Where(BelongsToChartInstrument)
               .Where(o => o.Instrument != null &&
                  o.Instrument != null &&
                  o.Instrument.MasterInstrument != null &&
                  o.StopLoss == 0 &&
                  o.ProfitTarget == 0 &&
                  o.Strategy != null &&
                  o.FromEntrySignal != null && o.FromEntrySignal != string.Empty)
                  .Select(o => o.Strategy)
                  .Where(s => s != null)
                  .ToList().
                   ForEach(stgy =>
                   {
                       // Only AtmStrategy instances are reversed, entries only. Each call is
                       // wrapped on its own, so one failure does not stop the rest.
                       try
                       {
                           if (stgy is AtmStrategy st)
                               st.Reverse(AtmStrategySelectionMode.EntriesOnly);
                       }
                       catch (Exception) { }
                   });
        }

        private bool CanSellMarket(object obj)
        {
            return true;
        }

        /// <summary>
        /// Market orders use CurrentPrice and SelectedQuantity, and both buy and sell pass false as
        /// the last argument.
        /// </summary>
        public void CmdSellOrderMarket_Execute(object obj)
        {
            OP_CreateBuyOrSellOrder(CurrentPrice, OrderAction.Sell, OrderType.Market, SelectedQuantity, false);
        }

        public void CmdBuyOrderMarket_Execute(object obj)
        {
            OP_CreateBuyOrSellOrder(CurrentPrice, OrderAction.Buy, OrderType.Market, SelectedQuantity, false);
        }

        /// <summary>
        /// The flag is set before the event is raised, so handlers already see IsRecenterRequired
        /// as true.
        /// </summary>
        private void RecenterChart(object param)
        {
            IsRecenterRequired = true;
            centerRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Derived from row editing or mouse-over. Each of those setters also raises this
        /// property's notification.
        /// </summary>
        public bool IsUiUpdatesPaused { get => IsRowOrdersEditing || IsUiMouseOver; set
            {
                if (IsUiUpdatesPaused == value)
                    return;
                OnPropertyChanged(TextResources.Text365());
            } }
        public bool IsRowOrdersEditing { get => isRowOrdersEditing; set {
                if (isRowOrdersEditing == value)
                    return;
                isRowOrdersEditing = value;
                OnPropertyChanged(TextResources.Text365());
                OnPropertyChanged(TextResources.Text366());
            } }
        public bool IsUiMouseOver { get => isUiMouseOverFlag; set {
                if (isUiMouseOverFlag == value)
                    return;
                isUiMouseOverFlag = value;
                OnPropertyChanged(TextResources.Text365());
                OnPropertyChanged(TextResources.Text367());
            } }
        public bool IsRecenterRequired { get => isRecenterRequiredFlag; set {
                if (isRecenterRequiredFlag == value)
                    return;
                isRecenterRequiredFlag = value;
                OnPropertyChanged(TextResources.Text368());
            } }
        
        public event EventHandler Evt_RecenterRequired
        {
            add => centerRequested += value;
            remove => centerRequested -= value;
        }
        public RelayCommand CmdRecenter
        {
            get => recenterCommand;
            set
            {
                if (Equals(recenterCommand, value))
                    return;
                recenterCommand = value;
                OnPropertyChanged(TextResources.Text369());
            }
        }
        public RelayCommand CmdCancelAllBuy
        {
            get => cancelAllBuyCommand;
            set
            {
                if (Equals(cancelAllBuyCommand, value))
                    return;
                cancelAllBuyCommand = value;
                OnPropertyChanged(TextResources.Text370());
            }
        }
        public RelayCommand CmdCancelAllSell
        {
            get => cancelAllSellCommand;
            set
            {
                if (Equals(cancelAllSellCommand, value))
                    return;
                cancelAllSellCommand = value;
                OnPropertyChanged(TextResources.Text371());
            }
        }
        public RelayCommand CmdFlatten
        {
            get => flattenCommand;
            set
            {
                if (Equals(flattenCommand, value))
                    return;
                flattenCommand = value;
                OnPropertyChanged(TextResources.Text372());
            }
        }

        /// <summary>
        /// The new top is stored, notified and copied to _UiPrTop even when it is infinite or NaN.
        /// Only the row generation after that is skipped for such values.
        /// </summary>
        public double UiPriceTop { get => uiPriceTop; set
            {
                if (uiPriceTop == value)
                    return;
                uiPriceTop = value;
                OnPropertyChanged(TextResources.Text373());
                _UiPrTop = uiPriceTop;

                if (double.IsInfinity(value) || double.IsNaN(value))
                    return;

                // Rows are made to reach the new top before ResetPriceRows runs over the
                // collection.
                OnPriceElementsUpdate(value, null);
                ResetPriceRows(PriceElements, value, 0);
            } }

        /// <summary>
        /// Same as UiPriceTop, except only OnPriceElementsUpdate follows, with no ResetPriceRows
        /// call.
        /// </summary>
        public double UiPriceBottom { get => uiPriceBottom; set
            {
                if (uiPriceBottom == value)
                    return;
                uiPriceBottom = value;
                OnPropertyChanged(TextResources.Text374());
                _UiPrBottom = uiPriceBottom;

                if (double.IsInfinity(value) || double.IsNaN(value))
                    return;

                OnPriceElementsUpdate(value, null);
            } }

        /// <summary>
        /// Returns without subscribing when depthInstrument is null. Any exception while creating
        /// the subscription is swallowed.
        /// </summary>
        private void SubscribeMarketDepth()
        {
            try
            {
                if (depthInstrument == null)
                {
                    return;
                }
                depthSubscription = new MarketDepth<MarketDepthRow>(depthInstrument);

                depthSubscription.Update += OnDepthEvent;
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Uses the same instrument as the depth feed, and last-price events are routed to
        /// OnLastPriceUpdate.
        /// </summary>
        private void SubscribeMarketData()
        {
            try
            {
                if (depthInstrument == null)
                {
                    return;
                }
                marketDataSubscription = new MarketData(depthInstrument);
                marketDataSubscription.Update += OnLastPriceUpdate;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Detaches the handler before dropping the reference. Calling this when nothing is
        /// subscribed does nothing.
        /// </summary>
        private void UnsubscribeMarketData()
        {
            try
            {
                if (marketDataSubscription == null)
                {
                    return;
                }

                marketDataSubscription.Update -= OnLastPriceUpdate;
                marketDataSubscription = null;
            }
            catch (Exception)
            { }
        }
        private void UnsubscribeMarketDepth()
        {
            try
            {
                if (depthSubscription == null)
                {
                    return;
                }
                depthSubscription.Update -= OnDepthEvent;
                depthSubscription = null;
            }
            catch (Exception)
            { }
        }

        private void ResetPriceRows(ObservableCollection<PriceItemVM> prices, double y, int dirFactor)
        {
        }

        /// <summary>
        /// Tick size comes from ChartInstrument's instrument info if present, then the master
        /// instrument, then 0. CurrentPrice is then re-rounded to the new master's tick, and a null
        /// master leaves it unchanged.
        /// </summary>
        public MasterInstrument ChartMasterInstrument { get => masterInstrument; set
            {
                if (Equals(masterInstrument, value))
                    return;
                masterInstrument = value;
                OnPropertyChanged(TextResources.Text375());

                InstrumentTickSize = ChartInstrument?.ToInstrumentInfo()?.TickSize ?? masterInstrument?.TickSize ?? 0.0;
                CurrentPrice = masterInstrument?.RoundToTickSize(CurrentPrice) ?? CurrentPrice;
            } }
        /// <summary>
        /// A changed tick size raises two notifications and then recenters every existing row.
        /// </summary>
        public double InstrumentTickSize { get => instrumentTickSize; set
            {
                if (instrumentTickSize == value)
                    return;
                instrumentTickSize = value;
                OnPropertyChanged(TextResources.Text331());
                OnPropertyChanged(TextResources.Text376());
                ResetPriceElementTicks();
            } }

        /// <summary>
        /// Bottom is padded first, then top, so rows cover both visible bounds.
        /// </summary>
        public void PadPriceElements()
        {
            OnPriceElementsUpdate(UiPriceBottom, null);
            OnPriceElementsUpdate(UiPriceTop, null);
        }

        /// <summary>
        /// A snapshot via ToList is iterated, so a change to the collection during Recenter does
        /// not break the loop.
        /// </summary>
        private void ResetPriceElementTicks()
        {
           PriceElements?
                .ToList()?
                .ForEach(p =>
                {
                    p.Recenter();
                });
        }

        /// <summary>
        /// Does nothing once the view model is no longer alive. If UiDispatcher is null, the
        /// null-conditional Invoke does nothing and the method returns without clearing anything.
        /// </summary>
        public void RemovePriceElements()
        {
            if (!IsAlive)
            {
                return;
            }

            // When called off the UI thread, the work is marshalled to RemovePriceElements on the
            // dispatcher and nothing else is done here.
            if (!(UiDispatcher?.CheckAccess() ?? false))
            {
                UiDispatcher?.Invoke(RemovePriceElements);
                return;
            }

            // Order matters here. Setting the tick size to zero recenters the rows while they are
            // still associated, then each row is disassociated from a snapshot, and only then is
            // the collection emptied.
            DicOrders?.Clear();
            CurrentPrice = 0;
            InstrumentTickSize = 0;

            PriceElements?
                .ToList()?
                .ForEach(p =>
                {
                    p.Disassociate();
                });
            PriceElements.Clear();

            flatContent = TextResources.Text346();
            // Passing isReasonFlat: true is required, because the method ignores any other call.
            OP_ClearLatestFillPrice(isReasonFlat: true);
            FlatBackColor = flatBackBrush;
            MarketPosition = MarketPosition.Flat;
        }

        /// <summary>
        /// Only Last events are handled. The update is queued asynchronously at Send priority, the
        /// highest dispatcher priority.
        /// </summary>
        private void OnBidAskUpdate(object sender, MarketDataEventArgs args)
        {
            if (args.MarketDataType == MarketDataType.Last)
            {
                UiDispatcher?.BeginInvoke(new Action(() =>
                {
                    ApplyPriceUpdate(args.MarketDataType, args.Price, args.Volume, null);
                }), DispatcherPriority.Send);
            }
        }

        private PriceItemVM FindPriceRow(double y, MarketDataType? marketDataType = null)
        {
            try
            {
                // Rows are ordered from highest price at index 0 to lowest at the end, so the
                // index is counted back from the last row. For example, with a last-row low of
                // 100.00, a tick of 0.25, y = 100.50 and 200 rows, stepsFromBottom = 2 and the row
                // index is 197.
                var stepsFromBottom = (int)((y - PriceElements.Last().PricePointLow) / InstrumentTickSize);
                var index = PriceElements.Count - stepsFromBottom - 1;
                if (index < 0 || index >= PriceElements.Count)
                {
                    return null;
                }
                var pi = PriceElements[index];
                // The fast path accepts the computed row only if y lies within its low-inclusive,
                // high-exclusive range.
                if (pi.PricePointLow <= y && pi.PricePointHigh > y)
                {
                    return pi;
                }
                // The fallback scan returns the first row with low < y <= high. An empty
                // collection makes Last() throw, which is caught and returns null.
                return PriceElements.FirstOrDefault(t => y <= t.PricePointHigh && y > t.PricePointLow);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// CurrentPrice is updated on the event's own thread for every data type, from the
        /// subscription's Last price if there is one. Only Last events are queued to the
        /// dispatcher.
        /// </summary>
        private void OnLastPriceUpdate(object sender, MarketDataEventArgs args)
        {
            CurrentPrice = marketDataSubscription?.Last?.Price ?? CurrentPrice;
            if (args.MarketDataType == MarketDataType.Last)
            {
                UiDispatcher?.BeginInvoke(new Action(() =>
                {
                    // A row must cover the traded price before the trade is applied to it.
                    OnPriceElementsUpdate(args.Price, null);
                    ApplyPriceUpdate(args.MarketDataType, args.Price, args.Volume, null);
                }), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// The minimum gap in milliseconds that ThrottleUiUpdate enforces between refreshes.
        /// </summary>
        public int CfgMinUpdateDelayMs { get => minUpdateDelayMs; set {
                if (minUpdateDelayMs == value)
                    return;
                minUpdateDelayMs = value;
                OnPropertyChanged(TextResources.Text377());
            } }

        /// <summary>
        /// Skips when a refresh is already scheduled or the last one was too recent. For example,
        /// with a delay of 100 and the last update 80 ms ago, nothing happens. Off the UI thread,
        /// or with no dispatcher, it refreshes inline. On the UI thread it hands
        /// RefreshAllPriceRows to the thread pool.
        /// </summary>
        private void ThrottleUiUpdate()
        {
            if (isUpdateScheduled || (DateTime.Now - lastUpdateTime).TotalMilliseconds <= CfgMinUpdateDelayMs)
            {
                return;
            }
            isUpdateScheduled = true;

            if (!(UiDispatcher?.CheckAccess() ?? false))
            {
                RefreshPriceRows(false);
                return;
            }

            Task.Run(() => RefreshAllPriceRows());
        }

        /// <summary>
        /// isUpdatingPrices makes a nested call return at once. The first phase applies depth with
        /// the instrument's current ask and bid. Its finally block stamps lastUpdateTime and clears
        /// isUpdateScheduled even if that phase fails.
        /// </summary>
        private void RefreshPriceRows(bool immediate)
        {
            if (isUpdatingPrices)
            {
                return;
            }
            isUpdatingPrices = true;
            try
            {
                var ask = depthInstrument?.MarketData?.Ask;
                var bid = depthInstrument?.MarketData?.Bid;
                OnMarketRemoveDepth(depthInstrument?.MarketDepth, ask, bid);
            }
            catch (Exception)
            { }
            finally
            {
                lastUpdateTime = DateTime.Now;
                isUpdateScheduled = false;
            }

            // The second phase refreshes per-row order info, with any exception swallowed, and the
            // re-entry guard is released in its finally block.
            try
            {
                OP_UpdatePriceRowsOrdersInfos(false);
            }
            catch (Exception)
            { }
            finally
            {
                isUpdatingPrices = false;
            }
        }
    }
}
