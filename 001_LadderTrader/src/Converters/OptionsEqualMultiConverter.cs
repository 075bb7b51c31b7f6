/*
 * Returns ResultEq when the first two bound values are equal and ResultNeq otherwise.
 */
using System;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    public class OptionsEqualMultiConverter : IMultiValueConverter
    {
        private object resultEq;
        public object ResultEq { get { return resultEq; } set { resultEq = value; } }
        private object resultNeq;
        public object ResultNeq { get { return resultNeq; } set { resultNeq = value; } }

        #region IMultiValueConverter Members
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Value comparison: two equal boxed numbers of one type, or two equal strings, are
                // equal even when they are different instances.
                if (Equals(values[0], values[1]))
                    return ResultEq;
                // Two nulls count as equal, and values after the second are ignored. Fewer than
                // two values, or a null array, throw inside the try, so the catch returns
                // ResultNeq.
                return ResultNeq;
            }
            catch { return ResultNeq; }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
