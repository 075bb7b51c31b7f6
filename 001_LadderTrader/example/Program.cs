using System;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript;

namespace LadderTraderExample
{
    /// <summary>
    /// Does the host's part: creates the Control Center, loads the add-on into it and runs the
    /// application. The add-on's entry in the Control Center's "New" menu opens a ladder window.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            var controlCenter = new ControlCenter();
            var addOn = new CtlAddOnFramework();
            addOn.HostSetState(State.SetDefaults);
            addOn.HostWindowCreated(controlCenter);
            app.Run(controlCenter);
        }
    }
}
