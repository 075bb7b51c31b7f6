/*
 * Holds the state of one price ladder view model and wires it up. The constructor loads the saved
 * settings, creates the commands, and starts the licence check and the background loops. Setting
 * ChartInstrument drops the old feeds and rows before subscribing to the new instrument; setting
 * SelectedAccount moves the order-update subscription to the new account. Account order events
 * only raise ordersUpdatePending; UpdateDicOrders groups the working orders by price into
 * DicOrders, and OP_UpdatePriceRowsOrdersInfos puts them on the rows. OnPriceElementsUpdate grows
 * the descending row list to cover a price, and OnMarketRemoveDepth merges the bid and ask levels
 * into per-price totals applied on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using App.Text;
using EmbeddedAssemblies;
using LadderTrader.Misc;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

namespace LadderTrader.ViewModels.ChartTrLadder
{
    public partial class ChartTrLadderVM : ViewModelBase
    {
        #region Statistics shown by the parameters panel

        /// <summary>
        /// These statistics are static, so every ladder instance writes the same values: with two
        /// ladders open, the figures of both mix and the counts add up across them.
        /// </summary>
        public static double _UiPrTop;
        public static double _UiPrBottom;
        public static double _stsPriceFirstTop;
        public static double _stsPriceLastTop;
        public static double _stsPriceFirstBottom;
        public static double _stsPriceLastBottom;
        /// <summary>
        /// _stsCountTop and _stsCountBottom are only ever increased here, by the number of rows
        /// each growth of the ladder adds. _stsCountCurrent is overwritten with the row count.
        /// </summary>
        public static int _stsCountTop;
        public static int _stsCountBottom;
        public static int _stsCountCurrent;

        #endregion

        #region Fields

        private readonly object updateLock = new object();
        private readonly object fillLock = new object();

        /// <summary>
        /// Book levels by side. OnMarketRemoveDepth copies them with ToList before reading, so from
        /// then on it works on a fixed copy.
        /// </summary>
        private List<DepthLevel> bidLevels = new List<DepthLevel>();
        private List<DepthLevel> askLevels = new List<DepthLevel>();
        private List<DepthLevel> pendingBidLevels = new List<DepthLevel>();
        private List<DepthLevel> pendingAskLevels = new List<DepthLevel>();
        private readonly List<double> bidRemovedAt = new List<double>();
        private readonly List<double> askRemovedAt = new List<double>();
        private bool bidsReset;
        private bool asksReset;
        private DateTime lastBookUpdate = DateTime.MaxValue;

        private Instrument chartInstrument;
        private Instrument depthInstrument;
        private MasterInstrument masterInstrument;
        private MarketData marketDataSubscription;
        private MarketDepth<MarketDepthRow> depthSubscription;
        private double instrumentTickSize;

        private Account selectedAccount;
        private AtmStrategy selectedAtm;
        private TimeInForce selectedTif;
        private int selectedQuantity;
        internal int atmSelectionIndex;
        internal PerformanceUnit pnlSelectedType;

        private RelayCommand recenterCommand;
        private RelayCommand cancelAllBuyCommand;
        private RelayCommand cancelAllSellCommand;
        private RelayCommand flattenCommand;

        private EventHandler centerRequested;
        private EventHandler trialLimitHandler;
        private EventHandler trialRestrictedHandler;
        private EventHandler cfgValuesLoadedHandler;

        private Task clearFillTask;
        private DateTime fillClearedTime;
        private bool isFillCleared;
        private bool ordersUpdatePending;
        private bool isReversePending = true;
        private bool isAlive;
        private bool isLicenseFull;
        private bool isLicenseTrial;
        private bool isLicenseValid;
        private bool isLoggingEnabled;
        private bool isMoveBuyMode;
        private bool isMoveSellMode;
        private bool isRecenterRequiredFlag;
        private bool isRowOrdersEditing;
        private bool isUiMouseOverFlag;
        private bool isUpdateScheduled;
        private bool isUpdatingPrices;
        private DateTime lastUpdateTime;
        private int minUpdateDelayMs;

        private PriceItemVM mergeBuySource;
        private PriceItemVM mergeBuyDestination;
        private PriceItemVM mergeSellSource;
        private PriceItemVM mergeSellDestination;

        /// <summary>
        /// Frozen once at construction and used as the starting value of FlatBackColor.
        /// </summary>
        private readonly Brush flatBackBrush = FrozenBrush(_INITIAL_BACK_COLOR);
        private Brush flatBackColor;
        private MarketPosition marketPosition;
        private double pnlValue;
        private string pnlContent;
        private string flatContent;
        private int workingBuyOrders;
        private int workingSellOrders;
        private bool atmSelectorIsDropDownChangedByUser;

        private bool cfgShowGrossPnL;
        private double cfgGrossPnl;
        private short cfgDomLevel;
        private bool cfgDomEnable;
        private bool cfgLeftMouseForMITEnabled;
        private bool cfgShowCumulativeDepth;
        private bool cfgShowDepthOfMarket;
        private bool cfgMiddleButtonClickEnabled;

        private double uiPriceTop;
        private double uiPriceBottom;

        private int instanceId;
        private int orderDefaultQty;
        private double latestFillPrice;
        private double currentPriceLastVolume;
        private double currentPrice;
        /// <summary>
        /// Kept in descending price order: the first row holds the highest price and the last the
        /// lowest. OnPriceElementsUpdate compares against First and Last on that basis.
        /// </summary>
        private ObservableCollection<PriceItemVM> priceElements;
        private ObservableCollection<PriceItemVM> priceElementsNoData;
        private Dispatcher uiDispatcher;
        private double editModePrice;
        private bool isEditModeBuy;
        private bool isEditModeSell;
        private bool skipNextMoveStart;
        private bool isWindowMoving;
        private bool isWindowVisible;
        private ChartTrLadderVmConfigValues restoredConfig;

        #endregion

        /// <summary>
        /// The background loops start here and wait while the window is hidden; UiDispatcher is
        /// set by the creator's object initializer before they first use it.
        /// </summary>
        public ChartTrLadderVM()
        {
            InstanceId = ++_instanceCounter;
            PriceElements = new ObservableCollection<PriceItemVM>();
            DicOrders = new Dictionary<double, List<Order>>();
            VisibleRowRadius = _PriceRowsInitialCount;
            RedBrush = FrozenBrush(_RED);
            GreenBrush = FrozenBrush(_GREEN);
            FlatBackColor = flatBackBrush;
            // Loads the Cfg properties from AppSettings before anything else reads them; the
            // ChartInstrument setter, for one, checks CfgDomEnable to decide on depth.
            ChangePnlVisual();
            atmSelectionIndex = AppSettings.Default.atmSelectionIndex;

            CreateCommands();
            InitializeNoData();
            ClearItemEditMode();
            IsAlive = true;

            // The licence check runs on the thread pool, so construction does not wait on it, and
            // until it finishes the IsEas properties keep their defaults. Full is derived last,
            // from the two values just set.
            Task.Run(() =>
            {
                IsEasLicenseValid = Utils.IsLicenceValid();
                IsEasLicenseTrial = Utils._IsLicenseTrial;
                IsEasLicenseFull = IsEasLicenseValid && !IsEasLicenseTrial;
            });
            // Started without awaiting. The discard only drops the task, so an exception from
            // MonitorFillClearAsync stays inside that task.
            _ = MonitorFillClearAsync();
            RunPnlUpdateLoop();
        }

        /// <summary>
        /// A frozen brush is read-only, and WPF requires that before a brush created on one thread
        /// is used on another; every row can then share the same brush.
        /// </summary>
        private static Brush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        #region Properties

        public Instrument ChartInstrument
        {
            get => chartInstrument;
            set
            {
                // Setting the same instrument again returns here, so the feeds are not torn down
                // and subscribed again for nothing.
                if (chartInstrument == value)
                    return;
                // Runs before the new value is stored, so both calls still see the previous
                // instrument's depthInstrument and master instrument.
                UnsubscribeMarketFeeds();
                RemovePriceElements();
                chartInstrument = value;
                OnPropertyChanged(nameof(ChartInstrument));

                depthInstrument = value;
                ChartMasterInstrument = value?.MasterInstrument;
                InstrumentTickSize = value.ToInstrumentInfo()?.TickSize ?? 0;
                // A null instrument stops here, with the old feeds unsubscribed and nothing new
                // built.
                if (value == null)
                    return;

                SubscribeMarketData();
                if (CfgDomEnable)
                    SubscribeMarketDepth();

                // Without a last price this is 0, and OnPriceElementsUpdate ignores a price of 0,
                // so no rows are built in this call.
                CurrentPrice = value.MarketData?.Last?.Price ?? 0;
                OnPriceElementsUpdate(CurrentPrice, null);
                RefreshOrdersAndPriceRows();
                SetFlatBackColor();
                UpdatePNL();
            }
        }

        public Account SelectedAccount
        {
            get => selectedAccount;
            set
            {
                // Also keeps OnOrderUpdate from being attached twice when the same account is set
                // again.
                if (selectedAccount == value)
                    return;
                // The old account is kept so its handler can be removed after the swap; otherwise
                // that account would keep raising the flag and keep this view model reachable.
                var oldAccount = selectedAccount;
                selectedAccount = value;
                OnPropertyChanged(nameof(SelectedAccount));

                if (oldAccount != null)
                    oldAccount.OrderUpdate -= OnOrderUpdate;
                if (selectedAccount != null)
                    selectedAccount.OrderUpdate += OnOrderUpdate;

                RefreshOrdersAndPriceRows();
                SetFlatBackColor();
                UpdatePNL();
            }
        }

        /// <summary>
        /// Like these, each setter raises PropertyChanged only when the value differs. PnLValue
        /// compares doubles exactly, so any change, however small, notifies.
        /// </summary>
        public AtmStrategy SelectedAtm { get => selectedAtm; set { if (selectedAtm == value) return; selectedAtm = value; OnPropertyChanged(nameof(SelectedAtm)); } }
        public TimeInForce SelectedTif { get => selectedTif; set { if (selectedTif == value) return; selectedTif = value; OnPropertyChanged(nameof(SelectedTif)); } }
        public int SelectedQuantity { get => selectedQuantity; set { if (selectedQuantity == value) return; selectedQuantity = value; OnPropertyChanged(nameof(SelectedQuantity)); } }
        public bool AtmSelectorIsDropDownChangedByUser { get => atmSelectorIsDropDownChangedByUser; set { if (atmSelectorIsDropDownChangedByUser == value) return; atmSelectorIsDropDownChangedByUser = value; OnPropertyChanged(nameof(AtmSelectorIsDropDownChangedByUser)); } }

        public Brush FlatBackColor { get => flatBackColor; set { if (flatBackColor == value) return; flatBackColor = value; OnPropertyChanged(nameof(FlatBackColor)); } }
        public Brush RedBrush { get; }
        public Brush GreenBrush { get; }
        public MarketPosition MarketPosition { get => marketPosition; set { if (marketPosition == value) return; marketPosition = value; OnPropertyChanged(nameof(MarketPosition)); } }
        public double PnLValue { get => pnlValue; set { if (pnlValue == value) return; pnlValue = value; OnPropertyChanged(nameof(PnLValue)); } }
        public int WorkingBuyOrders { get => workingBuyOrders; set { if (workingBuyOrders == value) return; workingBuyOrders = value; OnPropertyChanged(nameof(WorkingBuyOrders)); } }
        public int WorkingSellOrders { get => workingSellOrders; set { if (workingSellOrders == value) return; workingSellOrders = value; OnPropertyChanged(nameof(WorkingSellOrders)); } }

        public bool CfgShowGrossPnL { get => cfgShowGrossPnL; set { if (cfgShowGrossPnL == value) return; cfgShowGrossPnL = value; OnPropertyChanged(nameof(CfgShowGrossPnL)); } }
        public double CfgGrossPnl { get => cfgGrossPnl; set { if (cfgGrossPnl == value) return; cfgGrossPnl = value; OnPropertyChanged(nameof(CfgGrossPnl)); } }
        public short CfgDomLevel { get => cfgDomLevel; set { if (cfgDomLevel == value) return; cfgDomLevel = value; OnPropertyChanged(nameof(CfgDomLevel)); } }
        public bool CfgDomEnable { get => cfgDomEnable; set { if (cfgDomEnable == value) return; cfgDomEnable = value; OnPropertyChanged(nameof(CfgDomEnable)); } }
        public bool CfgLeftMouseForMITEnabled { get => cfgLeftMouseForMITEnabled; set { if (cfgLeftMouseForMITEnabled == value) return; cfgLeftMouseForMITEnabled = value; OnPropertyChanged(nameof(CfgLeftMouseForMITEnabled)); } }
        public bool CfgShowCumulativeDepth { get => cfgShowCumulativeDepth; set { if (cfgShowCumulativeDepth == value) return; cfgShowCumulativeDepth = value; OnPropertyChanged(nameof(CfgShowCumulativeDepth)); } }
        public bool CfgShowDepthOfMarket { get => cfgShowDepthOfMarket; set { if (cfgShowDepthOfMarket == value) return; cfgShowDepthOfMarket = value; OnPropertyChanged(nameof(CfgShowDepthOfMarket)); } }
        public bool CfgMiddleButtonClickEnabled { get => cfgMiddleButtonClickEnabled; set { if (cfgMiddleButtonClickEnabled == value) return; cfgMiddleButtonClickEnabled = value; OnPropertyChanged(nameof(CfgMiddleButtonClickEnabled)); } }

        public RelayCommand<object> CmdBuyOrderMarket { get; set; }
        public RelayCommand<object> CmdSellOrderMarket { get; set; }
        public RelayCommand<object> CmdRevOrder { get; set; }
        public RelayCommand<object> CmdCloseOrder { get; set; }
        public RelayCommand<object> CmdAutoCenterSet { get; set; }
        public RelayCommand<object> CmdWorkingOrdersSellMoveOrMerge { get; set; }
        public RelayCommand<object> CmdWorkingOrdersBuyMoveOrMerge { get; set; }

        /// <summary>
        /// The account's working orders on the chart instrument, keyed by their display price.
        /// </summary>
        public Dictionary<double, List<Order>> DicOrders { get; set; }
        public Window ParentWindow { get; set; }
        public bool IgnoreOlderUpdates { get; set; }
        public int VisibleRowRadius { get; set; }

        #endregion

        #region Commands

        /// <summary>
        /// Always true, so this predicate never disables the command it is given to.
        /// </summary>
        private bool CanBuyMarket(object obj)
        {
            return true;
        }

        /// <summary>
        /// Closes the chart instrument's orders and position once the licence, trial, account and
        /// instrument checks pass, as Flatten and order entry check them.
        /// </summary>
        private void CloseOrder(object param)
        {
            // An invalid licence returns silently, unlike the account and instrument checks below,
            // which show a message.
            if (!Utils.IsLicenceValid()) return;

            // A trial user whose order or strategy check fails gets the trial-limit event and no
            // close.
            if (Utils._IsLicenseTrial && !Check_SingleOrderOrStrategyBase_TrialPeriod())
            {
                trialLimitHandler?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (SelectedAccount == null)
            {
                MessageBox.Show(TextResources.Text379(), TextResources.Text380());
                return;
            }

            if (ChartInstrument == null)
            {
                MessageBox.Show(TextResources.Text381(), TextResources.Text380());
                return;
            }

            Work_CloseLive();
        }

        private void AutoCenterSetAsync(object param)
        {
            // Runs KeepLadderCentered on the thread pool without waiting for it or keeping the
            // task, so every execution of the command starts another run.
            Task.Run(KeepLadderCentered);
        }

        #endregion

        /// <summary>
        /// Re-reads the PnL settings the properties dialog saved and redraws the PnL.
        /// </summary>
        internal void ChangePnlVisual()
        {
            // Every Cfg property is copied from the shared settings. Setters that see an unchanged
            // value raise no PropertyChanged.
            var settings = AppSettings.Default;
            CfgShowGrossPnL = settings.showGrossPnL;
            CfgDomLevel = settings.domLevel;
            CfgDomEnable = settings.domEnable;
            CfgLeftMouseForMITEnabled = settings.leftMouseForMITEnabled;
            CfgShowCumulativeDepth = settings.showCumulativeDepth;
            CfgShowDepthOfMarket = settings.showDepthOfMarket;
            CfgMiddleButtonClickEnabled = settings.middleButtonClickEnabled;
            // This TryParse is case-sensitive, so the stored text must name a PerformanceUnit
            // exactly. Text that does not parse leaves pnlSelectedType as it was, which on the
            // first call is the enum's default value.
            if (Enum.TryParse(settings.pnlSelectedType, out PerformanceUnit unit))
                pnlSelectedType = unit;
            // UpdatePNL runs last so it sees the new unit and gross setting.
            UpdatePNL();
        }

        private bool IsPriceEqual(double a, double b)
        {
            // Prices built by adding ticks carry floating-point noise, and ApproxCompare returns 0
            // for such near-equal values. For example, 1.1 + 2 × 0.1 gives 1.3000000000000003,
            // which == would not match to 1.3.
            return a.ApproxCompare(b) == 0;
        }

        #region Orders

        /// <summary>
        /// Only flags that orders changed and reads nothing from the event. A burst of updates
        /// collapses into one flag, and no work is done on the account's event thread.
        /// </summary>
        private void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            ordersUpdatePending = true;
        }

        /// <summary>
        /// Starts no work itself; it raises the same flag as OnOrderUpdate.
        /// </summary>
        private void LoadOrdersAsync()
        {
            ordersUpdatePending = true;
        }

        private void RefreshPosition()
        {
            SetFlatBackColor();
        }

        private bool IsDisplayableOrder(Order order)
        {
            return IsWorkingChartOrder(order);
        }

        private OrderType GetDisplayOrderType(Order order)
        {
            return order.OrderType;
        }

        private void UpdateDicOrders()
        {
            // The orders are copied with ToList before filtering, so the grouping runs over a
            // fixed list. With no account or order collection the result is empty, which gives
            // every row zero working orders at the next row update.
            var workingOrders = SelectedAccount?.Orders?.ToList().Where(IsWorkingChartOrder) ?? Enumerable.Empty<Order>();
            // GroupBy keys are distinct, so ToDictionary never meets a duplicate key. Prices that
            // differ only by rounding noise become separate keys, which
            // OP_UpdatePriceRowsOrdersInfos joins again by approximate match.
            UpdateLadderOrders(workingOrders.GroupBy(GetOrderDisplayPrice).ToDictionary(group => group.Key, group => group.ToList()));
        }

        private void UpdateLadderOrders(Dictionary<double, List<Order>> ordersByPrice)
        {
            // The dictionary is replaced and never changed in place, so a caller that already took
            // the old one keeps a consistent view.
            DicOrders = ordersByPrice;
        }

        /// <summary>
        /// Each row shows the remaining quantity of the working buy and sell orders at its price.
        /// Skipped while the user edits rows or hovers the ladder, unless forced.
        /// </summary>
        private void OP_UpdatePriceRowsOrdersInfos(bool force)
        {
            if (IsUiUpdatesPaused && !force)
                return;

            // Reads DicOrders once and treats null as no orders.
            var orders = DicOrders?.ToList() ?? new List<KeyValuePair<double, List<Order>>>();
            foreach (var row in PriceElements.ToList())
            {
                // Every dictionary price within ApproxCompare tolerance of the row's mid price
                // counts, and the order lists of those prices are merged.
                var rowOrders = orders.Where(p => IsPriceEqual(p.Key, row.PricePointMid)).SelectMany(p => p.Value).ToList();
                // Counts the remaining size, Quantity minus Filled. A Buy for 5 with 2 filled plus
                // a BuyToCover for 3 at the same price shows 3 + 3 = 6. A row with no orders gets
                // 0, since the sum of nothing is 0, which clears old counts.
                row.WorkingOrdersBuy = rowOrders.Where(o => o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover).Sum(o => o.Quantity - o.Filled);
                row.WorkingOrdersSell = rowOrders.Where(o => o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort).Sum(o => o.Quantity - o.Filled);
            }
        }

        #endregion

        #region Price rows

        /// <summary>
        /// Makes sure a row covers the price: an empty ladder is laid out VisibleRowRadius rows
        /// either side of it and the view is asked to bring the current price into view, and a
        /// price above or below the rows adds rows up to it.
        /// </summary>
        private void OnPriceElementsUpdate(double price, object arg)
        {
            // Without a tick size there is no row step, and the counts below would divide by zero.
            // A price of 0, NaN or infinity gives no usable quote. In these cases nothing is built
            // and the statistics stay untouched.
            if (InstrumentTickSize <= 0 || price <= 0 || double.IsNaN(price) || double.IsInfinity(price))
                return;

            if (PriceElements.Count == 0)
            {
                // Builds 2 × VisibleRowRadius + 1 rows from the highest price down. Radius 10,
                // tick 0.25 and price 100 give 21 rows from 102.5 to 97.5, with the price in the
                // middle row.
                for (int i = VisibleRowRadius; i >= -VisibleRowRadius; i--)
                    PriceElements.Add(CreateRowForPrice(price + i * InstrumentTickSize));
                RecenterChart(null);
            }
            else if (price >= PriceElements.First().PricePointHigh)
            {
                // At least one row is added. A price exactly on the top row's high gives floor(0)
                // + 1 = 1, and one 2.3 ticks above it gives floor(2.3) + 1 = 3.
                int count = (int)Math.Floor((price - PriceElements.First().PricePointHigh) / InstrumentTickSize) + 1;
                var builder = new PriceLadderBuilder
                {
                    NextPrice = PriceElements.First().PricePointMid,
                    Items = Enumerable.Range(0, count).Select(i => new PriceItemVM { ParentLadder = this }).ToList(),
                    Context = new CenterDownContext { Owner = this },
                };
                builder.ApplyPositions();
                // Records the mid prices of the first and last new rows and adds to the shared
                // count.
                _stsPriceFirstTop = builder.Items.First().PricePointMid;
                _stsPriceLastTop = builder.Items.Last().PricePointMid;
                _stsCountTop += count;
            }
            else if (price < PriceElements.Last().PricePointLow)
            {
                // The price lies strictly below the last row's low, so the ratio is above 0 and at
                // least one row is added. A price 2.3 ticks below gives ceil(2.3) = 3; exactly 2
                // ticks below gives 2, while the same exact distance above the top would give 3.
                int count = (int)Math.Ceiling((PriceElements.Last().PricePointLow - price) / InstrumentTickSize);
                var items = Enumerable.Range(0, count).Select(i => new PriceItemVM { ParentLadder = this }).ToList();
                var state = new LadderShiftUpState { Price = PriceElements.Last().PricePointMid, Context = new CenterUpContext { Owner = this } };
                items.ForEach(state.PlaceBelow);
                _stsPriceFirstBottom = items.First().PricePointMid;
                _stsPriceLastBottom = items.Last().PricePointMid;
                _stsCountBottom += count;
            }
            // Also runs when the price is already covered, so it always holds the row count after
            // the latest call that passed the guard.
            _stsCountCurrent = PriceElements.Count;
        }

        /// <summary>
        /// Puts the current book on the rows on the UI thread: bid and ask sizes at the levels'
        /// prices, zero on every other row.
        /// </summary>
        private void OnMarketRemoveDepth(MarketDepth<MarketDepthRow> depth, MarketDataEventArgs ask, MarketDataEventArgs bid)
        {
            // The totals are built on the calling thread; only matching them to rows and applying
            // them happen on the UI thread.
            var snapshot = new LadderSnapshot
            {
                Owner = this,
                Entries = new List<OrderTotals>(),
                EntriesByPrice = new Dictionary<double, OrderTotals>(),
            };
            // Bid levels go in first. Each ask level then joins an entry already at its price,
            // found by approximate match, or adds a new one, so a price with both a bid and an ask
            // ends up as one entry with both sizes.
            bidLevels.ToList().ForEach(snapshot.AddOrUpdateEntry);
            foreach (var level in askLevels.ToList())
            {
                var totals = snapshot.Entries.FirstOrDefault(new EntryLookup { Entry = level }.MatchesEntry);
                if (totals == null)
                    snapshot.Entries.Add(totals = new OrderTotals { price = level.price });
                // Only the sell size is set here, so an ask-only entry keeps the default buy size.
                totals.ordersSell = level.volume;
            }

            // Invoke blocks until the UI thread has applied the snapshot. With no dispatcher,
            // nothing is applied.
            UiDispatcher?.Invoke(() =>
            {
                var rows = PriceElements.ToList();
                foreach (var totals in snapshot.Entries)
                {
                    var row = rows.FirstOrDefault(r => IsPriceEqual(r.PricePointMid, totals.price));
                    // Levels at prices outside the rows now on the ladder are dropped.
                    if (row == null)
                        continue;
                    // Snapping to the row's own mid price means the exact-key dictionary and set
                    // built below hold the row's value rather than the book's.
                    totals.price = row.PricePointMid;
                    snapshot.StoreEntry(totals);
                }
                snapshot.ActivePrices = new HashSet<double>(snapshot.EntriesByPrice.Keys);
                snapshot.ItemsToUpdate = rows.Where(snapshot.IsActivePrice).ToList();
                snapshot.ItemsToReset = rows.Where(snapshot.IsInactivePrice).ToList();
                snapshot.ApplyUpdates();
            });
        }

        private sealed class DelegateCache
        {
            public static readonly DelegateCache CachedHandlers = new DelegateCache();

            /// <summary>
            /// Zeroes only the book sizes, OrdersBuy and OrdersSell; the working-order counts of
            /// the row stay as they are.
            /// </summary>
            internal void ResetItem(PriceItemVM e)
            {
                e.OrdersBuy = 0;
                e.OrdersSell = 0;
            }
        }

        private sealed partial class EntryLookup
        {
            internal bool MatchesEntry(OrderTotals e)
            {
                // Matches within the ApproxCompare tolerance, so an ask level at a bid entry's
                // price finds that entry instead of starting a second one. A new EntryLookup is
                // made for each ask level.
                return e.price.ApproxCompare(Entry.price) == 0;
            }
        }

        #endregion
    }
}
