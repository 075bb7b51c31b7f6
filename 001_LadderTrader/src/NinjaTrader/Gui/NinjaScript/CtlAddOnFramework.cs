/*
 * Adds the ladder trader to the trading platform's windows as an add-on. When the Control Center
 * is created, a menu entry is inserted that opens a standalone LadderTraderWindow. When a chart is
 * created, a menu bar is added whose submenu holds a ladder entry and an about box. ShowWindow
 * does the chart work: it finds the selected tab's ChartControl grid, removes the named ladder if
 * present, or else inserts a 150-pixel column at index 2, places the ladder there and shifts other
 * children right. A ladder can put itself back through its ReAddToChart callback, which points at
 * ShowWindow.
 */
namespace NinjaTrader.Gui.NinjaScript
{
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Automation;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Threading;
	using App.Text;
	using LadderTrader.Misc;
	using LadderTrader.Views.LadderTraderViews;
	using NinjaTrader.Gui.Tools;
	using NinjaTrader.NinjaScript;

	public class CtlAddOnFramework : AddOnBase
	{
		/// <summary>
		/// Automation id of the Control Center menu that receives the entry.
		/// </summary>
		const string								controlCenterNewMenuId		= "ControlCenterMenuItemNew";
		/// <summary>
		/// Set on the chart's menu bar so CreateMenuItems can see the bar was already added to that
		/// chart.
		/// </summary>
		const string								chartMenuId					= "ChartLadderTraderMenu";
		/// <summary>
		/// Read by OnLadderPropertiesMenuItemClick for the view model handed to the properties
		/// dialog.
		/// </summary>
		private LadderTraderWindow	ladderTraderWindow	= null;

		protected override void OnStateChange()
		{
			// SetDefaults gives the add-on its description and display name.
			if (State == State.SetDefaults)
			{
				Description = TextResources.Text219();
				Name = TextResources.Text220();
			}
			else if (State == State.Configure)
			{
			}
		}

		/// <summary>
		/// Called for every window the platform creates: the Control Center gets the ladder entry
		/// and each chart gets the ladder menu; other windows are ignored further down.
		/// </summary>
		protected override void OnWindowCreated(Window window)
		{
			CreateItemMenuInControlCenter(window);
			CreateChartMenu(window);
		}


		/// <summary>
		/// Each item is inserted at index 0 in reverse, so the final order is the checked tools
		/// item, trade management, view, the properties item, the separator, then the menu's
		/// earlier items.
		/// </summary>
		private void AddContextMenuItems(Window window)
		{
			var		contextMenu	= window.ContextMenu;

			// TOOLS MENU
			//
			var toolsGuid		= new Guid(TextResources.Text7());
			var menuItem		= new NTMenuItem
			{
				Header		= TextResources.Text8(),
				Style		= Application.Current.TryFindResource(TextResources.Text9()) as Style,
				Tag			= toolsGuid,
				IsCheckable	= true,
				IsChecked	= true,
			};

			// TRADE MANAGEMENT MENU
			//
			var tradeManagementGuid	= new Guid(TextResources.Text10());
			var tradeManagementItem	= new NTMenuItem
			{
				Header	= TextResources.Text11(),
				Style	= Application.Current.TryFindResource(TextResources.Text9()) as Style,
				Tag		= tradeManagementGuid,
			};

			// VIEW MENU
			//
			var	viewGuid		= new Guid(TextResources.Text221());
			var viewItem		= new NTMenuItem
			{
				Header	= TextResources.Text222(),
				Style	= Application.Current.TryFindResource(TextResources.Text9()) as Style,
				IsEnabled = true,
				Tag		= viewGuid,
			};

			// MY ADD-ON
			//
			var myAddOnGuid		= new Guid(TextResources.Text12());
			var myAddOn			= new NTMenuItem
			{
				Header		= TextResources.Text13(),
				Style		= Application.Current.TryFindResource(TextResources.Text9()) as Style,
				Tag			= myAddOnGuid,
			};

			var	separator		= new Separator();
			contextMenu.Items.Insert(0, separator);
			contextMenu.Items.Insert(0, myAddOn);
			contextMenu.Items.Insert(0, viewItem);
			contextMenu.Items.Insert(0, tradeManagementItem);
			contextMenu.Items.Insert(0, menuItem);

			// Opens the properties dialog for the most recently opened standalone window.
			myAddOn.Click += new RoutedEventHandler(OnLadderPropertiesMenuItemClick);
		}



