// STAND-IN for the host platform's NinjaTrader.Cbi API (accounts, orders, positions, instruments,
// connections): only the members the add-on calls. Plain state; it does not trade, route orders or
// receive market data. Events are raised only by the host side.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Cbi
{
	public enum AccountItem { GrossRealizedProfitLoss }
	public enum ConnectionStatus { Connected }
	public enum Currency { UsDollar }
	public enum Feature { RealtimeData }
	public enum MarketPosition { Flat, Long, Short }
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderState { Submitted, Accepted, PartFilled, ChangePending, Filled, Cancelled, Rejected }
	public enum OrderType { Unknown, Market, Limit, StopLimit, StopMarket, MIT }
	public enum PerformanceUnit { Currency }
	public enum TimeInForce { Day, Gtc }
	public enum TradovateAccountType { Live }

	public class Account
	{
		private readonly List<Order> orders = new List<Order>();
		private readonly List<Position> positions = new List<Position>();

		public static ReadOnlyCollection<Account> All { get; } = new List<Account>().AsReadOnly();

		public string DisplayName { get; set; }
		public Connection Connection { get; set; }
		public ReadOnlyCollection<Order> Orders => orders.AsReadOnly();
		public ReadOnlyCollection<Position> Positions => positions.AsReadOnly();

		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
		public event EventHandler<OrderEventArgs> OrderUpdate;

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, TimeInForce tif, int quantity, double limitPrice, double stopPrice, string oco, string name, object customOrder)
		{
			return new Order
			{
				Account = this, Instrument = instrument, OrderAction = action, OrderType = orderType, TimeInForce = tif,
				Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco, Name = name, Time = DateTime.Now,
			};
		}

		// The account keeps the orders it is handed; the host would route them to the broker.
		public void Submit(IEnumerable<Order> toSubmit) => orders.AddRange(toSubmit);

		/// <summary>
		/// Removes the orders at once. In NinjaTrader, Cancel only requests cancellation, and the
		/// order stays in Orders until it reaches the Cancelled state.
		/// </summary>
		public void Cancel(IEnumerable<Order> toCancel) => orders.RemoveAll(toCancel.ToList().Contains);

		public void CancelAllOrders(Instrument instrument) => orders.RemoveAll(o => o.Instrument == instrument);

		public void Change(IEnumerable<Order> toChange)
		{
			foreach (var order in toChange)
			{
				if (order.QuantityChanged > 0)
					order.Quantity = order.QuantityChanged;
				if (order.LimitPriceChanged > 0)
					order.LimitPrice = order.LimitPriceChanged;
				if (order.StopPriceChanged > 0)
					order.StopPrice = order.StopPriceChanged;
			}
		}

		/// <summary>
		/// Only drops this account's orders for the instruments. NinjaTrader's Flatten cancels
		/// working orders and also closes the open positions, which stay untouched here.
		/// </summary>
		public void Flatten(ICollection<Instrument> instruments) => orders.RemoveAll(o => instruments.Contains(o.Instrument));

		/// <summary>
		/// Always returns an item with Value 0, whatever the item and currency; NinjaTrader returns
		/// the account's actual figure.
		/// </summary>
		public AccountItemValue GetAccountItem(AccountItem item, Currency currency) => new AccountItemValue();

		public Position GetPosition(int instrumentId) => positions.FirstOrDefault(p => p.Instrument?.Id == instrumentId);

		public override string ToString() => DisplayName;
	}

	public class AccountItemValue
	{
		public double Value { get; set; }
	}

	public class ExecutionEventArgs : EventArgs
	{
	}

	public class OrderEventArgs : EventArgs
	{
		public Order Order { get; set; }
	}

	public class ConnectionOptions
	{
	}

	public class TradovateOptions : ConnectionOptions
	{
		public TradovateAccountType AccountType { get; set; }
	}

	public class PlaybackOptions : ConnectionOptions
	{
	}

	public class Connection
	{
		public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

		public ConnectionOptions Options { get; set; }
	}

	public class ConnectionStatusEventArgs : EventArgs
	{
		public Connection Connection { get; set; }
		public ConnectionStatus Status { get; set; }
	}

	public class MasterInstrument
	{
		public string Name { get; set; }
		public double TickSize { get; set; }

		public double RoundToTickSize(double price) => TickSize > 0 ? Math.Round(price / TickSize) * TickSize : price;

		public string FormatPrice(double price, bool useTickSize) => (useTickSize ? RoundToTickSize(price) : price).ToString();
	}

	public class Instrument
	{
		private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>();
		private static int nextId;

		private MarketData marketData;
		private MarketDepth<MarketDepthRow> marketDepth;

		public int Id { get; } = ++nextId;
		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; } = new MasterInstrument();
		public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
		public object SyncMarketDepth { get; } = new object();
		public MarketData MarketData => marketData ??= new MarketData(this);
		public MarketDepth<MarketDepthRow> MarketDepth => marketDepth ??= new MarketDepth<MarketDepthRow>(this);
		// Looks an instrument up by its full name; an unknown name gives a new one only when asked.
		public static Instrument GetInstrument(string name, bool create)
		{
			lock (known)
			{
				if (!known.TryGetValue(name, out var instrument) && create)
					known[name] = instrument = new Instrument { FullName = name, MasterInstrument = new MasterInstrument { Name = name.Split(' ')[0] } };
				return instrument;
			}
		}

		public Connection GetDataConnection(Feature feature, bool realtime) => null;

		public Connection GetMarketDataConnection() => null;

		public override string ToString() => FullName;
	}

	public class Order
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public string Name { get; set; }
		public OrderAction OrderAction { get; set; }
		public OrderType OrderType { get; set; }
		public OrderState OrderState { get; set; } = OrderState.Submitted;
		public TimeInForce TimeInForce { get; set; }
		public int Quantity { get; set; }
		public int QuantityChanged { get; set; }
		public double LimitPriceChanged { get; set; }
		public double StopPriceChanged { get; set; }
		public int Filled { get; set; }
		public double LimitPrice { get; set; }
		public double StopPrice { get; set; }
		public string Oco { get; set; }
		public DateTime Time { get; set; }
		public string FromEntrySignal { get; set; }
		public double ProfitTarget { get; set; }
		public double StopLoss { get; set; }
		public StrategyBase Strategy { get; set; }
		public string OrderTypeString => OrderType.ToString();
		public bool IsLimit => OrderType == OrderType.Limit;
		public bool IsStopLimit => OrderType == OrderType.StopLimit;

		public StrategyBase GetOwnerStrategy() => Strategy;

		public static bool IsTerminalState(OrderState state) => state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected;
	}

	public class Position
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public DateTime StatementDate { get; set; }
		public MarketPosition MarketPosition { get; set; }
		public int Quantity { get; set; }
		public double AveragePrice { get; set; }

		// double.MinValue asks for the PnL at the instrument's last price (the average price while
		// there is none); any other price is used as it is.
		public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
		{
			if (price == double.MinValue)
				price = Instrument?.MarketData?.Last?.Price ?? AveragePrice;
			int direction = MarketPosition == MarketPosition.Long ? 1 : MarketPosition == MarketPosition.Short ? -1 : 0;
			// Gives the price difference times quantity and ignores the unit. NinjaTrader's
			// Currency unit also multiplies by the instrument's point value.
			return (price - AveragePrice) * Quantity * direction;
		}

		// The host sends the closing and reversing orders to the broker; the stand-in has none.
		public Task Close(string signalName) => Task.FromResult(0);

		/// <summary>
		/// Empty body: NinjaTrader submits orders to reverse the position, while nothing changes
		/// here.
		/// </summary>
		public void Reverse(TimeInForce tif, DateTime time)
		{
		}
	}
}
