/*
 * Defines the plugin's configuration tree. GuestScreenConfig groups UI texts and images, loyalty
 * switches and app settings, and each section is created with defaults, so a fresh object has no
 * null sections. The JsonIgnore here comes from System.Text.Json, so that is the serializer these
 * attributes affect. The Newtonsoft JsonProperty names on the shared Promotion type do not apply
 * to it.
 */
using Plugin.App.Models.GuestScreen;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json.Serialization;

namespace Plugin.App.Models.Config
{
    public class LoyaltySettings
    {
        public bool LoyaltyEnabled { get; set; }
        public bool BonusEarnEnabled { get; set; }
        public bool BonusSpendEnabled { get; set; }
    }

    public class ScreenPositioning
    {
        public string ScreenName { get; set; }
        public bool WindowWithoutFront { get; set; } = true;
    }

    public class UiConstants
    {
        public string AnonymousGreetingText { get; set; }
        public string AnonymousLoyaltyText { get; set; }
        public string AnonymousQrData { get; set; }
        public string ClientGreetingMessage { get; set; }

        public string GreetingText { get; set; }
        public string GreetingLogoImage { get; set; }
        public List<Promotion> Promotions { get; set; } = new List<Promotion>();
        public List<string> GreetingPromoImages { get; set; } = new List<string>();
    }

    public class AppConnection
    {
        public Guid TerminalId { get; set; }
        public string ComponentKey { get; set; }
        public DateTime LastOnline { get; set; }
        public bool Disconnected { get; set; } = false;
        public string DeviceName { get; set; }
    }

    public class AppSettings
    {
        public string BuildName { get; set; } = "windows";

        /// <summary>
        /// Источник обновлений приложения: папка (file://) или http-адрес
        /// </summary>
        public string UpdateSource { get; set; }

        private const int MinSessionMinutes = 2;
        private const int MinPluginMinutes = 120;
        private const int PluginExtraMinutes = 60;

        /// <summary>
        /// Defaults to 400 minutes. The setter raises anything below 2 to 2: for example, 0 or -10
        /// becomes 2, while 30 stays 30.
        /// </summary>
        private int _sessionExpirationTimeMinutes = 400;
        public int SessionExpirationTimeMinutes
        {
            get => _sessionExpirationTimeMinutes;
            set
            {
                _sessionExpirationTimeMinutes = Math.Max(MinSessionMinutes, value);
            }
        }

        /// <summary>
        /// Derived rather than stored: session minutes plus 60, with a floor of 120. For example,
        /// 400 gives 460, 30 gives 120 because 90 is below the floor, and a clamped 2 gives 120.
        /// </summary>
        [JsonIgnore]
        public int SessionExpirationTimeForPluginMinutes => Math.Max(MinPluginMinutes, SessionExpirationTimeMinutes + PluginExtraMinutes);

        public int QRCodeExpirationTime { get; set; } = 5;
        public bool Enabled { get; set; } = true;
        public bool AutoConnectionOnStartup { get; set; } = true;
        public bool ShowShortOrderNumber = false;

        public ScreenPositioning ScreenPositioning { get; set; } = new ScreenPositioning();
        /// <summary>
        /// Starts empty. Each AppConnection records a terminal, a component key, a device name, the
        /// last online time and a disconnected flag that defaults to false.
        /// </summary>
        public List<AppConnection> Connections { get; set; } = new List<AppConnection>();
    }

    public class GuestScreenConfig
    {
        public bool PluginEnabled { get; set; } = true;
        public UiConstants UiConstants { get; set; } = new UiConstants();
        public LoyaltySettings LoyaltySettings { get; set; } = new LoyaltySettings();
        public AppSettings AppSettings { get; set; } = new AppSettings();

    }
}
