/*
 * Holds the small state objects that the ladder view model hands to list queries, collection edits
 * and dispatched work. Each object carries an Owner reference plus the values one operation needs,
 * so its methods can run as predicates or actions. Price rows are kept on a tick grid: every row
 * gets a mid price and half-tick low and high bounds, and fresh rows have their order counts set
 * to zero. Depth snapshots are merged into per-price totals before they are copied onto rows.
 * Order filters select working orders by instrument, action, state and price through the owner's
 * price comparison.
 */
#region Using declarations
using App.Text;
using LadderTrader.ViewModels.LadderElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
#endregion
namespace LadderTrader.ViewModels.ChartTrLadder
{
    public partial class ChartTrLadderVM : ViewModelBase
    {
        /// <summary>
        /// Sets the owner's current price from a market data event, so the update can be queued and
        /// run later.
        /// </summary>
        private sealed class MarketDataPriceUpdate
        {
            public ChartTrLadderVM Owner;
            public MarketDataEventArgs Args;

            internal void ApplyPrice()
            {
                Owner.CurrentPrice = Args.Price;
            }
        }

        private sealed class PriceLookupContext
        {
            public double Price;

            /// <summary>
            /// Uses a half-open range, low inclusive and high exclusive, so a price on a shared
            /// bound falls in exactly one row. With tick 0.25 and mid 100.00, the row spans 99.875
            /// up to but not including 100.125; 100.125 belongs to the row above.
            /// </summary>
            internal bool ContainsPrice(PriceItemVM e)
            {
                return e.PricePointLow <= Price && e.PricePointHigh > Price;
            }
        }

        private sealed class LastPriceContext
        {
            public ChartTrLadderVM Owner;
            public MarketDataEventArgs Args;

            internal void ApplyPrice()
            {
                Owner.CurrentPrice = Args.Price;
            }
        }

        /// <summary>
        /// Carries the rank and name that depth-level predicates compare against.
        /// </summary>
        private sealed class DepthUpdateContext
        {
            public ChartTrLadderVM Owner;
            public int Level;
            public string Tag;

            /// <summary>
            /// Reads Owner.CurrentPrice at call time, not when the context is built. The comparison
            /// is strict, so a level at exactly the current price passes neither this test nor
            /// IsAbovePrice.
            /// </summary>
            internal bool IsBelowPrice(DepthLevel e)
            {
                return e.price < Owner.CurrentPrice;
            }

            internal bool IsAbovePrice(DepthLevel e)
            {
                return e.price > Owner.CurrentPrice;
            }

            internal bool IsAtLevel(DepthLevel e)
            {
                return e.rank == Level;
            }

            internal bool MatchesTag(DepthLevel e)
            {
                return e.name == Tag;
            }

            internal bool MatchesTagOne(DepthLevel e)
            {
                return e.name == Tag;
            }

            internal bool MatchesTagTwo(DepthLevel e)
            {
                return e.name == Tag;
            }

            /// <summary>
            /// Gives how many ranks a level sits from Level; with Level 3, ranks 1 and 5 both give
            /// 2.
            /// </summary>
            internal int DistanceFromLevel(DepthLevel e)
            {
                return Math.Abs(e.rank - Level);
            }

            internal bool MatchesTagThree(DepthLevel e)
            {
                return e.name == Tag;
            }
        }

        /// <summary>
        /// Keeps levels whose rank is as far from the context's Level as the anchor's is. With
        /// Level 3 and an anchor at rank 5, levels at rank 1 and rank 5 both pass.
        /// </summary>
        private sealed class EqualDistanceFilter
        {
            public DepthLevel Anchor;
            public DepthUpdateContext Context;

            internal bool IsSameDistance(DepthLevel e)
            {
                return Math.Abs(e.rank - Context.Level) == Math.Abs(Anchor.rank - Context.Level);
            }
        }

        private sealed class LevelSearchState
        {
            public double Price;
        }

