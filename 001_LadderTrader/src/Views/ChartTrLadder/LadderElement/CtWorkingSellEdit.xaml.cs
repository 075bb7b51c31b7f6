/*
 * Code-behind for the sell-side edit control, which mirrors the buy version. Submit passes
 * QuantityBox.Value to CommitEditSell, and Cancel runs CmdCancelEdit on the PriceItemVM
 * DataContext. Enter and Escape from the quantity field take the same paths as the buttons. A
 * separate modify button executes CmdXSellOrder and does not read the quantity field.
 */
using System.Windows;
using System.Windows.Input;

namespace LadderTrader.Views.ChartTrLadder.LadderElement
{
	public partial class CtWorkingSellEdit
	{
		public CtWorkingSellEdit()
		{
			InitializeComponent();

			// Fokus als erstes Element beim Erscheinen
			this.IsVisibleChanged += (s, e) =>
			{
				// Focus is taken only when the control turns visible, not when it hides.
				if (this.IsVisible)
					this.QuantityBox.Focus();
			};

			// Enter / Escape auch über das Mengenfeld
			this.QuantityBox.PreviewKeyDown += (s, e) => OnKeyDown(s, e);
		}

		private void ModifyButton_Click(object sender, RoutedEventArgs e)
		{
			if (!(this.DataContext is ViewModels.LadderElements.PriceItemVM vm))
				return;

			// Passes 0 as the command parameter. Unlike the cancel path, there is no null check on
			// the command.
			vm.CmdXSellOrder.Execute(0);
		}

		private void SubmitButton_Click(object sender, RoutedEventArgs e)
		{
			if (!(this.DataContext is ViewModels.LadderElements.PriceItemVM vm))
				return;

			var qty = QuantityBox.Value;
			vm.CommitEditSell(qty);
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			if (!(this.DataContext is ViewModels.LadderElements.PriceItemVM v))
				return;

			v.CmdCancelEdit?.Execute(null);
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Handling Return during the preview keeps it from reaching other key handlers.
				e.Handled = true;
				SubmitButton_Click(null, null);
			}
			else if (e.Key == Key.Escape)
			{
				// Escape is left unhandled, so it keeps routing after the cancel.
				CancelButton_Click(null, null);
			}
		}

		// Maus über dem Control fokussiert das Mengenfeld
		private void UserControl_MouseEnter(object sender, MouseEventArgs e)
		{
			this.QuantityBox.Focus();
		}
	}
}
