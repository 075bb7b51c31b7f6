/*
 * Keeps the ladder view model's bound display state, such as the current price, latest fill,
 * edit-mode price and side, and window flags. It recomputes the profit-and-loss text and the
 * position-colored flat background from the selected account's position on the chart instrument.
 * When the window becomes visible it refreshes row order infos, the flat color, the PnL and merged
 * orders. Settings are saved to and read from an InstanceAtmInfos XML block; restoring only stores
 * the strings in restoredConfig and parses the PnL unit. Orders are built as OrderRequest objects,
 * passed through licence and trial checks, and sent on a background task.
 */
#region Using declarations
using App.Text;
using EmbeddedAssemblies;
using LadderTrader.Misc;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

#endregion

namespace LadderTrader.ViewModels.ChartTrLadder
{
    public partial class ChartTrLadderVM : ViewModelBase
    {
        #region PRIVATE CONSTANTS

        /// <summary>
        /// Opaque colors built from RGB components: black, white, green and red.
        /// </summary>
        private static readonly System.Windows.Media.Color _INITIAL_BACK_COLOR = System.Windows.Media.Color.FromRgb(0, 0, 0);
        private static readonly System.Windows.Media.Color _WHITE = System.Windows.Media.Color.FromRgb(255, 255, 255);
        private static readonly System.Windows.Media.Color _GREEN = System.Windows.Media.Color.FromRgb(0, 128, 0);
        private static readonly System.Windows.Media.Color _RED = System.Windows.Media.Color.FromRgb(255, 0, 0);

        #endregion

        #region STATIC VALUES

        /// <summary>
        /// These layout and sizing values are static, so a change made through one ladder instance
        /// is seen by every instance.
        /// </summary>
        public static double _RowHeight = 23;
        public static double _HeaderHeight = 0;
        public static double _FooterHeight = 0;
        public static double _LimOffsetLow = 0.1;
        public static double _LimOffsetHigh = 0.9;
        public static int _PriceRowsInitialCount = 1500;

        private static int _instanceCounter = 0;
        /// <summary>
        /// The locks are static, so code locking on them in one ladder instance blocks every other
        /// instance using the same lock.
        /// </summary>
        private static object _ordersLock = new object();
        private static object _priceRowsLock = new object();

        #endregion

        #region PUBLIC PROPERTIES (bindings, SET n GET)

        /// <summary>
        /// Each setter in this class returns early when the value is unchanged, so no
        /// PropertyChanged is raised for a repeated assignment.
        /// </summary>
        public int InstanceId
        {
            get { return instanceId; }
            set
            {
                if (instanceId == value) return;
                instanceId = value;
                OnPropertyChanged(nameof(InstanceId));
            }
        }

        public int OrderDefaultQty
        {
            get { return orderDefaultQty; }
            set
            {
                if (orderDefaultQty == value) return;
                orderDefaultQty = value;
                OnPropertyChanged(nameof(OrderDefaultQty));
            }
        }

        public double LatestFillPrice
        {
            get { return latestFillPrice; }
            set
            {
                if (latestFillPrice == value) return;
                latestFillPrice = value;
                OnPropertyChanged(nameof(LatestFillPrice));
            }
        }

        public double CurrentPriceLastVolume
        {
            get { return currentPriceLastVolume; }
            set
            {
                if (currentPriceLastVolume == value) return;
                currentPriceLastVolume = value;

                OnPropertyChanged(nameof(CurrentPriceLastVolume));
            }
        }

        public double CurrentPrice
        {
            get { return currentPrice; }
            set
            {
                if (currentPrice == value) return;
                // The equality check uses the raw value, but the stored value is rounded to the
                // nearest tick. With a 0.25 tick and 100.25 stored, setting 100.3 passes the
                // check, stores 100.25 again and still notifies. Without a master instrument the
                // raw value is kept.
                currentPrice = ChartMasterInstrument?.RoundToTickSize(value) ?? value;
                OnPropertyChanged(nameof(CurrentPrice));

                // Each accepted price change zeroes the last volume, so a volume for the new price
                // must be set after the price.
                CurrentPriceLastVolume = 0;
            }
        }

