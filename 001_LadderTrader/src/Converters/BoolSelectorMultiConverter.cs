/*
 * Chooses one of up to six configured objects for a WPF multi-binding, based on which bound value
 * is true first. Values are read in order, and the first true one picks the matching Option
 * property. OptionDefault is returned when a value cannot be read as a bool, when the values run
 * out, or when every checked value is false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LadderTrader.Converters
{
    public class BoolSelectorMultiConverter : IMultiValueConverter
    {
        public object OptionDefault { get; set; }
        public object Option0 { get; set; }
        public object Option1 { get; set; }
        public object Option2 { get; set; }
        public object Option3 { get; set; }
        public object Option4 { get; set; }
        public object Option5 { get; set; }

        #region IMultiValueConverter Members
        /// <summary>
        /// Each step turns a value into text and tries to parse it. True returns that slot's
        /// option, false moves on to the next slot, and anything unparsable stops the scan with
        /// OptionDefault. A null array throws inside the try, and the catch also returns
        /// OptionDefault.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // options
                bool op;

                if (values.Length < 1) 
                    return OptionDefault;
                // A null value becomes empty text, which fails to parse. For example, values
                // {false, true, "x"} give Option1, but {"x", true} give OptionDefault because the
                // scan stops at the first value.
                if (bool.TryParse((values[0] ?? "").ToString(), out op))
                    { if (op) return Option0; }
                else 
                    return OptionDefault;

                if (values.Length < 2) 
                    return OptionDefault;
                if (bool.TryParse((values[1] ?? "").ToString(), out op))
                    { if (op) return Option1; }
                else
                    return OptionDefault;

                if (values.Length < 3) 
                    return OptionDefault;
                if (bool.TryParse((values[2] ?? "").ToString(), out op))
                    { if (op) return Option2; }
                else
                    return OptionDefault;

                if (values.Length < 4) 
                    return OptionDefault;
                if (bool.TryParse((values[3] ?? "").ToString(), out op))
                    { if (op) return Option3; }
                else
                    return OptionDefault;

                if (values.Length < 5) 
                    return OptionDefault;
                if (bool.TryParse((values[4] ?? "").ToString(), out op))
                    { if (op) return Option4; }
                else
                    return OptionDefault;

                if (values.Length < 6) 
                    return OptionDefault;
                if (bool.TryParse((values[5] ?? "").ToString(), out op))
                    { if (op) return Option5; }
                else
                    return OptionDefault;
            }
            catch { return OptionDefault; }

            // Reached when all six values are false. Any values after the sixth are never looked
            // at.
            return OptionDefault;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding works in one direction only, so converting back always throws.
            throw new NotSupportedException();
        }
        #endregion
    }
}
