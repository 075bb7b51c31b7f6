/*
 * Runs a reverse-position routine and two long-lived polling loops for the chart ladder.
 * ReversePositionAsync flips the chart instrument's position on the selected account, either
 * directly or by closing ATM strategies and then sending a market order. MonitorFillClearAsync and
 * RunPnlUpdateLoop run while IsAlive is true and pause while the window is hidden. They exchange
 * state with other code through the isFillCleared, fillClearedTime and ordersUpdatePending flags
 * and push results to the UI through UiDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using App.Text;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using Account = NinjaTrader.Cbi.Account;
using AccountItem = NinjaTrader.Cbi.AccountItem;
using Instrument = NinjaTrader.Cbi.Instrument;
using MarketPosition = NinjaTrader.Cbi.MarketPosition;
using Order = NinjaTrader.Cbi.Order;
using OrderAction = NinjaTrader.Cbi.OrderAction;
using OrderState = NinjaTrader.Cbi.OrderState;
using OrderType = NinjaTrader.Cbi.OrderType;
using Position = NinjaTrader.Cbi.Position;
using Timer = System.Timers.Timer;
using TimeInForce = NinjaTrader.Cbi.TimeInForce;



namespace LadderTrader.ViewModels.ChartTrLadder
{
    public partial class ChartTrLadderVM : ViewModelBase
    {
        private async Task ReversePositionAsync()
        {
            try
            {
                // When the account holds no position for the instrument, a flat placeholder with
                // quantity zero stands in so the later steps can run unchanged.
                Position position = SelectedAccount.GetPosition(ChartInstrument.Id);
                if (position == null)
                {
                    position = new Position
                    {
                        Account = SelectedAccount,
                        Instrument = ChartInstrument,
                        StatementDate = DateTime.Now,
                        MarketPosition = MarketPosition.Flat,
                        Quantity = 0
                    };
                }

                // The quantity is signed here, so a short of 3 becomes -3 and a long of 2 stays 2.
                int initialQuantity = position?.Quantity ?? 0;
                if (position.MarketPosition == MarketPosition.Short)
                    initialQuantity = -initialQuantity;

                // This query is lazy, so each of the two enumerations below reads the account's
                // orders again.
                IEnumerable<Order> chartOrders = SelectedAccount.Orders
                    .Where(IsForChartInstrument)
                    .Where(o => !Order.IsTerminalState(o.OrderState));
                List<StrategyBase> atmStrategies = chartOrders
                    .Select(o => o.GetOwnerStrategy())
                    .Where(strategy => strategy != null)
                    .Distinct()
                    .ToList();
                List<Order> manualOrders = chartOrders.Where(o => o.GetOwnerStrategy() == null).ToList();
                // Manual orders are cancelled only when a position exists, one Cancel call per
                // order; orders owned by a strategy are left to that strategy.
                if (position.Quantity != 0)
                    manualOrders.ForEach(order => SelectedAccount.Cancel(new[] { order }));

                if (!atmStrategies.Any())
                {
                    if (position != null)
                        position.Reverse(TimeInForce.Day, DateTime.Now);
                }
                else
                {
                    // Each strategy is closed on the instrument's dispatcher with a one-second
                    // wait after it; any exception from one strategy is swallowed so the others
                    // are still closed.
                    foreach (StrategyBase strategy in atmStrategies)
                    {
                        AtmStrategy atmStrategy = strategy as AtmStrategy;
                        try
                        {
                            ChartInstrument.Dispatcher.Invoke(() => atmStrategy?.CloseStrategy("Close"));
                            await Task.Delay(1000);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The position is read again because closing the strategies may already have
                    // changed it.
                    position = SelectedAccount.GetPosition(ChartInstrument.Id);
                    if (position == null)
                    {
                        position = new Position
                        {
                            Account = SelectedAccount,
                            Instrument = ChartInstrument,
                            StatementDate = DateTime.Now,
                            MarketPosition = MarketPosition.Flat,
                            Quantity = 0
                        };
                    }

                    int currentQuantity = position?.Quantity ?? 0;
                    if (position != null && position.MarketPosition == MarketPosition.Short)
                        currentQuantity = -currentQuantity;

                    // Worked example: long 2 at start and flat after the strategies close gives
                    // change -2, remaining 2 + (-2)/2 = 1 and reverse -2, which means sell 2. If
                    // closing changed nothing, remaining is 2 and reverse is -4, which means sell
                    // 4. Integer division truncates toward zero, so an odd change such as -3
                    // counts as -1.
                    int quantityChange = currentQuantity - initialQuantity;
                    int remainingQuantity = initialQuantity + quantityChange / 2;
                    int reverseQuantity = -2 * remainingQuantity;
                    // A negative reverse quantity means selling; the sign is moved into
                    // MarketPosition and the quantity becomes positive.
                    if (reverseQuantity < 0)
                    {
                        reverseQuantity = -reverseQuantity;
                        position.MarketPosition = MarketPosition.Short;
                    }
                    else
                    {
                        position.MarketPosition = MarketPosition.Long;
                    }

                    // A zero result means nothing is left to offset, and no order is sent.
                    if (reverseQuantity > 0)
                    {
                        OrderAction orderAction = OrderAction.Sell;
                        if (position.MarketPosition == MarketPosition.Long)
                            orderAction = OrderAction.Buy;

                        await Task.Delay(200);
                        Order order = SelectedAccount.CreateOrder(ChartInstrument, orderAction, OrderType.Market, TimeInForce.Day, reverseQuantity, 0d, 0d, string.Empty, TextResources.Text415(), null);
                        SelectedAccount.Submit(new List<Order> { order });
                        await Task.Delay(200);
                    }

                    // The strategies are closed a second time after the market order, again
                    // ignoring errors and with a shorter wait.
                    foreach (StrategyBase strategy in atmStrategies)
                    {
                        AtmStrategy atmStrategy = strategy as AtmStrategy;
                        try
                        {
                            ChartInstrument.Dispatcher.Invoke(() => atmStrategy?.CloseStrategy("Close"));
                            await Task.Delay(200);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the routine is shown to the user instead of being rethrown.
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                // Runs on success and after any shown exception, so the flag is always set, half
                // a second after the work ends.
                await Task.Delay(500);
                isReversePending = true;
            }
        }

        private async Task MonitorFillClearAsync()
        {
            // Each outer pass has three phases: wait while the window is hidden, handle one or
            // more fill-cleared signals, then poll until the next signal arrives.
            while (IsAlive)
            {
                while (IsAlive && !IsWindowVisible)
                    await Task.Delay(500);

                bool shouldRefreshUi = false;
                // The flag is cleared under fillLock before waiting. If it is set again during the
                // wait, the loop repeats, so a burst of signals produces only one UI refresh.
                while (isFillCleared)
                {
                    while (IsAlive && !IsWindowVisible)
                        await Task.Delay(500);

                    shouldRefreshUi = true;
                    lock (fillLock)
                    {
                        isFillCleared = false;
                    }

                    await Task.Delay(750);
                    // The wait is stretched when the last clear was under 600 ms ago. For example,
                    // 200 ms elapsed gives min(750, 550), so the loop waits a further 550 ms.
                    if ((DateTime.Now - fillClearedTime).TotalMilliseconds < 600d)
                        await Task.Delay((int)Math.Min(750d, 750d - (DateTime.Now - fillClearedTime).TotalMilliseconds));
                }

                // ResetLatestFillPrice runs on the UI dispatcher only if at least one signal was
                // handled in this pass.
                if (shouldRefreshUi)
                    UiDispatcher?.Invoke(new Action(ResetLatestFillPrice));

                while (!isFillCleared && IsAlive)
                {
                    while (IsAlive && !IsWindowVisible)
                        await Task.Delay(500);

                    await Task.Delay(350);
                }
            }
        }

        /// <summary>
        /// As async void, the loop starts when called and cannot be awaited by its caller; it ticks
        /// about every 100 ms while visible.
        /// </summary>
        private async void RunPnlUpdateLoop()
        {
            int tickCount = 0;
            while (IsAlive)
            {
                await Task.Delay(100);
                while (IsAlive && !IsWindowVisible)
                    await Task.Delay(500);

                // The counter wraps at 10, so the position and PnL are refreshed on every tenth
                // tick, about once a second.
                tickCount = (tickCount + 1) % 10;
                if (tickCount == 0)
                {
                    RefreshPosition();
                    UpdatePNL();
                }

                if (!ordersUpdatePending)
                    continue;

                int retryIndex = 0;
                // This debounces order updates. The flag is cleared and the loop waits 100 ms,
                // repeating while new updates arrive, for at most three waits before moving on.
                while (ordersUpdatePending)
                {
                    ordersUpdatePending = false;
                    retryIndex++;
                    if (retryIndex > 3)
                        break;
                    if (!IsAlive)
                        return;
                    await Task.Delay(100);
                }

                var ordersByPrice = new Dictionary<double, List<Order>>();
                for (int groupIndex = 0; groupIndex < 1; groupIndex++)
                {
                    List<Order> accountOrders = null;
                    bool ordersLoaded = false;
                    // Reading the orders is retried every 100 ms until ToList succeeds, because
                    // copying the account's order list can throw.
                    while (!ordersLoaded)
                    {
                        bool loadFailed = false;
                        try
                        {
                            accountOrders = SelectedAccount?.Orders?.ToList();
                            ordersLoaded = true;
                        }
                        catch
                        {
                            loadFailed = true;
                        }

                        if (loadFailed)
                            await Task.Delay(100);
                    }

                    // A null account or order list gives an empty working list, so both counts
                    // drop to zero and the ladder is cleared.
                    List<Order> workingOrders = accountOrders?.Where(IsWorkingChartOrder)?.ToList() ?? new List<Order>();
                    WorkingBuyOrders = workingOrders.Count(o => o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover);
                    WorkingSellOrders = workingOrders.Count(o => o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort);
                    // Orders are grouped by the price GetOrderDisplayPrice returns, one ladder row per
                    // distinct price.
                    workingOrders.GroupBy<Order, double>(GetOrderDisplayPrice).ToList().ForEach(group => ordersByPrice[group.Key] = group.ToList());
                    // Both UI updates run synchronously on the UI dispatcher, so this loop waits
                    // until the ladder has drawn the new orders.
                    UiDispatcher.Invoke(() => UpdateLadderOrders(ordersByPrice));
                    UiDispatcher.Invoke(new Action(RefreshPriceRowsOrdersInfos));
                }
            }
        }
    }
}