		private void CreateItemMenuInControlCenter(Window window)

		{
			// Is this the control center? Because we cannot add the menu to other windows.
			//
			var cc = window as ControlCenter;
			if (cc == null)
				return;

			CreateItemMenuInControlCenter(cc);
		}   // Adds a Menu item in the toolsMenu of the control center's main window


		private void CreateItemMenuInControlCenter(ControlCenter cc)
		{
			// Addon Title
			string menuHeader = TextResources.Text220();

			// Stored in a shared static before the menu search, so it is set even when no matching
			// menu exists.
			Utils.NinjaScriptInstance = this;
			if (Utils._IsMarkAsBetaVersion)
				menuHeader = TextResources.Text223();

			// Find the top System.Menu item
            foreach (DependencyObject d in cc.MainMenu)
                if (AutomationProperties.GetAutomationId(d) == controlCenterNewMenuId)
				{
					var menuItem = new NTMenuItem
					{
						Header			= menuHeader,
						Margin			= new Thickness(0),
						Padding			= new Thickness(1),
						VerticalAlignment = VerticalAlignment.Center,
						Style			= Application.Current.TryFindResource(TextResources.Text9()) as Style,
					};
					menuItem.Click	+= new RoutedEventHandler(OnMyAddOnMenuItemClick);

					MenuItem mi = d as MenuItem;
					if (mi != null)
						mi.Items.Insert(5, menuItem);

					return;	// Only one menu item allowed in the collection
				}

            // not found
        } // Adds a Menu item in the toolsMenu of the control center's main window



		private void OnMyAddOnMenuItemClick(object sender, RoutedEventArgs e)
		{
			// Each click opens a new window and overwrites ladderTraderWindow, so the field refers
			// only to the most recent window.
			ladderTraderWindow = new LadderTraderWindow();
			ladderTraderWindow.WindowStartupLocation	= WindowStartupLocation.CenterScreen;
			ladderTraderWindow.Show();
		}


		private void CreateChartMenu(Window window)
		{
			var chart = window as NinjaTrader.Gui.Chart.Chart;
			if (chart == null)
				return;

			CreateMenuItems(chart);
		}




		protected override void OnWindowDestroyed(Window window)
		{
		}




		/// <summary>
		/// http://developer.ninjatrader.com/docs/desktop/using_resources
		/// </summary>
		protected void CreateMenuItems(NinjaTrader.Gui.Chart.Chart chart)
		{
			// Do not re-add this bar
			foreach (var found in chart.MainMenu)
				if (AutomationProperties.GetAutomationId((DependencyObject) found) == chartMenuId)
					return;

			// Add My Menu
			myMenu = new System.Windows.Controls.Menu
						{ VerticalAlignment	= VerticalAlignment.Top
						, VerticalContentAlignment = VerticalAlignment.Top
						, Style	= Application.Current.TryFindResource(TextResources.Text227()) as Style
						};
			// This id is what the check at the top of the method matches, so a second call for the
			// same chart returns before adding another bar.
			AutomationProperties.SetAutomationId(myMenu, chartMenuId);

			var	logoGeometry		= Geometry.Parse(TextResources.Text224());
			myMenuItem				= new NTMenuItem
										{ Header	= TextResources.Text228()
										, Icon		= logoGeometry
										, Margin	= new Thickness(0)
										, Padding = new Thickness(1)
										, VerticalAlignment = VerticalAlignment.Center
										, Style		= Application.Current.TryFindResource(TextResources.Text9()) as Style
										};
			// The bar holds one header item; its submenu holds the ladder entry and the about
			// entry.
			myMenu.Items.Add(myMenuItem);

			browserMenuItem			= new NTMenuItem
										{ BorderThickness	= new Thickness(0)
										, Header			= TextResources.Text229()
										, Style				= Application.Current.TryFindResource(TextResources.Text230()) as Style
										};
			browserMenuItem.Click += TabMenuCaptionLink_Click;
			myMenuItem.Items.Add(browserMenuItem);

			aboutMenuItem			= new NTMenuItem
									{ Header	= TextResources.Text231()
									, Style		= Application.Current.TryFindResource(TextResources.Text230()) as Style
									};
			aboutMenuItem.Click	+= AboutLink_Click;
			myMenuItem.Items.Add(aboutMenuItem);

			chart.MainMenu.Add(myMenu);

			myMenuItem.Visibility = Visibility.Visible;
			chart.MainTabControl.SelectionChanged += MainTabControlSelectionChanged;
		}