        public ObservableCollection<PriceItemVM> PriceElements
        {
            get { return priceElements; }
            set
            {
                // object.Equals compares the collection instances, so a new collection with equal
                // contents still notifies, while adding or removing items never goes through this
                // setter.
                if (object.Equals(priceElements, value)) return;
                priceElements = value;
                OnPropertyChanged(nameof(PriceElements));
            }
        }

        public ObservableCollection<PriceItemVM> PriceElementsNoData
        {
            get { return priceElementsNoData; }
            set
            {
                if (object.Equals(priceElementsNoData, value)) return;
                priceElementsNoData = value;
                OnPropertyChanged(nameof(PriceElementsNoData));
            }
        }

        public System.Windows.Threading.Dispatcher UiDispatcher
        {
            get { return uiDispatcher; }
            set
            {
                if (object.Equals(uiDispatcher, value)) return;
                uiDispatcher = value;
                OnPropertyChanged(nameof(UiDispatcher));
            }
        }

        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// Builds PnLValue and pnlContent from the chart instrument's position in the selected
        /// account. With no position it shows gross realized PnL when CfgShowGrossPnL is on, or
        /// clears both and stops. With a position it shows unrealized PnL in pnlSelectedType.
        /// </summary>
        public void UpdatePNL()
        {
            try
            {
                double pnlDouble = 0;

                // Gross realized PnL is read in US dollars and becomes 0 when there is no account
                // or account item.
                double tmp = SelectedAccount?.GetAccountItem(AccountItem.GrossRealizedProfitLoss, Currency.UsDollar)?.Value ?? 0;
                CfgGrossPnl = tmp;

                Position pos = null;
                if (SelectedAccount != null && ChartInstrument != null)
                {
                    pos = SelectedAccount.GetPosition(ChartInstrument.Id);
                }
                if (pos == null)
                {
                    if (CfgShowGrossPnL)
                    {
                        pnlDouble = CfgGrossPnl;
                    }
                    else
                    {
                        pnlContent = "";
                        PnLValue = 0;
                        return;
                    }
                }

                // With no position this is null, so pnlDouble keeps the gross value set above.
                double? pnl = pos?.GetUnrealizedProfitLoss(pnlSelectedType, double.MinValue);

                if (pnl.HasValue)
                {
                    pnlDouble = pnl.Value;
                }

                if (CfgShowGrossPnL && pos == null)
                {
                    pnlDouble = CfgGrossPnl;
                }

                // Rounding goes through decimal to five places, e.g. 12.3456789 becomes 12.34568.
                // A value decimal cannot hold, such as NaN, throws here and the catch leaves
                // PnLValue and pnlContent as they were.
                pnlDouble = (double)(Math.Round((decimal)pnlDouble, 5));

                PnLValue = pnlDouble;
                // The instrument's price formatting is used first, and plain ToString only when no
                // master instrument is available.
                pnlContent = ChartInstrument?.MasterInstrument?.FormatPrice(pnlDouble, true);
                pnlContent = pnlContent ?? pnlDouble.ToString();

                // In currency mode the formatted text is replaced by the absolute value with a
                // resource format. A loss of -25 is shown as the formatted 25 in parentheses, and
                // gains get two leading spaces.
                if (pnlSelectedType == PerformanceUnit.Currency)
                {
                    pnlContent = Math.Abs(pnlDouble).ToString(TextResources.Text1());
                    if (pnlDouble < 0)
                    {
                        pnlContent = "(" + pnlContent + ")";
                    }
                    else
                    {
                        pnlContent = "  " + pnlContent;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets MarketPosition, the flat background brush and the latest-fill mark from the
        /// selected account's position on the chart instrument.
        /// </summary>
        private void SetFlatBackColor()
        {
            try
            {
                // Without a chart instrument nothing is changed, not even flatContent.
                if (ChartInstrument == null) return;

                var pos = SelectedAccount?.GetPosition(ChartInstrument.Id);

                // flatContent holds the position quantity as text, or an empty string when there
                // is no position.
                flatContent = (pos?.Quantity.ToString()) ?? "";

                bool cancelLatestPrice = false;

                if (flatContent.ToLower() == "flat")
                    cancelLatestPrice = true;

                // Short shows red and long shows green, both marking the average price as the
                // latest fill. Flat or no position restores flatBackBrush and clears the fill mark.
                if (pos != null)
                {
                    MarketPosition = pos.MarketPosition;
                    if (pos.MarketPosition == NinjaTrader.Cbi.MarketPosition.Short)
                    {
                        FlatBackColor = RedBrush;
                        OP_SetLatestFillPrice(pos.AveragePrice);
                    }
                    else if (pos.MarketPosition == NinjaTrader.Cbi.MarketPosition.Long)
                    {
                        FlatBackColor = GreenBrush;
                        OP_SetLatestFillPrice(pos.AveragePrice);
                    }
                    else
                    {
                        FlatBackColor = flatBackBrush;
                        OP_ClearLatestFillPrice(true);
                        cancelLatestPrice = false;
                    }
                }
                else
                {
                    FlatBackColor = flatBackBrush;
                    // A missing position is reported as Flat, the same as a flat position.
                    MarketPosition = NinjaTrader.Cbi.MarketPosition.Flat;

                    OP_ClearLatestFillPrice(true);
                    cancelLatestPrice = false;
                }

                if (cancelLatestPrice)
                    OP_ClearLatestFillPrice(true);
            }
            catch { }
        }

        #region EditMode
        public double EditModePrice
        {
            get { return editModePrice; }
            set
            {
                if (editModePrice == value) return;
                editModePrice = value;
                OnPropertyChanged(nameof(EditModePrice));
            }
        }

        public bool IsEditModeBuy
        {
            get { return isEditModeBuy; }
            set
            {
                if (isEditModeBuy == value) return;
                isEditModeBuy = value;
                OnPropertyChanged(nameof(IsEditModeBuy));
            }
        }

        public bool IsEditModeSell
        {
            get { return isEditModeSell; }
            set
            {
                if (isEditModeSell == value) return;
                isEditModeSell = value;
                OnPropertyChanged(nameof(IsEditModeSell));
            }
        }

        public bool IsWindowMoving
        {
            get { return isWindowMoving; }
            set
            {
                if (isWindowMoving == value) return;
                // While skipNextMoveStart is set, one request to start moving clears it and is
                // neither stored nor notified.
                if (value && skipNextMoveStart)
                {
                    skipNextMoveStart = false;
                }
                else
                {
                    isWindowMoving = value;
                    // The notification uses a property name taken from the text resources rather
                    // than nameof.
                    OnPropertyChanged(TextResources.Text406());
                }
            }
        }

        public bool IsWindowVisible
        {
            get { return isWindowVisible; }
            set
            {
                if (isWindowVisible == value) return;
                isWindowVisible = value;
                OnPropertyChanged(TextResources.Text407());
                // Only the change to visible triggers a refresh. Becoming hidden just notifies.
                if (isWindowVisible)
                {
                    OP_UpdatePriceRowsOrdersInfos(true);
                    SetFlatBackColor();
                    UpdatePNL();
                    ResetMergeOrders();
                }
            }
        }

        /// <summary>
        /// A null row is ignored. Otherwise the row's mid price becomes the edit price, and the buy
        /// and sell flags are always set opposite to each other.
        /// </summary>
        public void SetItemEditMode(PriceItemVM priceItemVM, bool isEditModeBuy)
        {
            if (priceItemVM != null)
            {
                EditModePrice = priceItemVM.PricePointMid;
                IsEditModeBuy = isEditModeBuy;
                IsEditModeSell = !isEditModeBuy;
            }
        }
        public void ClearItemEditMode()
        {
            // NaN marks that no price is being edited. Because NaN never equals NaN, the setter's
            // early return does not apply, and every call notifies even when the price was already
            // NaN.
            EditModePrice = double.NaN;
            IsEditModeBuy = false;
            IsEditModeSell = false;
        }
        #endregion
        #endregion
        #region SaveLoadConfiguration
        /// <summary>
        /// Writes one InstanceAtmInfos child holding account, instrument, ATM name, quantity, time
        /// in force and PnL unit, all as text.
        /// </summary>
        public void SaveToXElement(XElement element)
        {
            // Descendants finds blocks at any depth, and all are removed first, so repeated saves
            // leave just the newly added block.
            var existingAtms = element.Descendants("InstanceAtmInfos").ToList();
            if (existingAtms.Any())
            {
                foreach (var ea in existingAtms)
                {
                    ea.Remove();
                }
            }
            // Missing account, instrument or ATM are written as empty strings rather than leaving
            // the element out.
            string accountStr = SelectedAccount?.ToString() ?? "";
            string instrumentStr = ChartInstrument?.ToString() ?? "";
            string atmStr = SelectedAtm?.DisplayName ?? "";
            string qtyStr = SelectedQuantity.ToString();
            string tifStr = SelectedTif.ToString();
            // The enum name written here is what RestoreFromXElement parses back with Enum.Parse.
            string selectedPnLType = pnlSelectedType.ToString();

            element.Add(new XElement("InstanceAtmInfos",
                                                    new XElement("Account", accountStr),
                                                    new XElement("Instrument", instrumentStr),
                                                    new XElement("Atm", atmStr),
                                                    new XElement("Quantity", qtyStr),
                                                    new XElement("Tif", tifStr),
                                                    new XElement("SelectedPnLType", selectedPnLType)
                                                    )
                       );
        }

        /// <summary>
        /// Reads the values written by SaveToXElement into restoredConfig. Only the PnL unit is
        /// applied directly; the other values stay as strings for later use.
        /// </summary>
        public void RestoreFromXElement(XDocument document, XElement element)
        {
            // Each lookup takes the first element with that name anywhere under element, so a
            // nested element of the same name can be picked up.
            var xmlQty = element.Descendants("Quantity").FirstOrDefault();
            var xmlAccount = element.Descendants("Account").FirstOrDefault();
            var xmlInstrument = element.Descendants("Instrument").FirstOrDefault();
            var xmlAtm = element.Descendants("Atm").FirstOrDefault();
            var xmlTif = element.Descendants("Tif").FirstOrDefault();
            var xmlSelectedPnlType = element.Descendants("SelectedPnLType").FirstOrDefault();

            // If none of the six values is present, restoredConfig keeps its earlier value.
            if (xmlQty != null || xmlAccount != null || xmlInstrument != null || xmlTif != null || xmlAtm != null || xmlSelectedPnlType != null)
            {
                // Absent elements become empty strings in the stored configuration.
                string tifStr = xmlTif?.Value ?? "";
                string accountStr = xmlAccount?.Value ?? "";
                string instrumentStr = xmlInstrument?.Value ?? "";
                string atmStr = xmlAtm?.Value ?? "";
                string qtyStr = xmlQty?.Value ?? "";
                string selectedPnLStr = xmlSelectedPnlType?.Value ?? "";

                restoredConfig = new ChartTrLadderVmConfigValues()
                {
                    StrAccount = accountStr,
                    StrAtm = atmStr,
                    StrInstrument = instrumentStr,
                    StrQty = qtyStr,
                    StrTif = tifStr,
                    StrSelectedPnlType = selectedPnLStr
                };

                // A blank value, or a name Enum.Parse rejects, leaves pnlSelectedType unchanged.
                // Enum.Parse also accepts a numeric string.
                if (!String.IsNullOrWhiteSpace(selectedPnLStr))
                {
                    try
                    {
                        pnlSelectedType = (PerformanceUnit)Enum.Parse(typeof(PerformanceUnit), selectedPnLStr);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Returns restoredConfig as last set. In this part of the class it is assigned only by
        /// RestoreFromXElement.
        /// </summary>
        public ChartTrLadderVmConfigValues GetWkConfig()
        {
            return restoredConfig;
        }

        /// <summary>
        /// Subscribers are combined into cfgValuesLoadedHandler, the delegate to invoke when this
        /// event is raised.
        /// </summary>
        public event EventHandler Evt_CfgValuesLoaded
        {
            add { cfgValuesLoadedHandler += value; }
            remove { cfgValuesLoadedHandler -= value; }
        }
        #endregion

        /// <summary>
        /// Sends orders to NinjaTrader.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="instrument"></param>
        /// <param name="tif"></param>
        /// <param name="orderAction"></param>
        /// <param name="quantity"></param>
        /// <param name="limitPrice"></param>
        /// <param name="orderType"></param>
        /// <param name="atmTemplateName"></param>
        /// <param name="name"></param>
        private void PlaceOrder(Account account, Instrument instrument, TimeInForce tif, OrderAction orderAction, int quantity, double limitPrice, OrderType orderType, AtmStrategy atmTemplateName, string name)
        {
            // limitPrice goes into Price whatever the order type, and the ATM strategy and name
            // travel with the request.
            var action = new OrderRequest();
            action.OrderType = orderType;
            action.Price = limitPrice;
            action.Strategy = atmTemplateName;
            action.Name = name;
            action.Account = account;
            action.Instrument = instrument;
            action.Action = orderAction;
            action.TimeInForce = tif;
            action.Quantity = quantity;

            if (!Utils.IsLicenceValid())
                return;

            // The request is built first, but nothing is sent without a valid licence, and that
            // return raises no event. During a trial an order that would break the limit raises
            // Evt_TrialPeriodLimitRestricted instead of being sent.
            if (Utils._IsLicenseTrial && !CheckOrderQuantity_TrialPeriod(action.Quantity))
            {
                trialLimitHandler?.Invoke(this, EventArgs.Empty);
                return;
            }

            // PlaceOrderAsync runs on the thread pool, so PlaceOrder returns before the order is
            // sent. Exceptions from that task are not observed here.
            Task.Run(new Func<Task>(action.PlaceOrderAsync));
        }

        /// <summary>
        /// Returns true only for a Playback connection or a non-live Tradovate connection whose
        /// existing order count is within the trial limit. Unlike CheckOrderQuantity_TrialPeriod,
        /// it adds no planned quantity. With a limit of 10, a count of 10 still passes and 11
        /// fails.
        /// </summary>
        private bool Check_SingleOrderOrStrategyBase_TrialPeriod()
        {
            var optionsTradovate = SelectedAccount?.Connection?.Options as TradovateOptions;
            var optionsPlayback = SelectedAccount?.Connection?.Options as PlaybackOptions;

            if (optionsTradovate == null && optionsPlayback == null)
                return false;

            if (optionsTradovate != null && optionsTradovate.AccountType == TradovateAccountType.Live)
                return false;

            // The count is the sum of Count over every DicOrders value.
            if (DicOrders.Select(t => t.Value).Sum(t => t.Count) > Utils._TrialPeriodLimits_TotalOrdersQuantity)
                return false;

            return true;
        }

        /// <summary>
        /// Same connection checks as the method above, but the planned quantity is added before the
        /// limit test. With a limit of 10 and 8 counted, a planned 2 gives 10 and passes, while a
        /// planned 3 gives 11 and returns false.
        /// </summary>
        private bool CheckOrderQuantity_TrialPeriod(int plannedOrderQuantity)
        {
            var optionsTradovate = SelectedAccount?.Connection?.Options as TradovateOptions;
            var optionsPlayback = SelectedAccount?.Connection?.Options as PlaybackOptions;

            if (optionsTradovate == null && optionsPlayback == null)
                return false;

            if (optionsTradovate != null && optionsTradovate.AccountType == TradovateAccountType.Live)
                return false;

            if (DicOrders.Select(t => t.Value).Sum(t => t.Count) + plannedOrderQuantity > Utils._TrialPeriodLimits_TotalOrdersQuantity)
                return false;

            return true;
        }

        /// <summary>
        /// The dictionary is rebuilt before the rows are refreshed, so the rows read current order
        /// data.
        /// </summary>
        private void RefreshOrdersAndPriceRows()
        {
            UpdateDicOrders();
            OP_UpdatePriceRowsOrdersInfos(true);
        }

        /// <summary>
        /// The numbered IsDisplayableOrder and GetDisplayOrderType variants all forward unchanged
        /// to the same two methods.
        /// </summary>
        private bool IsDisplayableOrder1(Order order)
        {
            return IsDisplayableOrder(order);
        }

        private OrderType GetDisplayOrderType1(Order order)
        {
            return GetDisplayOrderType(order);
        }

        private bool IsDisplayableOrder2(Order order)
        {
            return IsDisplayableOrder(order);
        }

        private OrderType GetDisplayOrderType2(Order order)
        {
            return GetDisplayOrderType(order);
        }

        private bool IsDisplayableOrder3(Order order)
        {
            return IsDisplayableOrder(order);
        }

        private OrderType GetDisplayOrderType3(Order order)
        {
            return GetDisplayOrderType(order);
        }

        /// <summary>
        /// An order counts as working only when it is for the chart instrument, compared with ==,
        /// and is Submitted, PartFilled, Accepted or ChangePending. Orders in any other state
        /// return false.
        /// </summary>
        private bool IsWorkingChartOrder(Order order)
        {
            return order.Instrument == ChartInstrument
                && (order.OrderState == OrderState.Submitted
                    || order.OrderState == OrderState.PartFilled
                    || order.OrderState == OrderState.Accepted
                    || order.OrderState == OrderState.ChangePending);
        }

        private double GetOrderDisplayPrice(Order order)
        {
            // The first matching case wins. A stop-limit order shows its StopPrice even though it
            // also has a LimitPrice. A part-filled order that is neither stop-limit nor limit
            // shows StopPrice. Types not listed use LimitPrice when it is positive, otherwise
            // StopPrice.
            double price = order.IsStopLimit ? order.StopPrice
                : order.IsLimit ? order.LimitPrice
                : order.OrderState == OrderState.PartFilled ? order.StopPrice
                : order.OrderType == OrderType.Limit ? order.LimitPrice
                : order.OrderType == OrderType.StopLimit ? order.StopPrice
                : order.OrderType == OrderType.StopMarket ? order.StopPrice
                : order.OrderType == OrderType.Market ? order.StopPrice
                : order.OrderType == OrderType.MIT ? order.StopPrice
                : order.LimitPrice > 0 ? order.LimitPrice : order.StopPrice;

            // The price is rounded to the nearest tick, e.g. 4500.13 with a 0.25 tick becomes
            // 4500.25. Without a master instrument the raw price is returned.
            double? rounded = ChartInstrument?.MasterInstrument?.RoundToTickSize(price);
            return rounded ?? price;
        }

        private void RefreshPriceRowsOrdersInfos()
        {
            // Passes false where the visibility handler and RefreshOrdersAndPriceRows pass true.
            OP_UpdatePriceRowsOrdersInfos(false);
        }

        private void ResetLatestFillPrice()
        {
            LatestFillPrice = -1;
        }

        private bool BelongsToChartInstrument(Order order)
        {
            return order.Instrument == ChartInstrument;
        }

        private bool IsForChartInstrument(Order order)
        {
            return order.Instrument == ChartInstrument;
        }

        private void RefreshAllPriceRows()
        {
            RefreshPriceRows(true);
        }

        private void UnsubscribeMarketFeeds()
        {
            // Market data is unsubscribed before market depth.
            UnsubscribeMarketData();
            UnsubscribeMarketDepth();
        }

        /// <summary>
        /// Holds one depth entry. CompareTo orders entries by price alone, so two levels at the
        /// same price compare as 0 whatever their name, volume, time or rank. Any non-DepthLevel
        /// argument, null included, returns 1, placing this entry after it.
        /// </summary>
        private class DepthLevel : IComparable
        {
            public string name;
            public double price;
            public long volume;
            public DateTime timestamp;
            public int rank;

            public int CompareTo(object obj)
            {
                if (obj is DepthLevel)
                {
                    return price.CompareTo((obj as DepthLevel).price);
                }
                return 1;
            }
        }

        /// <summary>
        /// Holds sell and buy totals for a single price.
        /// </summary>
        private class OrderTotals
        {
            public double price;
            public long ordersSell;
            public long ordersBuy;
        }
    }
}
