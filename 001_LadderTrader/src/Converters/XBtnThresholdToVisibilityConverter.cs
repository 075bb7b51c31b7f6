/*
 * Turns a bound value into a Visibility by comparing it with Threshold: the value's string form is
 * parsed as an integer, and the result is Hidden when it equals Threshold or does not parse,
 * otherwise Visible. Only one-way binding is supported.
 */
namespace LadderTrader.Converters
{
	using System;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Data;
	using App.Text;

	public class XBtnThresholdToVisibilityConverter : IValueConverter
	{
		public int Threshold { get => _Threshold; set => _Threshold = value; }
		
		public Visibility VisibilityAbove { get => _VisibilityAbove; set => _VisibilityAbove = value; }
		
		public Visibility VisibilityBelow { get => _VisibilityBelow; set => _VisibilityBelow = value; }
		
		public Visibility VisibilityEqual { get => _VisibilityEqual; set => _VisibilityEqual = value; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var valParsed = 0;
			// A null value is replaced by a resource text before parsing. With the default
			// Threshold of 0, an input of 0 gives Hidden and 5 or -3 gives Visible.
			if (int.TryParse((value ?? TextResources.Text116()).ToString(), out valParsed))
			{
				if (valParsed == Threshold) return Visibility.Hidden;
				else return Visibility.Visible;
			}
			else
				return Visibility.Hidden;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) 
			=> throw new NotSupportedException();

		#region Privates and Private methods
		private int _Threshold = 0; // Default threshold is 0
		private Visibility _VisibilityAbove = Visibility.Visible; // Default to visible
		private Visibility _VisibilityBelow = Visibility.Hidden; // Default to hidden
		private Visibility _VisibilityEqual = Visibility.Visible; // Default to visible
		#endregion
	}
}