		private void MainTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
		{

        }

        /// <summary>
        /// The chart menu always passes removeFromChart true: ShowWindow removes the ladder if the
        /// selected tab has one and otherwise adds a new one, so repeated clicks switch it off and
        /// on.
        /// </summary>
        private void TabMenuCaptionLink_Click(object sender, RoutedEventArgs e)
        {
			ShowWindow(sender, null, true);
		}

        private void AboutLink_Click(object sender, RoutedEventArgs e)
        {
			ShowAboutWindow(sender);
		}


		private void ShowAboutWindow(object sender)
		{
			MessageBox.Show(TextResources.Text232(), TextResources.Text233());
		}


		// We need the instance of the calling CT to be able to clean up its stuff after the AddOn adds an other CT near the end.
		//
		private void ShowWindow(object sender, LadderTrader.Views.ChartTrLadder.UcChartTrLadder chartLadder, bool removeFromChart = false) 
		{
			// The dispatcher comes from the clicked element or, on re-add, from the ladder; if
			// both are null, Invoke is skipped, parentWindow stays null and the task returns.
			Dispatcher dispatcher = (sender as DependencyObject)?.Dispatcher ?? chartLadder?.Dispatcher;
			Window parentWindow = null;
			NinjaTrader.Gui.Chart.Chart chart = null;

			// The work runs on a pool thread, and each UI access is sent back with Invoke: first
			// to find the owning window, then onto the chart's dispatcher for all grid changes.
			Task.Run(() =>
				{
					dispatcher?.Invoke(() => parentWindow = Window.GetWindow(sender as DependencyObject ?? chartLadder?.ParentChartGrid));
					chart = parentWindow as NinjaTrader.Gui.Chart.Chart;
					if (chart == null)
						return;

					chart.Dispatcher.Invoke(() =>
					{
						// Only the selected chart tab is searched; the first ChartControl among
						// its grid's children becomes the grid that holds the ladder.
						var chartTab			= chart.MainTabControl.SelectedContent as NinjaTrader.Gui.Chart.ChartTab;
						var chartGrid			= chartTab?.Content as Grid;
						var chartControl		= default(NinjaTrader.Gui.Chart.ChartControl);

						foreach (var child in chartGrid.Children)
						{
							if (child is NinjaTrader.Gui.Chart.ChartControl)
							{
								chartControl = child as NinjaTrader.Gui.Chart.ChartControl;
								break;
							}
						}
						// chartGrid contains:
						// -- ChartControl
						// -- Our ladder

						var innerGrid = LogicalTreeHelper.FindLogicalNode(chartGrid, TextResources.Text413()) as Grid;
						// From here on innerGrid is the ChartControl found in the loop above.
						innerGrid	= chartControl;

						// On re-add, the ladder goes back only into the grid it came from; if that
						// tab now shows another chart control, nothing happens.
						if (chartLadder != null && innerGrid != chartLadder.ParentChartGrid)
							return;	// CT no longer exist

						var ladderInGrid		= LogicalTreeHelper.FindLogicalNode(innerGrid, TextResources.Text414());
						// Removal reverses the add: for example, children in columns 3 and 4 move
						// to 2 and 3, then column definition 2 is deleted, which needs at least
						// three columns. The flag is set on the ladder before it leaves Children.
						if (ladderInGrid != null && removeFromChart == true)
						{
							var uiInGrid = ladderInGrid as UIElement;
							var ladderInGridUc = ladderInGrid as LadderTrader.Views.ChartTrLadder.UcChartTrLadder;
							if (ladderInGridUc != null && removeFromChart == true)
								ladderInGridUc.IsRemovingFromChart = true;

							innerGrid.Children.Remove(uiInGrid);

							foreach (var child in innerGrid.Children)
							{
								var uiChild = child as UIElement;
								if (uiChild != null)
								{
									var column = Grid.GetColumn(uiChild);
									if (column >= 3)
										Grid.SetColumn(uiChild, column - 1);
								}
							}
							innerGrid.ColumnDefinitions.RemoveAt(2);
							return;
						}

						if (innerGrid != null)
						{
							// A new ladder is named with the same resource text the lookup above
							// searches for, which is how a later click finds and removes it; its
							// ReAddToChart calls back into ShowWindow with the ladder itself.
							var ladderControl		= chartLadder ?? new LadderTrader.Views.ChartTrLadder.UcChartTrLadder() { Name = TextResources.Text414()
																														, HorizontalAlignment = HorizontalAlignment.Stretch
																														, VerticalAlignment = VerticalAlignment.Stretch
																														, ReAddToChart = new Action<object, LadderTrader.Views.ChartTrLadder.UcChartTrLadder, bool>(this.ShowWindow)
																														};

							var orderEntryColumn	= default(ColumnDefinition);
							// The ladder column is inserted only when the grid has at least two
							// columns; with fewer, children are still shifted and the ladder is
							// still put in column 2.
							if (innerGrid.ColumnDefinitions.Count > 1)
								orderEntryColumn	= innerGrid.ColumnDefinitions[1];

							if (orderEntryColumn != null)
							{
								// The new 150-pixel column sits at index 2; the column that was at
								// index 2, if there was one, moves to index 3 and is set to Auto.
								innerGrid.ColumnDefinitions.Insert(2, new ColumnDefinition { Width = new GridLength(150) });
								if (innerGrid.ColumnDefinitions.Count > 3)
									innerGrid.ColumnDefinitions[3].Width = GridLength.Auto;
							}

							// Children in column 2 or later move right past the new column, for
							// example 2 to 3 and 3 to 4; columns 0 and 1 stay.
							foreach (var child in innerGrid.Children)
							{
								var uiChild = child as UIElement;
								if (uiChild != null)
								{
									var column = Grid.GetColumn(uiChild);
									if (column >= 2) // There are 2 columns before the insert of our ladder
										Grid.SetColumn(uiChild, column + 1);
								}
							}

							ladderControl.ParentChartGrid = innerGrid;
							ladderControl.IsRemovingFromChart = false;

							{
								int		idxTop			= 0;
								int		zindex			= int.MaxValue;
								for (int idx = innerGrid.Children.Count - 1; idx >= 0; idx--)
								{
									UIElement	ui				= innerGrid.Children[idx] as UIElement;

									if (Grid.GetColumn(ui) > 2)
										idxTop	= idx;

									int	childZIndex			= Panel.GetZIndex(ui);
									zindex					= Math.Min(zindex, childZIndex); // Top
								}

								// The lowest Z-index draws the ladder beneath any sibling that
								// shares its cells.
								Panel.SetZIndex(ladderControl, int.MinValue);
								// Inserted before the last child; with an empty Children
								// collection the index is -1 and Insert throws.
								idxTop					= innerGrid.Children.Count - 1;
								innerGrid.Children.Insert(idxTop, ladderControl);

                                // Only newly created ladders subscribe to Unloaded, so a ladder
                                // re-added through its callback is not subscribed twice.
                                if (chartLadder == null)
									ladderControl.Unloaded		+= UnloadedMethod;

								Grid.SetColumn(ladderControl, 2);
								// Makes the grid measure, arrange and redraw with the changed
								// columns.
								innerGrid.InvalidateVisual();
								innerGrid.InvalidateArrange();
								innerGrid.InvalidateMeasure();
							}

						}
					});
				});
		}

		private void OnLadderPropertiesMenuItemClick(object sender, RoutedEventArgs e)
		{
			// Throws if no standalone ladder window has been opened, because ladderTraderWindow is
			// then null.
			new LadderTrader.Views.WinCfgParams.LadderProperties(ladderTraderWindow.ChartTrLadderVM).ShowDialog();
		}

		#region Privates and methods

		/// <summary>
		/// Shared across charts: CreateMenuItems overwrites these for each chart, so after several
		/// charts they refer to the last chart's menu.
		/// </summary>
		System.Windows.Controls.Menu	myMenu			= null;
		NTMenuItem						myMenuItem		= null;

		private NTMenuItem browserMenuItem		= null;
		private NTMenuItem aboutMenuItem		= null;

		private void UnloadedMethod(object sender, RoutedEventArgs e)
		{
		}
        #endregion
    }
}
