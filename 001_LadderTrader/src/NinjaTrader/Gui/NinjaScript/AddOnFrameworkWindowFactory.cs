namespace NinjaTrader.Gui.NinjaScript
{
	using NinjaTrader.Gui.Tools;

	public class AddOnFrameworkWindowFactory : INTTabFactory
	{
		public NTWindow CreateParentWindow()
		{
			// The workspace calls this to rebuild the window when it restores the saved layout.
			return new LadderTraderWindow(); // If this is not implemented the window will not be possible to be restored
		}

		public NTTabPage CreateTabPage(string typeName, bool isTrue)
		{
			// No tab pages are made by this factory.
			return null;
		}
	}
}
