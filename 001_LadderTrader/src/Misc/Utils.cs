using System;
using System.Text;
using NinjaTrader.Cbi;

namespace LadderTrader.Misc
{
    /// <summary>
    /// Licence state and small helpers shared by the add-on.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Order limits while the licence is a free trial.
        /// </summary>
        public const int _TrialPeriodLimits_TotalOrdersQuantity = 10;
        public const int _TrialPeriodLimits_L2BookMaxDepth = 5;

        public static bool _IsMarkAsBetaVersion => false;

        /// <summary>
        /// The running add-on, published when it builds its Control Center entry.
        /// </summary>
        public static object NinjaScriptInstance { get; set; }

        /// <summary>
        /// True while the licence service reports a free trial that has started and not ended.
        /// </summary>
        public static bool _IsLicenseTrial =>
            EasLicenseChecker.SharedData_FreeTrialContinue || EasLicenseChecker.SharedData_FreeTrialStart || EasLicenseChecker.SharedData_FreeTrialEnding;

        /// <summary>
        /// Runs the licence check; a licence verified earlier in this session is not asked for again.
        /// </summary>
        public static bool IsLicenceValid()
        {
            return EasLicenseChecker.SharedData_LicenseVerified || new EasLicenseChecker().Verify(nameof(IsLicenceValid), new StringBuilder());
        }

        /// <summary>
        /// Compares two prices with a tolerance far below any tick size: -1, 0 or 1.
        /// </summary>
        public static int ApproxCompare(this double value, double other)
        {
            if (Math.Abs(value - other) < 1e-9)
                return 0;
            return value < other ? -1 : 1;
        }

        /// <summary>
        /// The instrument's master instrument carries its tick size.
        /// </summary>
        public static MasterInstrument ToInstrumentInfo(this Instrument instrument)
        {
            return instrument?.MasterInstrument;
        }
    }
}
