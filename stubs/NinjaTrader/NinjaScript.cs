// STAND-IN for the host platform's NinjaTrader.NinjaScript API (add-on and strategy bases, ATM
// strategies): only the members the add-on calls, plus the two host calls its example needs.
using System;
using System.Windows;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure }
	public enum AtmStrategySelectionMode { EntriesOnly, SelectActiveAtmStrategyOnOrder }

	public abstract class NinjaScriptBase
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public State State { get; protected set; }

		protected virtual void OnStateChange()
		{
		}
	}

	public abstract class AddOnBase : NinjaScriptBase
	{
		// Host side: moves the add-on to a state and lets it react.
		public void HostSetState(State state)
		{
			State = state;
			OnStateChange();
		}

		// Host side: hands the add-on a window the platform has created.
		public void HostWindowCreated(Window window) => OnWindowCreated(window);

		protected virtual void OnWindowCreated(Window window)
		{
		}

		protected virtual void OnWindowDestroyed(Window window)
		{
		}
	}

	public class StrategyBase : NinjaScriptBase
	{
		public string DisplayName { get; set; }
	}

	// The host runs the strategy's orders; the stand-in only holds its settings.
	public class AtmStrategy : StrategyBase
	{
		public int EntryQuantity { get; set; }
		public TimeInForce TimeInForce { get; set; }

		public static void StartAtmStrategy(AtmStrategy template, Order entryOrder) => entryOrder.Strategy = template;

		public void ManageOrder(Order order) => order.Strategy = this;

		public void CloseStrategy(string signalName)
		{
		}

		public void Reverse(AtmStrategySelectionMode mode)
		{
		}
	}
}