        /// <summary>
        /// Collects one pass of depth data: Entries builds up per-price totals, EntriesByPrice
        /// indexes them for row lookup, ActivePrices marks rows that carry data, and the two item
        /// lists split rows into ones to reset and ones to fill.
        /// </summary>
        private sealed class LadderSnapshot
        {
            public List<OrderTotals> Entries;
            public Dictionary<double, OrderTotals> EntriesByPrice;
            public HashSet<double> ActivePrices;
            public List<PriceItemVM> ItemsToReset;
            public List<PriceItemVM> ItemsToUpdate;
            public double? LastPrice;
            public double? LastVolume;
            public ChartTrLadderVM Owner;
            public Action<PriceItemVM> ApplyToItem;

            /// <summary>
            /// Reuses an existing total when the partial EntryLookup.MatchesEntry finds one,
            /// otherwise adds a new total at the level's price. The level's volume replaces
            /// ordersBuy rather than adding to it, so a later level for the same total sets the
            /// final value.
            /// </summary>
            internal void AddOrUpdateEntry(DepthLevel e)
            {
                EntryLookup lookup = new EntryLookup();
                lookup.Entry = e;
                OrderTotals totals = Entries.FirstOrDefault(lookup.MatchesEntry);
                if (totals == null)
                {
                    totals = new OrderTotals { price = lookup.Entry.price };
                    Entries.Add(totals);
                }
                totals.ordersBuy = lookup.Entry.volume;
            }

            /// <summary>
            /// Indexer assignment means a second total with the same price replaces the first, so
            /// the last one stored wins.
            /// </summary>
            internal void StoreEntry(OrderTotals e)
            {
                EntriesByPrice[e.price] = e;
            }

            /// <summary>
            /// Exact double match on the row mid; a price computed by other arithmetic can miss by
            /// rounding.
            /// </summary>
            internal bool IsActivePrice(PriceItemVM e)
            {
                return ActivePrices.Contains(e.PricePointMid);
            }

            internal bool IsInactivePrice(PriceItemVM e)
            {
                return !ActivePrices.Contains(e.PricePointMid);
            }

            /// <summary>
            /// Resets the rows that have no data first, then fills the rest. The fill delegate is
            /// created on first use and kept in ApplyToItem for later calls. Price and volume are
            /// pushed to the owner only when the snapshot set them, so a snapshot without a trade
            /// leaves the last values in place.
            /// </summary>
            internal void ApplyUpdates()
            {
                ItemsToReset.ForEach(DelegateCache.CachedHandlers.ResetItem);
                ItemsToUpdate.ForEach(ApplyToItem ?? (ApplyToItem = UpdateItemOrders));
                if (LastPrice.HasValue)
                {
                    Owner.CurrentPrice = LastPrice.Value;
                }
                if (LastVolume.HasValue)
                {
                    Owner.CurrentPriceLastVolume = LastVolume.Value;
                }
            }

            /// <summary>
            /// Rows whose mid has no entry are left unchanged here, which is why ApplyUpdates
            /// resets the inactive rows separately.
            /// </summary>
            internal void UpdateItemOrders(PriceItemVM e)
            {
                // The lookup uses exact double equality between the row mid and the entry's
                // price, so both must come from the same tick arithmetic.
                if (EntriesByPrice.ContainsKey(e.PricePointMid))
                {
                    OrderTotals totals = EntriesByPrice[e.PricePointMid];
                    e.OrdersSell = (int)totals.ordersSell;
                    e.OrdersBuy = (int)totals.ordersBuy;
                }
            }
        }

        private sealed partial class EntryLookup
        {
            public DepthLevel Entry;
        }

        /// <summary>
        /// Wraps a depth event so it can be dispatched as a parameterless action.
        /// </summary>
        private sealed class L2BookDispatch
        {
            public ChartTrLadderVM Owner;
            public MarketDepthEventArgs Args;

            internal void ProcessBookUpdate()
            {
                // Holds Owner.updateLock for the whole book update, so it cannot interleave with
                // any other section that locks the same object.
                lock (Owner.updateLock)
                {
                    Owner.Op_L2BookUpdate(Args);
                }
            }
        }

        /// <summary>
        /// Shares the owner and one row between the actions that rebuild or extend PriceElements.
        /// CreateElements swaps in a new empty collection instead of clearing the old one. AddItem
        /// and AddItemToEnd both append Item at the bottom.
        /// </summary>
        private sealed class PriceElementsContext
        {
            public ChartTrLadderVM Owner;
            public PriceItemVM Item;
            public Action ResetAction;
            public Action<PriceItemVM> InsertAction;

