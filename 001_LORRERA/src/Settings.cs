/*
 * Stores the app's user and session values as typed key-value pairs in the platform settings store
 * reached through CrossSettings, while the password goes to secure storage. Each property reads
 * with a fixed default and writes straight through, so nothing is cached in memory. Two setters do
 * more than store: changing ChamadoEmAndamento also stamps AlteracaoStatus with the current UTC
 * time, and setting the Wi-Fi upload flag reports it to analytics. The OAuth token is kept as a
 * string plus a seconds offset from tk, and the getter rejoins the two and checks expiry.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System; 
using LORRERA.FirebaseAnalytics; 

namespace LORRERA
{
	public static class Settings
	{
		private const string LoginKey = "login";
        private static readonly string LoginDefault = string.Empty;

		private const string PasswordKey = "password";
		private static readonly string PasswordDefault = string.Empty;

        private const string TokenKey = "token";
        private static readonly string TokenDefault = string.Empty;

		private const string UploadPhotosOnlyOnWiFiKey = "upload_photos_only_on_wi-fi";
		private static readonly bool UploadPhotosOnlyOnWiFiDefault = false;

		private const string UseDevEnvironmentKey = "use_dev_environment";
		private static readonly bool EnvironmentDefault = false;

		private const string LastSurveyNotificationKey = "last_survey_notification";
		private static readonly string LastSurveyNotificationDefault = string.Empty;

		private const string ChamadoEmAndamentoKey = "chamado_em_andamento";
		private static readonly string ChamadoEmAndamentoDefault = string.Empty;

		private const string AlteracaoStatusKey = "alteracao_status";
		/// <summary>
		/// long.MinValue marks that no change has been stamped yet, since real values come from
		/// DateTime.ToBinary.
		/// </summary>
		private static readonly long AlteracaoStatusDefault = long.MinValue;

 
        private const string OAuthTokenKey = "oauth-token";
        private static readonly string OAuthTokenDefault = string.Empty;
        private const string OAuthTokenExpiresAt = "oauth-token-expires-at";
        private static readonly double OAuthTokenDefaultExpiresAt = 0;
        /// <summary>
        /// Epoch for the stored OAuth expiry: an expiry one day after this instant is saved as
        /// 86400 seconds.
        /// </summary>
        private static readonly DateTime tk = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Sentinel that the OAuthToken getter returns for an empty or expired token, pairing a
        /// null token with DateTime.MinValue.
        /// </summary>
        public static Tuple<string, DateTime> InvalidToken = new Tuple<string, DateTime>(null, DateTime.MinValue);

		private static ISettings AppSettings
		{
			get { return CrossSettings.Current; }
		}

		public static string Login
		{ 
			get
			{ 
				return AppSettings.GetValueOrDefault<string>(LoginKey, LoginDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue<string>(LoginKey, value);
			}
		}

		/// <summary>
		/// True while no login is stored, that is on the first run and after a logout.
		/// </summary>
		public static bool FirstRun => string.IsNullOrEmpty(Login);

		private const string ContinueWithoutInternetConnKey = "continue_without_internet_conn";
		public static bool ContinueWithoutInternetConn
		{
			get { return AppSettings.GetValueOrDefault<bool>(ContinueWithoutInternetConnKey, false); }
			set { AppSettings.AddOrUpdateValue<bool>(ContinueWithoutInternetConnKey, value); }
		}

		/// <summary>
		/// Kept in the device's secure storage; a password an older version left in the
		/// preferences is still read, and removed at the next set.
		/// </summary>
		public static string Password
		{ 
			get
			{ 
				// Blocks on the async secure-storage read; a null result means there is no secure
				// entry, so the getter falls back to a value kept in the preferences.
				return Xamarin.Essentials.SecureStorage.GetAsync(PasswordKey).Result ?? AppSettings.GetValueOrDefault<string>(PasswordKey, PasswordDefault);
			}
			set
			{
				Xamarin.Essentials.SecureStorage.SetAsync(PasswordKey, value).Wait();
				// Clears the preferences copy, so once the secure entry exists the getter's
				// fallback no longer finds the old value.
				AppSettings.AddOrUpdateValue<string>(PasswordKey, null);
			}
		}

		public static string Token
		{
            get 
            { 
                return AppSettings.GetValueOrDefault<string>(TokenKey, TokenDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<string>(TokenKey, value);
            }
		}

        public static bool UploadPhotosOnlyOnWiFi
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>(UploadPhotosOnlyOnWiFiKey, UploadPhotosOnlyOnWiFiDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>(UploadPhotosOnlyOnWiFiKey, value);
                // Mirrors the flag to analytics as the user property "1" or "0" on every set,
                // including when the value is unchanged.
                AnalyticsService.GetService().SetUserProperty("wifi_upload", @value ? "1" : "0");
            }
        }

		public static bool UseDevEnvironment
		{
			get
			{
				return AppSettings.GetValueOrDefault<bool>(UseDevEnvironmentKey, EnvironmentDefault);
			}
            set
            {
                AppSettings.AddOrUpdateValue<bool>(UseDevEnvironmentKey, value);
            }
		}

		public static string LastSurveyNotification
		{
			get
			{
				return AppSettings.GetValueOrDefault<string>(LastSurveyNotificationKey, LastSurveyNotificationDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue<string>(LastSurveyNotificationKey, value);
			}
		}

		public static string ChamadoEmAndamento
		{
			get
			{
				return AppSettings.GetValueOrDefault<string>(ChamadoEmAndamentoKey, ChamadoEmAndamentoDefault);
			}
			set
			{
				// The old value is read before the write so a change can be detected; setting the
				// same value leaves AlteracaoStatus untouched.
				string atual = AppSettings.GetValueOrDefault<string>(ChamadoEmAndamentoKey, ChamadoEmAndamentoDefault);

                if (atual != value)
                {
                    // Stored as DateTime.ToBinary, which DateTime.FromBinary turns back into the
                    // UTC instant.
                    AlteracaoStatus = DateTime.UtcNow.ToBinary();
                }

				AppSettings.AddOrUpdateValue<string>(ChamadoEmAndamentoKey, value);
			}
		}

		public static long AlteracaoStatus
		{
			get
			{
				return AppSettings.GetValueOrDefault<long>(AlteracaoStatusKey, AlteracaoStatusDefault);
			}
			set
			{
				AppSettings.AddOrUpdateValue<long>(AlteracaoStatusKey, value);
			}
		}

        public static Tuple<string, DateTime> OAuthToken
        {
            get
            {
                var token = AppSettings.GetValueOrDefault<string>(OAuthTokenKey, OAuthTokenDefault);
                // With nothing stored, the offset defaults to 0, so the expiry comes out as tk
                // itself.
                var expiresIn = AppSettings.GetValueOrDefault<double>(OAuthTokenExpiresAt, OAuthTokenDefaultExpiresAt);
                var expiresInDate = tk.AddSeconds(expiresIn);
                var now = DateTime.Now;
                // Either an expiry before the current time or an empty token yields InvalidToken
                // rather than a partial tuple.
                if (expiresInDate < now || token == "")
                {
                    return InvalidToken;
                }
                return Tuple.Create(token, expiresInDate);
            }
            set
            {
                // Converts the expiry to fractional seconds after tk, the form the getter feeds
                // back into tk.AddSeconds.
                double expiresIn = (value.Item2 - tk).TotalSeconds;
                AppSettings.AddOrUpdateValue<string>(OAuthTokenKey, value.Item1);
                AppSettings.AddOrUpdateValue<double>(OAuthTokenExpiresAt, expiresIn);
            }
        } 
	}
}
