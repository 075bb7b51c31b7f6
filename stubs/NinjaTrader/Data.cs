// STAND-IN for the host platform's NinjaTrader.Data, NinjaTrader.Code and NinjaTrader.Core APIs:
// only the members the add-on calls. No market data arrives; the events exist for the host side.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
	public enum MarketDataType { Ask, Bid, Last }
	public enum Operation { Add, Remove, Update }

	public class BarsPeriod
	{
	}

	public class MarketDataEventArgs : EventArgs
	{
		public MarketDataType MarketDataType { get; set; }
		public double Price { get; set; }
		public long Volume { get; set; }
	}

	public class MarketData
	{
		public MarketData(Instrument instrument)
		{
			Instrument = instrument;
		}

		public Instrument Instrument { get; }
		public MarketDataEventArgs Ask { get; set; }
		public MarketDataEventArgs Bid { get; set; }
		public MarketDataEventArgs Last { get; set; }

		public event EventHandler<MarketDataEventArgs> Update;
	}

	public class MarketDepthRow
	{
		public string MarketMaker { get; set; }
		public double Price { get; set; }
		public DateTime Time { get; set; }
		public long Volume { get; set; }
	}

	public class MarketDepthEventArgs : EventArgs
	{
	}

	public class MarketDepth<T>
	{
		public MarketDepth(Instrument instrument)
		{
			Instrument = instrument;
		}

		public Instrument Instrument { get; }
		public List<T> Asks { get; } = new List<T>();
		public List<T> Bids { get; } = new List<T>();

		public event EventHandler<MarketDepthEventArgs> Update;
	}
}

namespace NinjaTrader.Code
{
	public enum PrintTo { OutputTab1 }

	public static class Output
	{
		/// <summary>
		/// Writes every message to the console and ignores printTo; in NinjaTrader, Output.Process
		/// prints to the NinjaScript Output window.
		/// </summary>
		public static void Process(string message, PrintTo printTo) => Console.WriteLine(message);
	}
}

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static XDocument Config { get; } = new XDocument(new XElement("NinjaTrader"));
	}
}
