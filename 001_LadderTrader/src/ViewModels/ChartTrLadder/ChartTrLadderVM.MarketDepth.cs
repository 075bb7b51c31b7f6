/*
 * Handles level-2 market depth for the chart ladder and keeps its rows of prices in place.
 * OnDepthEvent passes each depth event to Op_L2BookUpdate. Under the instrument's depth lock,
 * Op_L2BookUpdate turns the bid and ask rows into sorted DepthLevel lists, swaps them with the
 * pending buffers and then throttles a UI refresh. PriceElements holds one row per tick, highest
 * price at index 0, and FindPriceIndex maps a price to its row from the last row's low bound.
 * Single book operations write buy or sell counts into those rows, dropping stale ones by
 * timestamp, while RecenterLadder and KeepLadderCentered trim or move rows around the current
 * price. Cleanup clears IsAlive, so later depth events are dropped.
 */
using LadderTrader.Misc;
using LadderTrader.ViewModels.LadderElements;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static LadderTrader.Misc.Utils;

namespace LadderTrader.ViewModels.ChartTrLadder
{
    public partial class ChartTrLadderVM : ViewModelBase
    {
        #region Protected methods

        /// <summary>
        /// Rebuilds the cached bid and ask levels from the instrument's full market depth, not from
        /// the single change in ev, so every call gives a complete snapshot.
        /// </summary>
        protected void Op_L2BookUpdate(MarketDepthEventArgs ev)
        {
            // DateTime.MaxValue marks "no update yet", so only the first update stamps the time.
            if (lastBookUpdate == DateTime.MaxValue)
                lastBookUpdate = DateTime.Now;

            // Either flag clears both sides, so a reset set by Cleanup always starts the next
            // snapshot empty.
            if (bidsReset || asksReset)
            {
                bidsReset = false;
                bidLevels.Clear();

                asksReset = false;
                askLevels.Clear();
            }

            //Loading the data from algo to our list take too long
            //The dispatcher can update our interface in an custom frequency getting the data straight away the data we need
            MarketDepth<MarketDepthRow> tMarketDepth = depthInstrument?.MarketDepth;
            // Without an instrument or its depth nothing changes and no UI refresh is throttled.
            if (tMarketDepth != null)
            {
                // The snapshot, the trial trimming and the swap all happen under this one lock, so
                // readers of the same lock never see a half-swapped pair.
                lock (depthInstrument.SyncMarketDepth)
                {
                    // Copy of asks and bids. This is required, as NinjaTrader continuesly delete elements from this list
                    List<MarketDepthRow> tListRowAsk = tMarketDepth.Asks;
                    List<MarketDepthRow> tListRowBid = tMarketDepth.Bids;
                    List<DepthLevel> tListL2AskNew = null;
                    List<DepthLevel> tListL2BidNew = null;

                    // Each attempt rebuilds both lists from scratch. The loop ends only after one
                    // pass over both sides completes without an exception, and that exception is
                    // discarded.
                    var tContinue = false;
                    while (!tContinue)
                        try
                        {
                            // Bids keep prices above zero, highest first. Asks keep prices below
                            // double.MaxValue, lowest first. Either way the best price comes
                            // first, and a null side gives an empty list.
                            tListL2BidNew = tListRowBid?.Select(i => new DepthLevel { timestamp = i.Time, name = i.MarketMaker, price = i.Price, volume = i.Volume }).Where(p => p.price.ApproxCompare(0d) > 0).OrderByDescending(p => p.price).ToList() ?? new List<DepthLevel>();
                            tListL2AskNew = tListRowAsk?.Select(i => new DepthLevel { timestamp = i.Time, name = i.MarketMaker, price = i.Price, volume = i.Volume }).Where(p => p.price.ApproxCompare(double.MaxValue) < 0).OrderBy(p => p.price).ToList() ?? new List<DepthLevel>();
                            tContinue = true;
                        }
                        catch (Exception ex) { }
                    //Stores our new data to our cache
                    pendingBidLevels.Clear();
                    // The pending lists are the buffers swapped out by the last call, so they are
                    // cleared before being refilled.
                    pendingBidLevels.AddRange(tListL2BidNew);
                    pendingAskLevels.Clear();
                    pendingAskLevels.AddRange(tListL2AskNew);

                    // On a failed licence check the method returns inside the lock. The pending
                    // lists keep the new data, bidLevels and askLevels stay as they were, and no
                    // UI refresh is throttled.
                    if (!Utils.IsLicenceValid())
                        return;

                    //Max size for old and new lists on a trial licence
                    if (_IsLicenseTrial)
                    {
                        // The lists are sorted, so Take keeps the levels nearest the market. The
                        // old lists are trimmed too, so the buffers swapped back also stay within
                        // the trial depth.
                        bidLevels = bidLevels.Take(_TrialPeriodLimits_L2BookMaxDepth).ToList();
                        askLevels = askLevels.Take(_TrialPeriodLimits_L2BookMaxDepth).ToList();
                        pendingBidLevels = pendingBidLevels.Take(_TrialPeriodLimits_L2BookMaxDepth).ToList();
                        pendingAskLevels = pendingAskLevels.Take(_TrialPeriodLimits_L2BookMaxDepth).ToList();
                    }

                    //Changing the reference, to we don't need to copy the items
                    var tListOldBid = bidLevels;
                    var tListOldAsk = askLevels;
                    bidLevels = pendingBidLevels;
                    askLevels = pendingAskLevels;
                    pendingBidLevels = tListOldBid;
                    pendingAskLevels = tListOldAsk;
                }

                // The rows are refreshed from the swapped lists once the depth lock is released.
                ThrottleUiUpdate();
            }
        }