            internal void CreateElements()
            {
                Owner.PriceElements = new ObservableCollection<PriceItemVM>();
            }

            internal void AddItem()
            {
                Owner.PriceElements.Add(Item);
            }

            internal void AddItemToEnd()
            {
                Owner.PriceElements.Add(Item);
            }

            internal void InsertAtTop(PriceItemVM e)
            {
                Owner.PriceElements.Insert(0, e);
            }
        }

        /// <summary>
        /// Replaces the whole collection with a new one copied from Items, rather than editing the
        /// existing one.
        /// </summary>
        private sealed class PriceElementsReset
        {
            public List<PriceItemVM> Items;
            public PriceElementsContext Context;

            internal void ReplaceElements()
            {
                Context.Owner.PriceElements = new ObservableCollection<PriceItemVM>(Items);
            }
        }

        private sealed class PriceElementsTrim
        {
            public List<PriceItemVM> Items;
            public PriceElementsContext Context;

            /// <summary>
            /// Each item is inserted at index 0 in list order, so the last item in Items ends up on
            /// top: for Items a, b the top reads b, a. Rows are then removed from the bottom until
            /// no more than twice VisibleRowRadius remain; a radius of 10 keeps at most 20 rows.
            /// </summary>
            internal void TrimElements()
            {
                Items.ForEach(Context.InsertAction ?? (Context.InsertAction = Context.InsertAtTop));
                while (Context.Owner.PriceElements.Count > 2 * Context.Owner.VisibleRowRadius)
                {
                    Context.Owner.RemoveLadderRowAt(Context.Owner.PriceElements.Count - 1);
                }
            }
        }

        /// <summary>
        /// Like PriceElementsReset, puts a fresh copy of Items in place of the current collection.
        /// </summary>
        private sealed class PriceElementsAssign
        {
            public List<PriceItemVM> Items;
            public PriceElementsContext Context;

            internal void SetElements()
            {
                Context.Owner.PriceElements = new ObservableCollection<PriceItemVM>(Items);
            }
        }

        private sealed class CenterDownContext
        {
            public int Count;
            public ChartTrLadderVM Owner;

            /// <summary>
            /// Removes Count rows from the bottom one at a time. If Count is larger than the number
            /// of rows, RemoveAt gets index -1 and throws ArgumentOutOfRangeException.
            /// </summary>
            internal void RemoveLastElements()
            {
                for (int i = 0; i < Count; i++)
                {
                    Owner.PriceElements.RemoveAt(Owner.PriceElements.Count - 1);
                }
            }
        }

        /// <summary>
        /// Stacks recycled rows upward from NextPrice, moving it one tick per row.
        /// </summary>
        private sealed class PriceLadderBuilder
        {
            public double NextPrice;
            public List<PriceItemVM> Items;
            public CenterDownContext Context;
            public Action<PriceItemVM> ApplyAction;

            /// <summary>
            /// The first row placed sits one tick above NextPrice, and each later row sits one tick
            /// above the last and is inserted at index 0, ending on top. With NextPrice 100 and
            /// tick 0.25, the first row gets mid 100.25 and bounds 100.125 to 100.375, and the next
            /// gets mid 100.5 above it.
            /// </summary>
            internal void PositionItem(PriceItemVM e)
            {
                e.PricePointMid = NextPrice + Context.Owner.InstrumentTickSize;
                e.PricePointLow = e.PricePointMid - Context.Owner.InstrumentTickSize / 2d;
                e.PricePointHigh = e.PricePointMid + Context.Owner.InstrumentTickSize / 2d;

                e.OrdersSell = 0;
                e.OrdersBuy = 0;
                e.OrdersPlaced = 0;

                NextPrice += Context.Owner.InstrumentTickSize;

                Context.Owner.PriceElements.Insert(0, e);
            }

            /// <summary>
            /// Creates the PositionItemAlt delegate on first use and keeps it in ApplyAction for
            /// later calls.
            /// </summary>
            internal void ApplyPositions()
            {
                Items.ForEach(ApplyAction ?? (ApplyAction = PositionItemAlt));
            }

