/*
 * Chooses a Visibility by comparing a bound number with a decimal Threshold. Parsing tries decimal
 * first and falls back to double, and any value that still cannot be read ends as Hidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    public class ThresholdToVisibilityConverter : IValueConverter
    {
        // threshold 
        private decimal threshold = 0.0M;
        public decimal Threshold { get { return threshold; } set { threshold = value; } }

        // what should be current visibility
        private Visibility visibilityBelow = Visibility.Hidden;
        /// <summary>
        /// These two auto properties start as Visible, the zero value of the enum, while
        /// VisibilityBelow starts as Hidden.
        /// </summary>
        public Visibility VisibilityAbove { get; set; }
        public Visibility VisibilityBelow { get { return visibilityBelow; } set { visibilityBelow = value; } }
        public Visibility VisibilityEqual { get; set; }

        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            decimal number;
            // decimal.TryParse here does not accept exponent notation, so a double that prints as
            // "1E-05" fails this step and is picked up by the double branch as 0.00001.
            bool success = decimal.TryParse((value ?? "").ToString(), out number);

            if(!success) {
                double d;
                // NaN, infinity and magnitudes beyond decimal range count as unparsable, since the
                // cast to decimal would throw for them.
                success = double.TryParse((value ?? "").ToString(), out d) && Math.Abs(d) < (double)decimal.MaxValue;
                if(success) number = (decimal)d;
            }

            if (success)
            {
                // For example, with Threshold 0 the value "-3" returns VisibilityBelow, which is
                // Hidden by default.
                if (number == this.Threshold) return this.VisibilityEqual;
                else if (number > this.Threshold) return this.VisibilityAbove;
                else if (number < this.Threshold) return this.VisibilityBelow;
            }

            // Null, empty text, NaN, infinity and values outside the decimal range all end here as
            // Hidden, whatever the properties are set to.
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
