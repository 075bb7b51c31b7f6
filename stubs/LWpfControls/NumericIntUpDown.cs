// STAND-IN for LWpfControls.NumericIntUpDown: a box holding a whole number that the user can type
// or step with the Up and Down keys. Only what the add-on's two edit controls use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LWpfControls
{
	public class NumericIntUpDown : TextBox
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			nameof(Value), typeof(int), typeof(NumericIntUpDown),
			new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

		public NumericIntUpDown()
		{
			Text = "0";
		}

		public int Value
		{
			get => (int)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var box = (NumericIntUpDown)d;
			if (box.Text != e.NewValue.ToString())
				box.Text = e.NewValue.ToString();
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			if (int.TryParse(Text, out int typed))
				Value = typed;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (e.Handled)
				return;
			if (e.Key == Key.Up)
				Value++;
			else if (e.Key == Key.Down)
				Value--;
		}
	}
}
