/*
 * Sorts a bound number against Threshold into one of three configured results. When the value is
 * not numeric, the fallback comes from the sixth bound value if one exists, otherwise from
 * ResultFallback.
 */
using System;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    public partial class OptionsThresholdMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Defaults to 0, so with no setting a positive value gives ResultOver and a negative value
        /// gives ResultUnder.
        /// </summary>
        private double threshold = 0;
        public double Threshold { get { return threshold; } set { threshold = value; } }
        private object resultUnder;
        public object ResultUnder { get { return resultUnder; } set { resultUnder = value; } }
        private object resultEqual;
        public object ResultEqual { get { return resultEqual; } set { resultEqual = value; } }
        private object resultOver;
        public object ResultOver { get { return resultOver; } set { resultOver = value; } }
        private object resultFallback;
        public object ResultFallback { get { return resultFallback; } set { resultFallback = value; } }

        #region IMultiValueConverter Members

        /// <summary>
        /// Compares the first bound value with Threshold and returns ResultUnder, ResultEqual or
        /// ResultOver; a value that is not a number gives the sixth bound value when there is one,
        /// else ResultFallback.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double number;
            // Null becomes empty text, which fails to parse. Both ToString and TryParse use the
            // current culture. For example, with Threshold 10 the value "9.5" gives ResultUnder.
            if (values == null || values.Length < 1 || !double.TryParse((values[0] ?? "").ToString(), out number))
                return getParam(values) ?? ResultFallback;

            // Exactly equal values fall through both checks and reach ResultEqual.
            if (number < Threshold) return ResultUnder;
            if (number > Threshold) return ResultOver;
            return ResultEqual;
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Index 5 is the sixth bound value. Because of the null-conditional, a null array gives
        /// null here instead of throwing, and Convert then uses ResultFallback. A sixth value that
        /// is itself null also ends in ResultFallback.
        /// </summary>
        private object getParam(object[] v)
        {
            if(v?.Length > 5) return v[5];
            return null;
        }

        /// <summary>
        /// The multi-binding is one-way, so this always throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
