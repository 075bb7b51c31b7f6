// STAND-IN for the host platform's window and control API (NinjaTrader.Gui, .Gui.Tools, .Gui.Chart,
// .Gui.NinjaScript.AtmStrategy): only the members the add-on and its example call. Windows and
// controls derive from the WPF types the add-on needs; they hold plain state and show no host data.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Xml.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Gui
{
	// The host's main window; its main menu holds the "New" entry that add-ons extend.
	public class ControlCenter : NTWindow
	{
		public ControlCenter()
		{
			var newMenu = new MenuItem { Header = "New" };
			AutomationProperties.SetAutomationId(newMenu, "ControlCenterMenuItemNew");
			// These five disabled entries only give the New menu some items ahead of any item an
			// add-on adds; they open nothing.
			for (int i = 1; i <= 5; i++)
				newMenu.Items.Add(new MenuItem { Header = "Host window " + i, IsEnabled = false });
			MainMenu.Add(newMenu);

			Caption = "Control Center";
			Width = 400;
			Height = 120;
			Content = new Menu { ItemsSource = MainMenu, VerticalAlignment = VerticalAlignment.Top };
		}

		public ObservableCollection<object> MainMenu { get; } = new ObservableCollection<object>();
	}
}

namespace NinjaTrader.Gui.Chart
{
	public class Chart : NTWindow
	{
		public Chart()
		{
			MainTabControl = new NTTabControl();
		}

		public ObservableCollection<object> MainMenu { get; } = new ObservableCollection<object>();
	}

	public class ChartControl : Grid
	{
	}

	public class ChartTab : ContentControl
	{
	}
}

namespace NinjaTrader.Gui.NinjaScript.AtmStrategy
{
	public class AtmStrategySelector : ComboBox
	{
		/// <summary>
		/// This stub never reads the selection mode and fills in no items, so SelectedAtmStrategy
		/// stays null unless a caller adds AtmStrategy items itself; in NinjaTrader the selector
		/// lists the saved ATM strategy templates.
		/// </summary>
		public AtmStrategySelectionMode AtmStrategySelectionMode { get; set; }

		public NinjaTrader.NinjaScript.AtmStrategy SelectedAtmStrategy => SelectedItem as NinjaTrader.NinjaScript.AtmStrategy;
	}
}

namespace NinjaTrader.Gui.Tools
{
	public interface IInstrumentProvider
	{
		Instrument Instrument { get; set; }
	}

	public interface IIntervalProvider
	{
		BarsPeriod BarsPeriod { get; set; }
	}

	public interface INTTabFactory
	{
		NTWindow CreateParentWindow();
		NTTabPage CreateTabPage(string typeName, bool isTrue);
	}

	public interface IWorkspacePersistence
	{
		void Restore(XDocument document, XElement element);
		void Save(XDocument document, XElement element);
		WorkspaceOptions WorkspaceOptions { get; set; }
	}

	public class WorkspaceOptions
	{
		public WorkspaceOptions(string id, IWorkspacePersistence window)
		{
			Id = id;
			Window = window;
		}

		public string Id { get; }
		public IWorkspacePersistence Window { get; }
	}

	public class NTWindow : Window
	{
		public string Caption
		{
			get => Title;
			set => Title = value;
		}

		public NTTabControl MainTabControl { get; set; }
	}

	public class NTMenuItem : MenuItem
	{
	}

	// Holds NTTabPage items; the workspace keeps one child element per page.
	public class NTTabControl : TabControl
	{
		public void SaveToXElement(XElement element)
		{
			foreach (var page in Items.OfType<NTTabPage>())
			{
				var pageElement = new XElement("TabPage");
				page.Save(pageElement);
				element.Add(pageElement);
			}
		}

		public void RestoreFromXElement(XElement element)
		{
			foreach (var pair in Items.OfType<NTTabPage>().Zip(element.Elements("TabPage"), (page, pageElement) => new { page, pageElement }))
				pair.page.Restore(pair.pageElement);
		}
	}

	public class NTTabPage : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public string TabName { get; set; }

		public string Header { get; private set; }

		public virtual void Cleanup()
		{
		}

		public void RefreshHeader()
		{
			Header = GetHeaderPart(TabName);
			OnPropertyChanged(nameof(Header));
		}

		protected virtual string GetHeaderPart(string variable) => variable;

		protected internal virtual void Restore(XElement element)
		{
		}

		protected internal virtual void Save(XElement element)
		{
		}

		protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	public class AccountSelector : ComboBox
	{
		public AccountSelector()
		{
			ItemsSource = Account.All;
		}

		public Account SelectedAccount
		{
			get => SelectedItem as Account;
			set => SelectedItem = value;
		}
	}

	// Shows the chosen instrument; choosing one raises InstrumentChanged with it as the sender.
	public class InstrumentSelector : ContentControl
	{
		private Instrument instrument;

		public event CancelEventHandler InstrumentChanged;

		public Instrument Instrument
		{
			get => instrument;
			set
			{
				instrument = value;
				Content = value?.FullName;
				InstrumentChanged?.Invoke(value, new CancelEventArgs());
			}
		}
	}

	public class TifSelector : ComboBox
	{
		public TifSelector()
		{
			ItemsSource = AvailableTifs;
		}

		public TimeInForce[] AvailableTifs { get; } = (TimeInForce[])Enum.GetValues(typeof(TimeInForce));

		public TimeInForce SelectedTif
		{
			get => SelectedItem is TimeInForce tif ? tif : default;
			set => SelectedItem = value;
		}
	}

	// A quantity box: typing a whole number sets Value and raises ValueChanged.
	public class QuantityUpDown : TextBox
	{
		private int value = 1;

		public QuantityUpDown()
		{
			Text = value.ToString();
		}

		public event RoutedEventHandler ValueChanged;

		public int Value
		{
			get => value;
			set
			{
				this.value = value;
				if (Text != value.ToString())
					Text = value.ToString();
				ValueChanged?.Invoke(this, new RoutedEventArgs());
			}
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			if (int.TryParse(Text, out int typed) && typed != value)
				Value = typed;
		}
	}
}
