/*
 * Maps a bound value to one of two configurable Visibility values, which default to Visible for
 * true and Collapsed for false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        private Visibility resultFalseVisibility = Visibility.Collapsed;
        public Visibility ResultFalseVisibility { get { return resultFalseVisibility; } set { resultFalseVisibility = value; } }
        private Visibility resultTrueVisibility = Visibility.Visible;
        public Visibility ResultTrueVisibility { get { return resultTrueVisibility; } set { resultTrueVisibility = value; } }

        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // The value's text must read as True or False, in any letter case. Null becomes
                // empty text, so bool.Parse throws and the catch returns ResultFalseVisibility,
                // the same as for any other text.
                return bool.Parse((value ?? "").ToString()) ? ResultTrueVisibility : ResultFalseVisibility;
            }
            catch { return ResultFalseVisibility; }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
