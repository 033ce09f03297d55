using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Plugin.Settings.Abstractions;
using Plugin.Settings;

namespace LORRERA.Helpers
{
    /// <summary>					
    /// This is the Settings static class that can be used in your Core solution or in any					
    /// of your client applications. All settings are laid out the same exact way with getters					
    /// and setters.					
    /// </summary>					
    /// 
    public static class Settings
    {
        /// <summary>
        /// All values share this one key, so GeneralSettings is a single string slot.
        /// </summary>
        private const string SettingsKey = "settings_key";
        private static readonly string SettingsDefault = string.Empty;

        #region Setting Constants					

        /// <summary>
        /// Read on every access rather than stored, so each call goes to the current settings
        /// implementation.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }
        #endregion			

        public static string GeneralSettings
        {
            get
            {
                // Returns an empty string when nothing has been saved yet.
                return AppSettings.GetValueOrDefault(SettingsKey, SettingsDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(SettingsKey, value);
            }
        }
    }
}
