using System;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    /// <summary>
    /// Needs at least two values; fewer makes the index throw and the result is ResultNeq.
    /// </summary>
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
                // Reference comparison on objects: boxed value types such as two equal ints are
                // different objects and compare unequal, while equal strings may compare equal
                // only if they share one instance.
                if (values[0] == values[1])
                    return ResultEq;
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