            /// <summary>
            /// Follows the same steps as PositionItem.
            /// </summary>
            internal void PositionItemAlt(PriceItemVM e)
            {
                e.PricePointMid = NextPrice + Context.Owner.InstrumentTickSize;
                e.PricePointLow = e.PricePointMid - Context.Owner.InstrumentTickSize / 2d;
                e.PricePointHigh = e.PricePointMid + Context.Owner.InstrumentTickSize / 2d;

                e.OrdersSell = 0;
                e.OrdersBuy = 0;
                e.OrdersPlaced = 0;

                NextPrice += Context.Owner.InstrumentTickSize;

                Context.Owner.PriceElements.Insert(0, e);
            }
        }

        private sealed class CenterUpContext
        {
            public int Count;
            public List<PriceItemVM> Items;
            public ChartTrLadderVM Owner;

            /// <summary>
            /// Drops Count rows from the top, then adds Items below the row that is now last. At
            /// least one row must remain after the removals, or Last() throws
            /// InvalidOperationException. The ladder size changes whenever Count differs from the
            /// number of Items.
            /// </summary>
            internal void ShiftLadder()
            {
                LadderShiftUpState state = new LadderShiftUpState();
                state.Context = this;
                for (int i = 0; i < Count; i++)
                {
                    Owner.PriceElements.RemoveAt(0);
                }
                state.Price = Owner.PriceElements.Last().PricePointMid;
                Items.ForEach(state.PlaceBelow);
            }
        }

        private sealed class LadderShiftDownState
        {
            public double Price;
            public CenterUpContext Context;

            /// <summary>
            /// Despite the name, this places each row one tick below Price and appends it at the
            /// bottom, the same as LadderShiftUpState.PlaceBelow.
            /// </summary>
            internal void PlaceAbove(PriceItemVM e)
            {
                e.PricePointMid = Price - Context.Owner.InstrumentTickSize;
                e.PricePointLow = e.PricePointMid - Context.Owner.InstrumentTickSize / 2d;
                e.PricePointHigh = e.PricePointMid + Context.Owner.InstrumentTickSize / 2d;

                e.OrdersSell = 0;
                e.OrdersBuy = 0;
                e.OrdersPlaced = 0;

                Price -= Context.Owner.InstrumentTickSize;

                Context.Owner.PriceElements.Add(e);
            }
        }

        private sealed class LadderShiftUpState
        {
            public double Price;
            public CenterUpContext Context;

            /// <summary>
            /// Each row goes one tick under the previous one and is appended at the bottom. With a
            /// last mid of 100 and tick 0.25, the rows get mids 99.75, 99.5 and so on.
            /// </summary>
            internal void PlaceBelow(PriceItemVM e)
            {
                e.PricePointMid = Price - Context.Owner.InstrumentTickSize;
                e.PricePointLow = e.PricePointMid - Context.Owner.InstrumentTickSize / 2d;
                e.PricePointHigh = e.PricePointMid + Context.Owner.InstrumentTickSize / 2d;

                e.OrdersSell = 0;
                e.OrdersBuy = 0;
                e.OrdersPlaced = 0;

                Price -= Context.Owner.InstrumentTickSize;

                Context.Owner.PriceElements.Add(e);
            }
        }

        private sealed class AtmOrderFilter
        {
            public ChartTrLadderVM Owner;
            public List<OrderAction> Actions;
            public double Price;
            public OrderType OrderType;
            public AtmStrategy Strategy;

            /// <summary>
            /// Orders must be on the chart instrument with one of the listed actions. Submitted and
            /// ChangePending orders match on either limit or stop price, while PartFilled and
            /// Accepted orders match on stop price only. Price checks go through Owner.IsPriceEqual
            /// instead of ==.
            /// </summary>
            internal bool MatchesOrder(Order e)
            {
                if (e.Instrument == Owner.ChartInstrument && Actions.Contains(e.OrderAction))
                {
                    if ((e.OrderState == OrderState.Submitted || e.OrderState == OrderState.ChangePending)
                        && (Owner.IsPriceEqual(e.LimitPrice, Price) || Owner.IsPriceEqual(e.StopPrice, Price)))
                    {
                        return true;
                    }

                    if (e.OrderState == OrderState.PartFilled && Owner.IsPriceEqual(e.StopPrice, Price))
                    {
                        return true;
                    }

                    return e.OrderState == OrderState.Accepted && Owner.IsPriceEqual(e.StopPrice, Price);
                }
                return false;
            }

