namespace NinjaTrader.Gui.NinjaScript
{
	using System;
	using System.Windows;
	using System.Xml.Linq;
	using App.Text;
	using LadderTrader.ViewModels.ChartTrLadder;
	using LadderTrader.Views.ChartTrLadder;
	using NinjaTrader.Gui.Tools;

	/// <summary>
	/// Create new window that can be restored to a workspace
	/// </summary>
	public class LadderTraderWindow : NTWindow, IWorkspacePersistence
	{
		#region Properties
		public ChartTrLadderVM	ChartTrLadderVM { get => chartTrLadderVM; private	set => chartTrLadderVM = value; }
		#endregion


		#region Constructor
		public LadderTraderWindow()
        {
			this.Caption	= TextResources.Text220();
			this.Width		= 525;
			this.Height		= 800;

			// Window.GetWindow runs inside the constructor, so the value may not be this window
			// yet.
			ChartTrLadderVM	= new ChartTrLadderVM
				{
					CfgMinUpdateDelayMs	= 750,
					UiDispatcher		= base.Dispatcher,
					ParentWindow		= Window.GetWindow(this),
				};
			this.DataContext = ChartTrLadderVM;

			// One ladder page in the tab control, so the workspace Save and Restore reach it.
			this.MainTabControl = new NTTabControl();
			this.MainTabControl.Items.Add(new TPgChartTrLadder(ChartTrLadderVM) { DataContext = ChartTrLadderVM });
			this.Content = this.MainTabControl;

			this.Loaded += LadderTraderWindowLoaded;
			this.Closed += LadderTraderWindowClosed;
		}
		#endregion


		#region Methods

		public void Restore(XDocument document, XElement element)
		{
			// Restore and Save skip the tab pages when the tab control is missing, instead of throwing.
			if (this.MainTabControl != null)
				this.MainTabControl.RestoreFromXElement(element);
			// The tool bar applies the restored account, instrument, ATM, quantity and TIF when it
			// loads.
			ChartTrLadderVM.RestoreFromXElement(document, element);
		}
		
		
		public void Save(XDocument document, XElement element)
		{
			if (this.MainTabControl != null)
				this.MainTabControl.SaveToXElement(element);
			ChartTrLadderVM.SaveToXElement(element);
		}

		#endregion

		#region Privates and Private Methods
		private LadderTrader.ViewModels.ChartTrLadder.ChartTrLadderVM	chartTrLadderVM	= null;
		private WorkspaceOptions workspaceOptions;

		public WorkspaceOptions WorkspaceOptions { get => workspaceOptions; set => workspaceOptions = value; }

		private void LadderTraderWindowLoaded(object sender, RoutedEventArgs e)
		{
			// Workspace options are created only if none exist yet, for example when the window is
			// opened by hand rather than restored; the id is a prefix plus a new GUID.
			if (this.WorkspaceOptions is null)
			{
				var id = TextResources.Text16() + Guid.NewGuid().ToString(TextResources.Text17());
				this.WorkspaceOptions = new WorkspaceOptions(id, this);
			}
		}

		// A closed window ends its ladder: the background loops stop and the depth lists clear.
		private void LadderTraderWindowClosed(object sender, EventArgs e)
		{
			ChartTrLadderVM.Cleanup();
		}
        #endregion
    }
}
