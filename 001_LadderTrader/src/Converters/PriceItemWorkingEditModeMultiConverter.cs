using System;
using System.Windows.Data;
using LadderTrader.ViewModels.LadderElements;
using System.Windows;

namespace LadderTrader.Converters
{
    public class PriceItemWorkingEditModeMultiConverter : IMultiValueConverter
    {
        // values
        private bool isModeBuy;
        public bool IsModeBuy { get { return isModeBuy; } set { isModeBuy = value; } }

        #region IMultiValueConverter Members
        /// <summary>
        /// True only when the entered price is a double or parsable text, the shown buy mode equals
        /// IsModeBuy, and the item's mid price equals the entered number exactly.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                double number = 0.0;

                // check if entry-price which entered into UI is valid
                if (values.Length < 1) return false;
                // A double is taken as it is, so no digits are lost; text is parsed with the
                // current thread culture, not the binding culture argument.
                if (values[0] is double price) number = price;
                else if (!double.TryParse(values[0] as string, out number)) return false;

                // buy mode shown in the UI
                bool isModeBuyUI = bool.Parse((values[1] ?? "").ToString());

                // udi + sanity
                PriceItemVM udi = values[2] as PriceItemVM;
                // Fewer than three values make the index throw; the catch then returns false.
                if(udi == null || double.IsNaN(udi.PricePointMid) || double.IsInfinity(udi.PricePointMid))  return false;

                // if NaN or infinite
                if (Double.IsNaN(number) || Double.IsInfinity(number)) return false;

                // both the buy mode and the entered price must match the item's mid price
                if (this.IsModeBuy != isModeBuyUI || udi.PricePointMid != number) return false;

                // good
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// One-way only; used to flag the price row being edited.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