            internal object ResolveKey(Order e)
            {
                return Owner.GetOrderTypeLabel(e);
            }

            internal bool HasOrderType(Order e)
            {
                return e.OrderType == OrderType;
            }

            internal bool IsManaged(Order e)
            {
                return Owner.HasOwnedOcoOrder(e);
            }

            /// <summary>
            /// An order without an owner strategy compares a null name. Strategy must be set, or
            /// reading its DisplayName throws.
            /// </summary>
            internal bool IsSameStrategy(Order e)
            {
                return e.GetOwnerStrategy()?.DisplayName == Strategy.DisplayName;
            }

            /// <summary>
            /// Needs both the owner's strategy check and an OCO id that is not blank.
            /// </summary>
            internal bool HasOco(Order e)
            {
                return Owner.IsOrderFromSameStrategy(e, Strategy) && !string.IsNullOrWhiteSpace(e.Oco);
            }

            internal bool IsNotManaged(Order e)
            {
                return !Owner.HasOwnedOcoOrder(e);
            }

            internal bool IsUnmanaged(Order e)
            {
                return !Owner.HasOwnedOcoOrder(e);
            }
        }

        /// <summary>
        /// Carries a target quantity and the lists that orders are removed from or collected into.
        /// </summary>
        private sealed class OrderQuantityPlan
        {
            public int Quantity;
            public List<Order> Orders;
            public List<Order> ChangedOrders;
            public Action<Order> RemoveAction;
            public Action<Order> TrackAction;

            internal void RemoveOrder(Order e)
            {
                Orders.Remove(e);
            }

            /// <summary>
            /// Records how far an order's quantity is above the target: an order for 5 with
            /// Quantity 3 gets QuantityChanged 2, and one for 2 gets -1.
            /// </summary>
            internal void TrackQuantityChange(Order e)
            {
                e.QuantityChanged = e.Quantity - Quantity;
                ChangedOrders.Add(e);
            }
        }

        /// <summary>
        /// Matches orders by OCO id or by open quantity, which is Quantity minus Filled; an order
        /// for 4 with 1 filled counts as 3.
        /// </summary>
        private sealed class OcoOrderMatcher
        {
            public Order Reference;
            public int Remaining;

            internal bool HasSameOco(Order e)
            {
                return e.Oco == Reference.Oco;
            }

            internal bool HasRemaining(Order e)
            {
                return e.Quantity - e.Filled == Remaining;
            }

            internal bool HasMoreRemaining(Order e)
            {
                return e.Quantity - e.Filled > Remaining;
            }
        }

        private sealed class ActiveOrderFilter
        {
            public ChartTrLadderVM Owner;
            public List<OrderAction> Actions;

            /// <summary>
            /// Counts Submitted, ChangePending, PartFilled and Accepted as working, whatever the
            /// price.
            /// </summary>
            internal bool IsWorkingOrder(Order e)
            {
                return e.Instrument == Owner.ChartInstrument
                    && Actions.Contains(e.OrderAction)
                    && (e.OrderState == OrderState.Submitted
                    || e.OrderState == OrderState.ChangePending
                    || e.OrderState == OrderState.PartFilled
                    || e.OrderState == OrderState.Accepted);
            }
        }

        private sealed class StopOrderFilter
        {
            public ChartTrLadderVM Owner;
            public List<OrderAction> Actions;
            public double Price;

            /// <summary>
            /// Which price field is checked depends on state: ChangePending and Submitted orders
            /// match on limit price, while Accepted and PartFilled orders match on stop price.
            /// </summary>
            internal bool IsStopAtPrice(Order e)
            {
                if (e.Instrument == Owner.ChartInstrument && Actions.Contains(e.OrderAction))
                {
                    if (e.OrderState == OrderState.ChangePending && Owner.IsPriceEqual(e.LimitPrice, Price))
                    {
                        return true;
                    }

                    if (e.OrderState == OrderState.Accepted && Owner.IsPriceEqual(e.StopPrice, Price))
                    {
                        return true;
                    }

                    if (e.OrderState == OrderState.Submitted && Owner.IsPriceEqual(e.LimitPrice, Price))
                    {
                        return true;
                    }

                    return e.OrderState == OrderState.PartFilled && Owner.IsPriceEqual(e.StopPrice, Price);
                }
                return false;
            }
        }

