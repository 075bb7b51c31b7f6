/*
 * Keeps the ladder's user preferences in the .NET user settings store. Each property reads and
 * writes the base class indexer under its own name, so the nameof text and the property name must
 * stay the same. When the user has no saved value, the DefaultSettingValue text is converted to
 * the property's type. Default is one shared instance, marked synchronized, that every ladder
 * reads. Changes stay in memory until Save is called.
 */
using System.Configuration;

namespace EmbeddedAssemblies
{
    /// <summary>
    /// The ladder settings the user keeps between sessions; Save() writes them to the user's
    /// settings file.
    /// </summary>
    internal sealed class AppSettings : ApplicationSettingsBase
    {
        public static AppSettings Default { get; } = (AppSettings)Synchronized(new AppSettings());

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool showGrossPnL { get => (bool)this[nameof(showGrossPnL)]; set => this[nameof(showGrossPnL)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int atmSelectionIndex { get => (int)this[nameof(atmSelectionIndex)]; set => this[nameof(atmSelectionIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("10")]
        public short domLevel { get => (short)this[nameof(domLevel)]; set => this[nameof(domLevel)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool domEnable { get => (bool)this[nameof(domEnable)]; set => this[nameof(domEnable)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool leftMouseForMITEnabled { get => (bool)this[nameof(leftMouseForMITEnabled)]; set => this[nameof(leftMouseForMITEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool showCumulativeDepth { get => (bool)this[nameof(showCumulativeDepth)]; set => this[nameof(showCumulativeDepth)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool showDepthOfMarket { get => (bool)this[nameof(showDepthOfMarket)]; set => this[nameof(showDepthOfMarket)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool middleButtonClickEnabled { get => (bool)this[nameof(middleButtonClickEnabled)]; set => this[nameof(middleButtonClickEnabled)] = value; }

        /// <summary>
        /// Kept as text. ChartTrLadderVM.ChangePnlVisual parses it into PerformanceUnit and keeps
        /// its previous unit when the text does not parse.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Currency")]
        public string pnlSelectedType { get => (string)this[nameof(pnlSelectedType)]; set => this[nameof(pnlSelectedType)] = value; }
    }
}
