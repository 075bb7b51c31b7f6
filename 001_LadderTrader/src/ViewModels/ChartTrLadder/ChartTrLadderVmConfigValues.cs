using System;

namespace LadderTrader.ViewModels.ChartTrLadder
{
    /// <summary>
    /// The tool bar choices restored from a workspace, as the text they were saved with.
    /// </summary>
    public class ChartTrLadderVmConfigValues
    {
        public string StrAccount { get; set; }
        public string StrAtm { get; set; }
        public string StrInstrument { get; set; }
        public string StrQty { get; set; }
        public string StrTif { get; set; }
        public string StrSelectedPnlType { get; set; }
    }

    public class LadderTraderCfgEventArgs : EventArgs
    {
        public ChartTrLadderVmConfigValues ConfigValues { get; set; }
    }
}