        private sealed class CancelAllContext
        {
            public ChartTrLadderVM Owner;
            public List<OrderAction> Actions;

            /// <summary>
            /// Selects the same four states as ActiveOrderFilter, for the chart instrument and
            /// listed actions.
            /// </summary>
            internal bool IsOpenOrder(Order e)
            {
                return e.Instrument == Owner.ChartInstrument
                    && Actions.Contains(e.OrderAction)
                    && (e.OrderState == OrderState.Submitted
                    || e.OrderState == OrderState.PartFilled
                    || e.OrderState == OrderState.Accepted
                    || e.OrderState == OrderState.ChangePending);
            }
        }

        private sealed class FlattenContext
        {
            public List<Instrument> Instruments;

            /// <summary>
            /// Any nonzero quantity, long or short, counts as open; positions on instruments in the
            /// list are left out.
            /// </summary>
            internal bool HasOpenPositionOutside(Position e)
            {
                return e.Quantity != 0 && !Instruments.Contains(e.Instrument);
            }
        }

        /// <summary>
        /// Holds the parameters for one order that PlaceOrderAsync places in one of three ways.
        /// </summary>
        private sealed class OrderRequest
        {
            public OrderType OrderType;
            public double Price;
            public AtmStrategy Strategy;
            public string Name;
            public Account Account;
            public Instrument Instrument;
            public OrderAction Action;
            public TimeInForce TimeInForce;
            public int Quantity;

            internal async Task PlaceOrderAsync()
            {
                double stopPrice = 0d;

                // MIT orders carry their trigger as the stop price, so Price moves to stopPrice
                // and the limit becomes 0. Stop orders copy Price into stopPrice and keep it as
                // the limit too, so a stop-limit order gets the same stop and limit price.
                if (OrderType == OrderType.MIT)
                {
                    stopPrice = Price;
                    Price = 0d;
                }
                else if (OrderType == OrderType.StopMarket || OrderType == OrderType.StopLimit)
                {
                    stopPrice = Price;
                }

                Order order;

                // With no strategy the order is created under a fixed name from TextResources and
                // submitted straight to the account.
                if (Strategy is null)
                {
                    order = Account.CreateOrder(Instrument, Action, OrderType, TimeInForce, Quantity, Price, stopPrice, string.Empty, TextResources.Text419(), null);
                    Account.Submit(new[] { order });
                    return;
                }

                // For this name the order is created, and after a 500 ms delay it is handed to
                // Strategy.ManageOrder; this path does not call Account.Submit.
                if (Name == TextResources.Text385())
                {
                    order = Account.CreateOrder(Instrument, Action, OrderType, TimeInForce, Quantity, Price, stopPrice, string.Empty, Name, null);
                    await Task.Delay(500);
                    Strategy.ManageOrder(order);
                    return;
                }

                // Any other named order starts the ATM strategy with the order as its entry.
                order = Account.CreateOrder(Instrument, Action, OrderType, TimeInForce, Quantity, Price, stopPrice, string.Empty, Name, null);
                AtmStrategy.StartAtmStrategy(Strategy, order);
            }
        }

        private async void Work_CloseLive()
        {
            // Working orders on the chart instrument are cancelled before the position is looked
            // up and closed.
            SelectedAccount.CancelAllOrders(ChartInstrument);

            var position = SelectedAccount.GetPosition(ChartInstrument.Id);

            // With no position the fill price is still cleared, so both paths end with
            // OP_ClearLatestFillPrice(true).
            if (position is null)
            {
                OP_ClearLatestFillPrice(true);
                return;
            }

            // The fill price is cleared only after the close has completed.
            await position.Close(null);

            OP_ClearLatestFillPrice(true);
        }
    }
}
