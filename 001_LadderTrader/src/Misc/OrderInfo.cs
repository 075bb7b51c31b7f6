/*
 * Holds a quantity and an order type, with the type starting as Unknown.
 */
using NinjaTrader.Cbi;

namespace LadderTrader.Misc
{
    public class OrderInfo
    {
        public int quantity;
        public OrderType orderType = OrderType.Unknown;
    }
}
