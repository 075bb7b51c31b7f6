/*
 * Shows an element only when the first two bound values both read as nonzero integers. Any other
 * input hides it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    public class VisibilityMultiConverter : IMultiValueConverter
    {
        private Visibility visibilityEqual = Visibility.Visible;
        public Visibility VisibilityEqual { get { return visibilityEqual; } set { visibilityEqual = value; } }

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2)
            {
                int one = 0, two = 0;

                // A failed parse leaves the out value at 0. So null, text like "1.5", or a number
                // too large for Int32 counts as zero and hides the element.
                Int32.TryParse(values[0]?.ToString() ?? "", out one);
                Int32.TryParse(values[1]?.ToString() ?? "", out two);

                if (one != 0 && two != 0) return Visibility.Visible;
                else return Visibility.Hidden;
            }

            // With fewer than two values the element is hidden.
            return Visibility.Hidden;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