        #endregion

        #region Private methods

        private void GetWorkingOrders(List<DepthLevel> refListPriceItems)
        {
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Runs for each depth event. Nothing is done while the window is hidden or after Cleanup
        /// has cleared IsAlive.
        /// </summary>
        private void OnDepthEvent(object p, MarketDepthEventArgs ev)
        {
            if (IsWindowVisible == false)
                return;
            if (IsAlive == false)
                return;

            // The rebuild is wrapped in an L2BookDispatch built from this view model and the event
            // args.
            var tAsyncFunc = new Action(new L2BookDispatch { Owner = this, Args = ev }.ProcessBookUpdate);
            // On the UI thread the rebuild is handed to the thread pool so the dispatcher is not
            // blocked. On other threads it runs at once. Both hold updateLock, so no two updates
            // overlap.
            if (UiDispatcher.CheckAccess())
                Task.Run(tAsyncFunc);
            else
                lock (updateLock)
                    Op_L2BookUpdate(ev);
        }

        #endregion

        #region Public instances

        /// <summary>
        /// In the case on an "window/user control unload", our interface worker can read instances referenced to 'null'
        /// </summary>
        public bool IsAlive
        {
            get => isAlive;
            set
            {
                // PropertyChanged is raised only on an actual change, so setting the same value
                // twice notifies once.
                if (isAlive == value)
                    return;

                isAlive = value;
                OnPropertyChanged(nameof(IsAlive));
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// ViewModel to view/user control destructor
        /// </summary>
        public void Cleanup()
        {
            // This is set first, so OnDepthEvent drops any event that arrives while the lists are
            // being torn down.
            IsAlive = false;
            if (depthInstrument != null)
            {
                // The refresh is queued on the instrument's dispatcher without waiting, and any
                // failure to queue it is swallowed.
                try { depthInstrument.Dispatcher.InvokeAsync(new Action(RefreshAllPriceRows)); } catch (Exception ex) { }
                // The reset flags make the next Op_L2BookUpdate clear both sides again before it
                // uses them. Any exception here is swallowed.
                try { askLevels.Clear(); bidLevels.Clear(); bidRemovedAt.Clear(); askRemovedAt.Clear(); bidsReset = true; asksReset = true; } catch (Exception ex) { }
            }

            // The counter goes down even when there is no depth instrument.
            _instanceCounter--;
        }

        #endregion

        #region Price items

        /// <summary>
        /// Sends one book change to its row. Add goes to SetRowOrders, Remove to ApplyPriceUpdate
        /// and Update to UpdateRowOrders. Only Update returns the row; the other cases return null.
        /// Every call throttles a UI refresh.
        /// </summary>
        private PriceItemVM ApplyBookOperation(MarketDataType refMarketDataType, Operation operation, double price, long volume, DateTime? time, string marketMaker, int position)
        {
            PriceItemVM tItem = null;
            if (operation == Operation.Add)
                SetRowOrders(refMarketDataType, price, volume, time);
            else if (operation == Operation.Remove)
                ApplyPriceUpdate(refMarketDataType, price, volume, time);
            else if (operation == Operation.Update)
                tItem = UpdateRowOrders(refMarketDataType, price, volume, time);
            ThrottleUiUpdate();
            return tItem;
        }

        /// <summary>
        /// Handles a removal by zeroing both counts on the row at that price, then trims the
        /// ladder.
        /// </summary>
        private void ApplyPriceUpdate(MarketDataType refMarketDataType, double price, long volume, DateTime? time)
        {
            var tItem = GetRowForPrice(price);

            // A missing timestamp counts as DateTime.MinValue. With IgnoreOlderUpdates set, a row
            // stamped later than the incoming time keeps its counts and the ladder is not trimmed.
            if (IgnoreOlderUpdates && tItem != null && (tItem.TimestampUpdate ?? DateTime.MinValue) > (time ?? DateTime.MinValue))
                return;

            if (tItem != null)
            {
                tItem.OrdersBuy = 0;
                tItem.OrdersSell = 0;
                tItem.TimestampUpdate = time;
            }

            // This runs even when no row matched the price.
            RecenterLadder();
        }

        /// <summary>
        /// Trims rows beyond VisibleRowRadius outside the span from the lowest to the highest index
        /// among the current price and the lowest and highest order prices.
        /// </summary>
        private void RecenterLadder()
        {
            //Before refreshing, check if we have valid values
            if (CurrentPrice <= 0D)
                return;

            // A ladder with fewer than twice the radius is never trimmed.
            if (PriceElements.Count() < (VisibleRowRadius * 2))
                return;

            var tIndexCurrentPrice = FindPriceIndex(CurrentPrice);
            PriceItemVM tItemCurrentPrice = null;

            //Get item current price only when possible
            if (tIndexCurrentPrice >= 0)
                tItemCurrentPrice = PriceElements[tIndexCurrentPrice];

            //Lowest and highest order price, falling back to the current price
            var tPriceMin = DicOrders?.Keys?.Select(p => (double?)p).Min() ?? CurrentPrice;
            var tPriceMax = DicOrders?.Keys?.Select(p => (double?)p).Max() ?? CurrentPrice;

            var tIndexPriceMin = FindPriceIndex(tPriceMin);
            var tIndexPriceMax = FindPriceIndex(tPriceMax);

            var tIndexes = new int[] { tIndexCurrentPrice, tIndexPriceMin, tIndexPriceMax };
            int tIndexAsMin = -1, tIndexAsMax = -1;
            // Prices off the ladder give -1 and are left out. If none of the three is on the
            // ladder, both bounds fall back to the middle row.
            if (tIndexes.Any(p => p >= 0))
            {
                tIndexAsMin = tIndexes.Where(p => p >= 0).Min();
                tIndexAsMax = tIndexes.Where(p => p >= 0).Max();
            }
            if (-1 == tIndexAsMin)
                tIndexAsMin = PriceElements.Count() / 2;
            if (-1 == tIndexAsMax)
                tIndexAsMax = PriceElements.Count() / 2;

            //Remove far top items
            var tRemovedNewBlockCount = 0;
            // Example: with a radius of 10 and the span starting at index 25, 15 rows are taken
            // from the top, so the span starts at index 10. The loop stops early once the current
            // price's row reaches the top.
            if (tIndexAsMin > VisibleRowRadius)
            {
                //Remove by more than one item
                var tSteps = tIndexAsMin - VisibleRowRadius;
                for (var i = 0; i < tSteps; i++)
                {
                    if (tItemCurrentPrice != null && PriceElements[0] == tItemCurrentPrice)
                        break;

                    TryRemoveRow(PriceElements, 0);
                    tRemovedNewBlockCount++;
                }
            }

            //Remove far bottom items
            var tPriceElementsOriginalCount = PriceElements.Count();
            // Top removals shift every index up, so the span end is moved by the number removed.
            tIndexAsMax -= tRemovedNewBlockCount;
            // Example: with 60 rows left, the span ending at index 30 and a radius of 10, 60 - 30
            // - 10 = 20 rows are taken from the bottom. The current price's row is never removed.
            if ((tPriceElementsOriginalCount - tIndexAsMax) > VisibleRowRadius)
            {
                var tSteps = (tPriceElementsOriginalCount - tIndexAsMax) - VisibleRowRadius;
                for (var i = 0; i < tSteps; i++)
                {
                    if (tItemCurrentPrice != null && PriceElements[PriceElements.Count - 1] == tItemCurrentPrice)
                        break;

                    RemoveLadderRowAt(PriceElements.Count - 1);
                }
            }
        }

        /// <summary>
        /// Rows are one tick apart with the highest price first. The price's tick count above the
        /// last row's low bound is truncated and counted back from the end. Example: tick 0.25,
        /// last low 99.875, price 100.5 gives 2.5, so 2, and with 40 rows index 37.
        /// </summary>
        private int FindPriceIndex(double price, IEnumerable<PriceItemVM> listPriceElements = null)
        {
            if (PriceElements?.Any() == false)
                return -1;
            // A tick size of zero or less would make the division meaningless, so no index is
            // given.
            if (InstrumentTickSize <= 0)
                return -1;

            //What price to index?
            //Just move the Item Price information on how many spaces it is from the lower price
            var tStepsToIndex = (int)((price - PriceElements.Last().PricePointLow) / InstrumentTickSize);
            var tIndex = PriceElements.Count() - tStepsToIndex - 1;

            // Prices above the top row give a negative index and prices far below give one past
            // the end; both become -1.
            if (tIndex < 0 || tIndex >= PriceElements.Count())
                return -1;

            return tIndex;
        }

        private void RemoveLadderRowAt(int index)
        {
            TryRemoveRow(PriceElements, index);
        }

        /// <summary>
        /// Calls Cleanup on the row before removing it. Any exception from either call is
        /// swallowed, so the row may stay.
        /// </summary>
        private void TryRemoveRow(ObservableCollection<PriceItemVM> refListPriceItems, int index)
        {
            if (refListPriceItems != null && refListPriceItems.Count > index)
            {
                try
                {
                    PriceElements[index].Cleanup();
                    PriceElements.RemoveAt(index);
                }
                catch { }
            }
        }

        /// <summary>
        /// Gives null when the price maps to no row.
        /// </summary>
        private PriceItemVM GetRowForPrice(double price)
        {
            //What price to item
            var tIndex = FindPriceIndex(price);
            if (tIndex < 0)
                return null;
            return PriceElements[tIndex];
        }

        /// <summary>
        /// Handles an added level. An ask sets the sell count and clears the buy count, and a bid
        /// does the reverse. Any other data type leaves the row unchanged.
        /// </summary>
        private void SetRowOrders(MarketDataType refMarketDataType, double price, long volume, DateTime? time)
        {

            PriceItemVM tItem = FindPriceRow(price, null);
            if (tItem == null)
                return;

            // Same staleness rule as ApplyPriceUpdate: with IgnoreOlderUpdates set, a row stamped
            // later than the update is left alone.
            if (IgnoreOlderUpdates && (tItem.TimestampUpdate ?? DateTime.MinValue) > (time ?? DateTime.MinValue))
                return;


            {
                if (refMarketDataType == MarketDataType.Ask)
                {
                    tItem.OrdersSell = (int)volume;
                    tItem.OrdersBuy = 0;
                    tItem.TimestampUpdate = time;
                }
                else if (refMarketDataType == MarketDataType.Bid)
                {
                    tItem.OrdersBuy = (int)volume;
                    tItem.OrdersSell = 0;
                    tItem.TimestampUpdate = time;
                }
            }
        }

        /// <summary>
        /// Same writes as SetRowOrders, but the row is looked up with the data type. The row is
        /// returned even when the update is skipped as stale.
        /// </summary>
        private PriceItemVM UpdateRowOrders(MarketDataType refMarketDataType, double price, long volume, DateTime? time)
        {
            var tItem = FindPriceRow(price, refMarketDataType);
            if (tItem == null)
                return tItem;

            if (IgnoreOlderUpdates && (tItem.TimestampUpdate ?? DateTime.MinValue) > (time ?? DateTime.MinValue))
                return tItem;

            if (refMarketDataType == MarketDataType.Ask)
            {
                tItem.OrdersSell = (int)volume;
                tItem.OrdersBuy = 0;
                tItem.TimestampUpdate = time;
            }
            else if (refMarketDataType == MarketDataType.Bid)
            {
                tItem.OrdersBuy = (int)volume;
                tItem.OrdersSell = 0;
                tItem.TimestampUpdate = time;
            }

            return tItem;
        }

        /// <summary>
        /// Shifts rows so the current price returns toward the middle. Nothing happens when the
        /// price is zero or less or has no row.
        /// </summary>
        private void KeepLadderCentered()
        {
            if (CurrentPrice <= 0D)
                return;

            //Now we try identify our dispatcher
            bool tIsDispatcherUI = UiDispatcher?.CheckAccess() ?? false;

            var tIndexCurrentPrice = FindPriceIndex(CurrentPrice);
            if (tIndexCurrentPrice < 0)
                return;

            PriceItemVM tItemCurrentPrice = PriceElements[tIndexCurrentPrice];
            // The current price's position as a share of the ladder. Example: index 4 of 40 rows
            // gives 0.1, which falls in the first branch.
            var tPercent = (tIndexCurrentPrice * 1.0D) / PriceElements.Count();
            //Up
            var tIsNeedCenter = false;
            // Below 15 % the current price sits near the top. Rows are taken from the bottom, down
            // to the middle, and put back above the top row with new prices. For example, with 40
            // rows and the current price at index 4, 40 / 2 - 4 = 16 rows are moved. Above 85 %
            // rows move from the top to below the bottom row in the same way.
            if (tPercent < 0.15D)
            {
                var tRemoveCount = (PriceElements.Count() / 2) - tIndexCurrentPrice;
                if (tRemoveCount > 0)
                {
                    //We should create another iteration on just this elements
                    tIsNeedCenter = true;
                    // The rows are captured before removal so the same PriceItemVM instances can
                    // be given new prices and put back after they are taken out of the list.
                    var tPriceElements = PriceElements.Skip(PriceElements.Count() - tRemoveCount).Take(tRemoveCount).ToList();
                    if (tIsDispatcherUI)
                    {
                        for (int i = 0; i < tRemoveCount; i++)
                            PriceElements.RemoveAt(PriceElements.Count() - 1);
                    }
                    else
                    {
                        // Off the UI thread, the collection is changed only through a blocking
                        // Invoke, so each step is done before the next begins.
                        UiDispatcher.Invoke(() =>
                        {
                            for (int i = 0; i < tRemoveCount; i++)
                                PriceElements.RemoveAt(PriceElements.Count() - 1);
                        });
                    }

                    // New prices are counted upward from the mid price of the row now at the top.
                    var tPriceMin = PriceElements.First().PricePointMid;
                    if (tIsDispatcherUI)
                    {
                        tPriceElements.ForEach(
                            p =>
                            {
                                // Captured row k of n gets mid top + (n - k) ticks and is inserted
                                // at index k. Example: n = 16, top mid 100, tick 0.25: k = 0 gets
                                // 104 at index 0 and k = 15 gets 100.25, so prices still fall down
                                // the list.
                                var tPricePointMid = tPriceMin + ((tPriceElements.Count - tPriceElements.IndexOf(p)) * InstrumentTickSize);
                                p.PricePointLow = tPricePointMid - (InstrumentTickSize / 2);
                                p.PricePointMid = tPricePointMid;
                                p.PricePointHigh = tPricePointMid + (InstrumentTickSize / 2);
                                PriceElements.Insert(tPriceElements.IndexOf(p), p);
                            });
                    }
                    else
                    {
                        UiDispatcher.Invoke(() =>
                        {
                            tPriceElements.ForEach(
                                p =>
                                {
                                    var tPricePointMid = tPriceMin + ((tPriceElements.Count - tPriceElements.IndexOf(p)) * InstrumentTickSize);
                                    p.PricePointLow = tPricePointMid - (InstrumentTickSize / 2);
                                    p.PricePointMid = tPricePointMid;
                                    p.PricePointHigh = tPricePointMid + (InstrumentTickSize / 2);
                                    PriceElements.Insert(tPriceElements.IndexOf(p), p);
                                });
                        });
                    }
                }
            }
            //Down
            else if (tPercent > 0.85D)
            {
                var tRemoveCount = tIndexCurrentPrice - (PriceElements.Count() / 2);
                if (tRemoveCount > 0)
                {
                    //We should create another iteration on just this elements
                    tIsNeedCenter = true;
                    // The top rows are captured in order before they are removed and added again
                    // below the bottom row.
                    var tPriceElements = PriceElements.Take(tRemoveCount).ToList();

                    if (tIsDispatcherUI)
                    {
                        for (int i = 0; i < tRemoveCount; i++)
                            PriceElements.RemoveAt(0);
                        // After the top rows are removed, the last row holds the lowest mid price,
                        // and new prices are counted down from it.
                        var tPriceMin = PriceElements.Last().PricePointMid;

                        tPriceElements.ForEach(
                            p =>
                            {
                                // Captured row k gets mid last - (k + 1) ticks and is appended.
                                // Example: last mid 90, tick 0.25 gives 89.75, then 89.5, keeping
                                // the descending order.
                                var tPricePointMid = tPriceMin - ((tPriceElements.IndexOf(p) + 1) * InstrumentTickSize);
                                p.PricePointLow = tPricePointMid - (InstrumentTickSize / 2);
                                p.PricePointMid = tPricePointMid;
                                p.PricePointHigh = tPricePointMid + (InstrumentTickSize / 2);
                                PriceElements.Add(p);
                            });
                    }
                    else
                    {
                        UiDispatcher.Invoke(() =>
                        {
                            for (int i = 0; i < tRemoveCount; i++)
                                PriceElements.RemoveAt(0);
                            var tPriceMin = PriceElements.Last().PricePointMid;

                            tPriceElements.ForEach(
                                p =>
                                {
                                    var tPricePointMid = tPriceMin - ((tPriceElements.IndexOf(p) + 1) * InstrumentTickSize);
                                    p.PricePointLow = tPricePointMid - (InstrumentTickSize / 2);
                                    p.PricePointMid = tPricePointMid;
                                    p.PricePointHigh = tPricePointMid + (InstrumentTickSize / 2);
                                    PriceElements.Add(p);
                                });
                        });

                    }
                }
            }

            //We can validate this way a new center with less iterations
            if (tIsNeedCenter)
                centerRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds a row centred on the price rounded to a tick, reaching half a tick either side.
        /// Example: tick 0.25 and price 100.1 with no master instrument gives 400.4, which rounds
        /// to 400, so 100 with bounds 99.875 and 100.125.
        /// </summary>
        private PriceItemVM CreateRowForPrice(double price)
        {
            var tMasterInstrument = ChartMasterInstrument ?? ChartInstrument?.MasterInstrument;
            // Without a master instrument the price is rounded here to the nearest tick multiple.
            var tRoundPx = tMasterInstrument == null
                ? InstrumentTickSize * Math.Round(price / InstrumentTickSize)
                : tMasterInstrument.RoundToTickSize(price);
            var tPriceItem = new PriceItemVM
            {
                PricePointLow = tRoundPx - (InstrumentTickSize / 2),
                PricePointMid = tRoundPx,
                PricePointHigh = tRoundPx + (InstrumentTickSize / 2),
                ParentLadder = this
            };
            return tPriceItem;
        }
        #endregion
    }
}
