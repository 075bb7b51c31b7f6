using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Gui;

namespace LadderTrader.Misc
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Gets a brush object by looking up the key provided from a themewide dictionary
        /// </summary>
        /// <param name="key">Resource key to look up</param>
        /// <returns>Brush object</returns>
        public static Brush GetDynamicResource(string key)
        {
            // The element belongs to no tree, so FindResource only searches application and theme
            // resources and throws if the key is absent.
            var element = new FrameworkElement();
            // The cast throws if the resource under this key is not a Brush.
            return (Brush) element.FindResource(key);
        }
    }
}
