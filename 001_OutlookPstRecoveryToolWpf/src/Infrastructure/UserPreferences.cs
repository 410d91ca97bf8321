/*
 * Keeps the last chosen output directory in user-scoped application settings through one shared
 * synchronized instance; changes reach disk only when Save is called on it.
 */
using System.Configuration;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    /// <summary>The per-user settings kept between runs.</summary>
    public sealed class UserPreferences : ApplicationSettingsBase
    {
        public static UserPreferences Default { get; } = (UserPreferences)Synchronized(new UserPreferences());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastOutputDirectory
        {
            get => (string)this[nameof(LastOutputDirectory)];
            set => this[nameof(LastOutputDirectory)] = value;
        }
    }
}
