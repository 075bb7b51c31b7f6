using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using LadderTrader.Misc;
using LadderTrader.ViewModels.ChartTrLadder;
using NinjaTrader.Cbi;

namespace LadderTrader.ViewModels.LadderElements
{
    /// <summary>
    /// One price row of the ladder: its price band, the book sizes at that price and the working
    /// orders placed there. Order commands go through the owning ladder.
    /// </summary>
    public class PriceItemVM : ViewModelBase
    {
        private double pricePointLow;
        private double pricePointMid;
        private double pricePointHigh;
        private int ordersBuy;
        private int ordersSell;
        private int ordersPlaced;
        private int workingOrdersBuy;
        private int workingOrdersSell;
        private System.DateTime? timestampUpdate;
        private bool isMouseEnter;
        private int mergeOrdersCallCount;
        private ChartTrLadderVM parentLadder;

        public PriceItemVM()
        {
            CmdBuyOrder = new RelayCommand<object>(param => SendOrder(OrderAction.Buy, param), null);
            CmdSellOrder = new RelayCommand<object>(param => SendOrder(OrderAction.Sell, param), null);
            CmdXBuyOrder = new RelayCommand<object>(param => SendOrder(OrderAction.Buy, param), null);
            CmdXSellOrder = new RelayCommand<object>(param => SendOrder(OrderAction.Sell, param), null);
            CmdCancelEdit = new RelayCommand<object>(param => ParentLadder?.ClearItemEditMode(), null);
        }

        public ICommand CmdBuyOrder { get; }
        public ICommand CmdSellOrder { get; }
        public ICommand CmdXBuyOrder { get; }
        public ICommand CmdXSellOrder { get; }
        public ICommand CmdCancelEdit { get; }

        public double PricePointLow { get => pricePointLow; set { if (pricePointLow == value) return; pricePointLow = value; OnPropertyChanged(nameof(PricePointLow)); } }
        public double PricePointMid { get => pricePointMid; set { if (pricePointMid == value) return; pricePointMid = value; OnPropertyChanged(nameof(PricePointMid)); } }
        public double PricePointHigh { get => pricePointHigh; set { if (pricePointHigh == value) return; pricePointHigh = value; OnPropertyChanged(nameof(PricePointHigh)); } }

        /// <summary>
        /// Book sizes at this price: bids on the buy side, asks on the sell side.
        /// </summary>
        public int OrdersBuy { get => ordersBuy; set { if (ordersBuy == value) return; ordersBuy = value; OnPropertyChanged(nameof(OrdersBuy)); } }
        public int OrdersSell { get => ordersSell; set { if (ordersSell == value) return; ordersSell = value; OnPropertyChanged(nameof(OrdersSell)); } }
        public int OrdersPlaced { get => ordersPlaced; set { if (ordersPlaced == value) return; ordersPlaced = value; OnPropertyChanged(nameof(OrdersPlaced)); } }

        /// <summary>
        /// Remaining quantity of this account's working orders at this price, per side.
        /// </summary>
        public int WorkingOrdersBuy { get => workingOrdersBuy; set { if (workingOrdersBuy == value) return; workingOrdersBuy = value; OnPropertyChanged(nameof(WorkingOrdersBuy)); } }
        public int WorkingOrdersSell { get => workingOrdersSell; set { if (workingOrdersSell == value) return; workingOrdersSell = value; OnPropertyChanged(nameof(WorkingOrdersSell)); } }

        public System.DateTime? TimestampUpdate { get => timestampUpdate; set { if (timestampUpdate == value) return; timestampUpdate = value; OnPropertyChanged(nameof(TimestampUpdate)); } }
        public bool IsMouseEnter { get => isMouseEnter; set { if (isMouseEnter == value) return; isMouseEnter = value; OnPropertyChanged(nameof(IsMouseEnter)); } }
        public int MergeOrdersCallCount { get => mergeOrdersCallCount; set { if (mergeOrdersCallCount == value) return; mergeOrdersCallCount = value; OnPropertyChanged(nameof(MergeOrdersCallCount)); } }
        public ChartTrLadderVM ParentLadder { get => parentLadder; set { if (parentLadder == value) return; parentLadder = value; OnPropertyChanged(nameof(ParentLadder)); } }

        /// <summary>
        /// An OrderInfo carries the quantity and order type; a plain int is the quantity of a
        /// limit order. The quantity is the side's target, so 0 cancels.
        /// </summary>
        private void SendOrder(OrderAction action, object param)
        {
            if (param is OrderInfo info)
                ParentLadder?.OP_CreateBuyOrSellOrder(PricePointMid, action, info.orderType, info.quantity);
            else if (param is int quantity)
                ParentLadder?.OP_CreateBuyOrSellOrder(PricePointMid, action, OrderType.Limit, quantity);
        }

        public void CommitEditBuy(int quantity)
        {
            SendOrder(OrderAction.Buy, quantity);
            ParentLadder?.ClearItemEditMode();
        }

        public void CommitEditSell(int quantity)
        {
            SendOrder(OrderAction.Sell, quantity);
            ParentLadder?.ClearItemEditMode();
        }

        public void MoveBuyOrdersToPrice(double price)
        {
            MoveOrdersToPrice(price, OrderAction.Buy, OrderAction.BuyToCover);
        }

        public void MoveSellOrdersToPrice(double price)
        {
            MoveOrdersToPrice(price, OrderAction.Sell, OrderAction.SellShort);
        }

        /// <summary>
        /// The side's working orders at this row's price get the new price (limit orders their
        /// limit, the others their stop) and go out as one change through the ladder.
        /// </summary>
        private void MoveOrdersToPrice(double price, params OrderAction[] actions)
        {
            var ladder = ParentLadder;
            if (ladder?.SelectedAccount == null || ladder.DicOrders == null)
                return;

            var orders = ladder.DicOrders
                .Where(p => p.Key.ApproxCompare(PricePointMid) == 0)
                .SelectMany(p => p.Value)
                .Where(o => actions.Contains(o.OrderAction))
                .ToList();
            if (orders.Count == 0)
                return;

            foreach (var order in orders)
            {
                if (order.IsLimit)
                    order.LimitPriceChanged = price;
                else
                    order.StopPriceChanged = price;
            }
            ladder.CancelAndChangeOrders(ladder.SelectedAccount, orders, new List<Order>());
        }

        /// <summary>
        /// Puts the band half a tick either side of the mid price for the ladder's tick size.
        /// </summary>
        public void Recenter()
        {
            double halfTick = (ParentLadder?.InstrumentTickSize ?? 0) / 2;
            PricePointLow = PricePointMid - halfTick;
            PricePointHigh = PricePointMid + halfTick;
        }

        public void Disassociate()
        {
            ParentLadder = null;
        }

        public void Cleanup()
        {
            OrdersBuy = 0;
            OrdersSell = 0;
        }
    }
}
